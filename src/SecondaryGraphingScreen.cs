/*
 * Launches the secondary graphing display through the connected client and tracks each launch
 * request until it stops pending. Open merges properties stored by SetProperty with the ones
 * passed in, asks the client to run the display, keeps the returned request and starts a DoUpdate
 * pass; Update also starts a pass every frame. Each pass waits for the end of the frame, drops
 * requests that are no longer pending, keeps a modal loading dialog up while any remain and closes
 * it once none do. Stored properties are cleared by the next Open that gets past the connection,
 * version and instance checks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TeldeTix;

/// <summary>
/// This class provides methods for opening and keeping track of the secondary graphing screen. There's no UI needed to use outside
/// of calling Open().
/// </summary>
public class SecondaryGraphingScreen : Singleton<SecondaryGraphingScreen>
{
    public const string DisplayName = "AdvancedGraphing";

    private List<IRequest<bool>> requests = new List<IRequest<bool>>();
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> statusDlg = null;
    private Dictionary<string, string> properties = null;

    /// <summary>
    /// Returns at once when nothing is pending, so idle frames neither wait nor touch the dialog.
    /// </summary>
    private IEnumerator DoUpdate()
    {
        if (requests.Count == 0)
        {
            yield break;
        }

        yield return new WaitForEndOfFrame();

        for (int i = 0; i < requests.Count; i++)
        {
            if (requests[i].Status != RequestStatus.Pending)
            {
                requests.RemoveAt(i);
                // Stepping back one index keeps the element that shifted into slot i from being
                // skipped.
                i--;
            }
        }

        if (requests.Count > 0)
        {
            // The null check keeps a single dialog for the whole loading period, even though a new
            // pass starts every frame.
            if (statusDlg == null)
            {
                statusDlg = GUIUtilities.Instance.MessageBox("Loading", "Loading the secondary graphing screen. Please wait...",
                    DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.High, true);
            }
        }
        else if (statusDlg != null)
        {
            statusDlg.Close();
            statusDlg = null;
        }
    }

    public void SetProperty(string propertyName, string propertyValue)
    {
        if (properties == null)
        {
            // Created on first use; a repeated name overwrites the earlier value until the next
            // Open clears them all.
            properties = new Dictionary<string, string>();
        }
        
        properties[propertyName] = propertyValue;
    }

    public void RemoveProperty(string propertyName)
    {
        if (properties != null)
        {
            properties.Remove(propertyName);
        }
    }

    public void Open(IDictionary<string, string> properties = null)
    {
        if (SVClient.instance == null || !SVClient.instance.IsConnected())
        {
            return;
        }

        if (!SVClient.instance.IsClinicalVersion)
        {
            // AdvancedGraphing display not supported in home mode.

            return;
        }

        // A pending request counts as running, so a second Open before the first launch resolves
        // is also refused unless multiple instances are allowed.
        if (SVClient.instance.GetRunningDisplayInstanceCount(DisplayName) > 0 || requests.Count > 0)
        {
            // Some instance of the game is already running.

            if (!MultipleInstancesAllowed)
            {
                // Not allowed to run multiple instances.

                return;
            }
        }

        IDictionary<string, string> mergedProperties = null;
        // Caller values override stored ones, and a null caller value deletes the key; for example
        // stored {a:1, b:2} with passed {b:null, c:3} gives {a:1, c:3}.
        if (properties != null && properties.Count != 0 && this.properties != null && this.properties.Count != 0)
        {
            mergedProperties = new Dictionary<string, string>(this.properties);
            foreach (var kvp in properties)
            {
                if (kvp.Value == null)
                {
                    mergedProperties.Remove(kvp.Key);
                }
                else
                {
                    mergedProperties[kvp.Key] = kvp.Value;
                }
            }
        }
        else if (properties != null && properties.Count != 0)
        {
            // With no stored properties, the caller's dictionary is passed on as is, so null
            // values in it are not removed here.
            mergedProperties = properties;
        }
        else if (this.properties != null && this.properties.Count != 0)
        {
            mergedProperties = new Dictionary<string, string>(this.properties);
        }

        // Cleared even when RunGame then returns null, so stored properties apply to one launch
        // attempt only.
        if (this.properties != null)
        {
            this.properties.Clear();
        }

        var request = SVClient.instance.RunGame(new SVClient.GameParameters()
        {
            DisplayName = DisplayName,
            Properties = mergedProperties
        });

        if (request == null)
        {
            return;
        }

        requests.Add(request);
        StartCoroutine(DoUpdate());
    }

    /// <summary>
    /// Returns true if the secondary graphing screen instance(s) is/are running.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            return Count > 0;
        }
    }

    /// <summary>
    /// Gets the number of running instances of the DisplayName application.
    /// </summary>
    public int Count
    {
        get
        {
            // Reports 0 without querying when the client is missing or disconnected; IsRunning
            // depends on this.
            if (SVClient.instance == null || !SVClient.instance.IsConnected())
            {
                return 0;
            }

            return SVClient.instance.GetRunningDisplayInstanceCount(DisplayName);
        }
    }

    void Update()
    {
        StartCoroutine(DoUpdate());
    }

    /// <summary>
    /// Whether opening is in progress.
    /// </summary>
    public bool IsOpening
    {
        get
        {
            return requests.Count > 0;
        }
    }

    /// <summary>
    /// Whether the secondary graphing screen is allowed to have multiple instances open.
    /// </summary>
    public bool MultipleInstancesAllowed
    {
        get
        {
            if (SVClient.instance == null || !SVClient.instance.IsConnected())
            {
                return false;
            }

            return SVClient.instance.IsPioneerVersion;
        }
    }
}
