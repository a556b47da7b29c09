// Stand-in for the Vuplex 3D WebView plug-in: a canvas web view component and a view without a browser engine, which keeps the page it is asked to load.
using System;
using UnityEngine;

namespace Vuplex.WebView
{
    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public readonly T Value;
    }

    /// <summary>
    /// A cookie, as the cookie manager passes it.
    /// </summary>
    public class Cookie
    {
    }

    /// <summary>
    /// A web view.
    /// </summary>
    public interface IWebView
    {
        bool IsInitialized { get; }

        string Url { get; }

        /// <summary>
        /// Raised with the text a page script posts to the application.
        /// </summary>
        event EventHandler<EventArgs<string>> MessageEmitted;

        void LoadHtml(string html);

        void LoadUrl(string url);
    }

    /// <summary>
    /// The desktop web view. This stand-in has no browser engine: it keeps the URL or HTML last
    /// loaded; no page script runs, so it emits no messages.
    /// </summary>
    public class StandaloneWebView : IWebView
    {
        private static string commandLineArguments = string.Empty;

        private string html;

        public bool IsInitialized { get; private set; }

        public string Url { get; private set; }

        public event EventHandler<EventArgs<string>> MessageEmitted;

        /// <summary>
        /// Sets the browser's command-line flags. They apply to views created afterwards.
        /// </summary>
        public static void SetCommandLineArguments(string args)
        {
            commandLineArguments = args ?? string.Empty;
        }

        internal void Init()
        {
            IsInitialized = true;
        }

        public void LoadHtml(string html)
        {
            this.html = html;
            Url = "about:blank";
        }

        public void LoadUrl(string url)
        {
            html = null;
            Url = url;
        }
    }

    /// <summary>
    /// A web view shown on a canvas. It creates its view at Start, loads InitialUrl and raises
    /// Initialized.
    /// </summary>
    public class CanvasWebViewPrefab : MonoBehaviour
    {
        public string InitialUrl;

        /// <summary>
        /// The page zoom set for this view.
        /// </summary>
        public float Resolution = 1f;

        public IWebView WebView { get; private set; }

        public event EventHandler Initialized;

        private void Start()
        {
            var view = new StandaloneWebView();
            view.Init();
            WebView = view;
            if (!string.IsNullOrEmpty(InitialUrl))
            {
                view.LoadUrl(InitialUrl);
            }
            if (Initialized != null)
            {
                Initialized(this, EventArgs.Empty);
            }
        }
    }
}

namespace Vuplex.WebView.Internal
{
    /// <summary>
    /// A JSON message from a page script: {"type": "...", ...}.
    /// </summary>
    [Serializable]
    public class BridgeMessage
    {
        public string type;
    }

    /// <summary>
    /// A JSON message whose value is a string: {"type": "...", "value": "..."}.
    /// </summary>
    [Serializable]
    public class StringBridgeMessage : BridgeMessage
    {
        public string value;

        public static string ParseValue(string serializedMessage)
        {
            return JsonUtility.FromJson<StringBridgeMessage>(serializedMessage).value;
        }
    }
}
