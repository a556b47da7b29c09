using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TeldeTix;

/// <summary>
/// Provides methods used to take screen shots and optionally save them locally and to the TeldeTix server.
/// This class uses the singleton design pattern, so it should only be used as ScreenCapture.Instance.
/// </summary>
public class ScreenCapture : MonoBehaviour
{
    private static ScreenCapture instance = null;
    private static GameObject instanceObject = null;
    
    private bool takingScreenShot = false;
    private DialogWindowUtils.MessageBox firstScreenshotMessageBox = null;
    private int lastScreenWidth = 0;
    private int lastScreenHeight = 0;
    private bool isSubscribed = false;

    [System.Flags]
    private enum LayoutFlags
    {
        None = 0,
        ScreenshotSavedMessage = 1 << 0,

        All = ~0
    }

    private enum MessageState
    {
        Hidden,
        FadingOut,
        Visible
    }

    private LayoutFlags layoutFlags = LayoutFlags.All;

    private MessageState messageState = MessageState.Hidden;
    private float messageTimer = 0f;

    private static readonly Color messageBoxBackgroundColor = new Color(0f, 0.8f, 0.4f, 1f);
    private static readonly Color messageBoxTextColor = Color.white;

    private GUIStyle messageBoxStyle = null;
    private Rect messageRect = new Rect(0f, 0f, 0f, 0f);

    private const float messageFadeOutTime = 0.25f;
    private const float messageVisibilityTime = 0.75f;
    private const int messageFontSize = 38;
    private const float maxMessageBoxWidthPercent = 0.17f;
    private const float defaultMessageBoxOpacity = 0.5f;

    private struct SavedScreenshot
    {
        public string message;
        public string fileName;

        public static implicit operator SavedScreenshot(SVClient.FileSavedEventArgs args)
        {
            return new SavedScreenshot()
            {
                message = args.Message,
                fileName = args.FileName
            };
        }
    }

    private LinkedList<SavedScreenshot> savedScreenshots = new System.Collections.Generic.LinkedList<SavedScreenshot>();

    private bool screenshotSavingInProgress = false;
    private LinkedList<byte[]> screenshotsToSave = new System.Collections.Generic.LinkedList<byte[]>();

    private bool isActiveInstance = false;

    private ScreenCapture()
    {
    }

    private void OnDestroy()
    {
        if (firstScreenshotMessageBox != null)
        {
            firstScreenshotMessageBox.Hide();
            firstScreenshotMessageBox = null;
        }

        if (SVClient.instance != null)
        {
            // Save any pending timelapse screenshots even though we want to destroy the singleton.
            for (LinkedListNode<byte[]> itr = screenshotsToSave.First; itr != null; itr = itr.Next)
            {
                SVClient.instance.SVSaveScreenshot(itr.Value, "png");
            }

            if (isSubscribed)
            {
                SVClient.instance.ScreenshotSavedEvent -= OnScreenshotSaved;
                isSubscribed = false;
            }
        }
    }

    private void CheckSubscription()
    {
        if (!isSubscribed)
        {
            SVClient.instance.ScreenshotSavedEvent += OnScreenshotSaved;
            isSubscribed = true;
        }
    }

    /// <summary>
    /// The key for which to detect hits.
    /// </summary>
    public static KeyCode KeyCode { get; set; }

    /// <summary>
    /// Use this method in OnGUI to simulate detecting a key hit.
    /// </summary>
    /// <param name="keyCode">The key code for which to detect hits.</param>
    public void SimulateKey(KeyCode keyCode)
    {
        // Key-triggered captures never show the first-time notice; only Save() with no arguments
        // can.
        if (keyCode == KeyCode && !takingScreenShot && IsPrintingSupported)
        {
            takingScreenShot = true;
            StartCoroutine(TakeScreenShot(canTriggerFirstScreenshotMessage: false));
        }
    }

    void Update()
    {
        if (lastScreenWidth != Screen.width ||
            lastScreenHeight != Screen.height)
        {
            layoutFlags = LayoutFlags.All;
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
        }

        if (messageState == MessageState.Visible)
        {
            messageTimer += UnityEngine.Time.deltaTime;
            // Each message is shown for 0.75 s, then fades for 0.25 s, then the next queued
            // message starts.
            if (messageTimer >= messageVisibilityTime)
            {
                messageState = MessageState.FadingOut;
                messageTimer = 0f;
            }
        }
        else if (messageState == MessageState.FadingOut)
        {
            messageTimer += UnityEngine.Time.deltaTime;
            if (messageTimer >= messageFadeOutTime)
            {
                messageState = MessageState.Hidden;
                messageTimer = 0f;
                // The message at the head of the list is the one being shown; removing it after
                // the fade moves to the next.
                if (savedScreenshots.First != null)
                {
                    savedScreenshots.RemoveFirst();
                }

                ShowNextMessage();
            }
        }

        if (layoutFlags != LayoutFlags.None)
        {
            Layout();
        }

        // The shortcut is ignored while a text widget owns keyboard input, so typing the key into
        // a field does not take a screenshot.
        if (!CustomWords.ConsumesKeyboardEvents && Input.GetKeyDown(KeyCode))
        {
            SimulateKey(KeyCode);
        }
    }

    /// <summary>
    /// Synchronously writes the contents in byte array bytes to a file whose system path is fileName
    /// </summary>
    private void WriteAllBytes(string fileName, byte[] bytes)
    {
        FileStream file = null;

        try
        {
            file = new System.IO.FileStream(fileName, FileMode.Create);
            file.Write(bytes, 0, bytes.Length);
            file.Close();
        }
        catch (System.Exception e)
        {
            Debug.LogError("ScreenCapture.WriteAllBytes failed: " + e.Message);
        }
        finally
        {
            if (file != null)
            {
                file.Dispose();
                file = null;
            }
        }
    }

    /// <summary>
    /// A coroutine to grab the current active screen as a Texture2D image, and send it to the helper and our server, if available.
    /// This is the actual screen grabbing implementation.
    /// </summary>
    private IEnumerator TakeScreenShot(bool canTriggerFirstScreenshotMessage)
    {
        CheckSubscription();

        // Reading pixels must wait until the frame has finished rendering, otherwise ReadPixels
        // captures an incomplete back buffer.
        yield return new WaitForEndOfFrame();

        // The unrotated texture is what gets uploaded; only the printed copy is rotated.
        var texture = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, mipChain: false);
        texture.ReadPixels(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0);
        texture.Apply();

        Texture2D rotatedImage = new Texture2D(Screen.height, Screen.width, TextureFormat.RGB24, mipChain: false);
        for (int x = 0; x < Screen.height; x++)
        {
            for (int y = 0; y < Screen.width; y++)
            {
                // Rotates a quarter turn: destination column x takes source row (height - 1 - x),
                // so a 1920x1080 capture becomes a 1080x1920 portrait image.
                rotatedImage.SetPixel(x, y, texture.GetPixel(y, Screen.height - x - 1));
            }
        }

        rotatedImage.Apply();

        // Print the screenshot before saving it, since we don't want to wait for the network while
        // we're potentially trying to print it.

        if (IsPrintingSupported && IsPrinterPluginAvailable)
        {
            PrinterPlugin.print(rotatedImage, center: true, mode: PrinterPlugin.PrintScaleMode.ScaleToFitMaintainAspectRatio);
        }

        // Save the screenshot to the server, if available.

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // Only one upload runs at a time; later images wait in screenshotsToSave until
            // OnScreenshotSaved reports the current one finished.
            if (screenshotSavingInProgress == true)
            {
                screenshotsToSave.AddLast(texture.EncodeToPNG());
            }
            else
            {
                screenshotSavingInProgress = true;
                SVClient.instance.SVSaveScreenshot(texture.EncodeToPNG(), "png");
            }
        }

        // Release the memory

        Destroy(texture);
        Destroy(rotatedImage);

        // Cleared only after the coroutine's work is done, so a second key press or Save() during
        // a capture is ignored instead of starting an overlapping capture.
        takingScreenShot = false;

        // Tell the user about the screenshot.

        if (canTriggerFirstScreenshotMessage && firstScreenshotMessageBox == null)
        {
            // Home builds rely only on the user flag; other builds also require the local
            // "FirstScreenshot" preference to still be 0.
            bool shouldShowFirstScreenshotMessageBox = (SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstScreenshot", 0) == 0);
            if (shouldShowFirstScreenshotMessageBox && ActiveUser.instance.GetUserFlag("FirstScreenshot") > 0)
            {
                shouldShowFirstScreenshotMessageBox = false;

                // Make sure to set the setting if for some reason a home user somehow
                // had the flag set before they ever took a screenshot.

                if (!SVClient.instance.IsHomeVersion)
                {
                    PlayerPrefs.SetInt("FirstScreenshot", 1);
                }
            }

            if (shouldShowFirstScreenshotMessageBox)
            {
                string message = "This review screen has been saved to your 'Documents/" + TeldeTix.Project.Config.Current.ProductName + " Image Capture' folder.";

                if (IsPrintingSupported)
                {
                    message += "\n\nThe image was saved regardless of whether you chose 'OK' to print or 'Cancel' to not print.\n\nYou can press 'p' on your keyboard during any session review, graph training, or coach screen to save and optionally print an image of your screen.";
                }

                firstScreenshotMessageBox = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters
                {
                    Caption = "",
                    Text = message,
                    DialogWindowType = DialogWindow.Type.ShowAgainButtons,
                    DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.Low,
                    Action = OnFirstScreenshotMessageBoxButtonClick
                });
                firstScreenshotMessageBox.Show();

                // Zeroing the remembered size makes the next Update see a change and re-run Layout
                // for every flag.
                lastScreenWidth = 0;
                lastScreenHeight = 0;
            }
        }
    }

    private void OnFirstScreenshotMessageBoxButtonClick(DialogWindow.ButtonType btn)
    {
        firstScreenshotMessageBox = null;

        // Dismissing with any other button leaves the preferences untouched, so the notice can
        // appear again on the next Save().
        if (btn == DialogWindow.ButtonType.DontShowAgain)
        {
            // FirstScreenshot is a user mod_flag on the clinical version.

            if (SVClient.instance.IsHomeVersion)
            {
                ActiveUser.instance.SetUserFlag("FirstScreenshot", 1);
            }

            // There's no use in trying to send FirstScreenshot to the server
            // on the home version because the notification will not come
            // to the home version.

            PlayerPrefs.SetInt("FirstScreenshot", 1);
        }
    }
    
    public static bool IsPrintingSupported
    {
        get
        {
            return (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsClinicalVersion);
        }
    }
    
    private bool IsPrinterPluginAvailable
    {
        get
        {
            return true;
        }
    }
    
    /// <summary>
    /// The current instance of the screen capture object with which to use Save() methods.
    /// </summary>
    public static ScreenCapture Instance
    {
        get
        {
            // Automatically create a screen capture object if a static one doesn't already exist.

            if (instanceObject == null)
            {
                instanceObject = new GameObject("ScreenCapture Instance");

                DontDestroyOnLoad(instanceObject);

                instance = instanceObject.AddComponent(typeof(ScreenCapture)) as ScreenCapture;
                instance.isActiveInstance = true;
            }
            
            return instance;
        }
    }

    private void Awake()
    {
        KeyCode = KeyCode.P;

        // The key is reset to P on every Awake, including for a duplicate that is about to be
        // destroyed.
        if (instance == null)
        {
            instanceObject = gameObject;
            DontDestroyOnLoad(instanceObject);
            instance = this;
            isActiveInstance = true;
        }
        else if (!isActiveInstance)
        {
            Debug.Log("Destroying the ScreenCapture object's duplicate");

            Destroy(gameObject);
        }
    }
    
    /// <summary>
    /// Triggers an asynchronous screen grab operation that will see the screen image saved locally and to the TeldeTix helper and server,
    /// if available, on the next end of frame event.
    /// </summary>
    public void Save()
    {
        if (!takingScreenShot)
        {
            takingScreenShot = true;
            StartCoroutine(TakeScreenShot(canTriggerFirstScreenshotMessage: true));
		}
    }

    /// <summary>
    /// Saves and optionally prints the given image. For printing, the image is optionally rotated
    /// to be portrait instead of landscape since that's usually what we want to print.
    /// </summary>
    public void Save(Texture2D image, bool rotateImageForPrinting = false)
    {
        CheckSubscription();

        if (IsPrintingSupported)
        {
            Texture2D printImage = image;

            if (rotateImageForPrinting)
            {
                printImage = new Texture2D(image.height, image.width, image.format, mipChain: false);

                var colors = image.GetPixels();
                var printColors = new Color[colors.Length];
                
                for (int x = 0; x < image.height; x++)
                {
                    for (int y = 0; y < image.width; y++)
                    {
                        // Same quarter turn on flat row-major arrays: destination index is x + y *
                        // newWidth (newWidth = image.height), source index is col + row *
                        // image.width with row = height - x - 1.
                        printColors[x + y * image.height] = colors[y + (image.height - x - 1) * image.width];
                    }
                }

                printImage.SetPixels(printColors);
                printImage.Apply();
            }

            if (IsPrinterPluginAvailable)
            {
                PrinterPlugin.print(printImage, center: true, mode: PrinterPlugin.PrintScaleMode.AlwaysScaleToFitMaintainAspectRatio);
            }

            if (rotateImageForPrinting)
            {
                // Only the temporary rotated copy is destroyed; the caller still owns the image
                // that was passed in.
                Destroy(printImage);
            }
        }

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            if (screenshotSavingInProgress == true)
            {
                screenshotsToSave.AddLast(image.EncodeToPNG());
            }
            else
            {
                screenshotSavingInProgress = true;
                SVClient.instance.SVSaveScreenshot(image.EncodeToPNG(), "png");
            }
        }
    }

    /// <summary>
    /// Prints the given images together and saves each of them to the server, if available.
    /// A single image is passed to the above Save() function.
    /// </summary>
    public void Save(Texture2D[] images)
    {
        if (images.Length == 0)
        {
            return;
        }

        // A single image goes through Save(Texture2D) without rotation, so it is printed with that
        // method's scaling.
        if (images.Length == 1)
        {
            Save(images[0]);
            return;
        }

        CheckSubscription();

        if (IsPrintingSupported && IsPrinterPluginAvailable)
        {
            PrinterPlugin.printMultiple(
                images,
                center: true,
                mode: PrinterPlugin.PrintScaleMode.AlwaysScaleToFitMaintainAspectRatio);
        }

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            for (int i = 0; i < images.Length; i++)
            {
                // Only the first image may start an upload directly; it sets the in-progress flag,
                // so the rest of the array is queued behind it in order.
                if (screenshotSavingInProgress == true)
                {
                    screenshotsToSave.AddLast(images[i].EncodeToPNG());
                }
                else
                {
                    screenshotSavingInProgress = true;
                    SVClient.instance.SVSaveScreenshot(images[i].EncodeToPNG(), "png");
                }
            }
        }
    }

    private void OnDisable()
    {
		savedScreenshots.Clear();
        messageState = MessageState.Hidden;
        messageTimer = 0f;

        if (firstScreenshotMessageBox != null)
        {
            firstScreenshotMessageBox.Hide();
            firstScreenshotMessageBox = null;
        }
    }

    private void OnScreenshotSaved(object sender, SVClient.FileSavedEventArgs eventArgs)
    {
        // The queue is drained one item per saved event, in FIFO order, so each upload starts only
        // after the previous one reported back, with or without a file name.
        screenshotSavingInProgress = false;
        if (screenshotsToSave.First != null)
        {
            screenshotSavingInProgress = true;
            SVClient.instance.SVSaveScreenshot(screenshotsToSave.First.Value, "png");
            screenshotsToSave.RemoveFirst();
        }

        if (string.IsNullOrEmpty(eventArgs.FileName))
        {
            // We only show a message box if a file name is given, which represents
            // a successful save to the server.
            return;
        }

        if (!string.IsNullOrEmpty(eventArgs.Message))
        {
            savedScreenshots.AddLast(eventArgs);

            if (messageState == MessageState.Hidden)
            {
                ShowNextMessage();
            }
        }
    }

    private void ShowNextMessage()
    {
        if (savedScreenshots.First == null)
        {
            return;
        }

        layoutFlags |= LayoutFlags.ScreenshotSavedMessage;
        messageState = MessageState.Visible;
        messageTimer = 0f;
        // A zero height keeps OnGUI from drawing until Layout has measured the new text.
        messageRect.height = 0f;
    }

    void OnGUI()
    {
        if (messageBoxStyle == null && TeldeTix.Resources.Loaded)
        {
            var tmp = TeldeTix.Resources.Load<Texture2D>("gui/white_zone_mark");
            if (tmp != null)
            {
                messageBoxStyle = new GUIStyle(GUI.skin.label);
                messageBoxStyle.font = Calc.DefaultFontProvider.GetFont(messageFontSize).Resource;
                messageBoxStyle.normal.textColor = messageBoxTextColor;
                messageBoxStyle.hover.textColor = messageBoxStyle.normal.textColor;
                messageBoxStyle.wordWrap = true;
                messageBoxStyle.normal.background = tmp;
                messageBoxStyle.hover.background = messageBoxStyle.normal.background;
                messageBoxStyle.alignment = TextAnchor.MiddleCenter;
                messageBoxStyle.border.left = 15;
                messageBoxStyle.border.right = 15;
                messageBoxStyle.border.top = 13;
                messageBoxStyle.border.bottom = 13;
                messageBoxStyle.padding.bottom = 15;
                // Once the style exists, a message that arrived earlier still needs a layout pass
                // to get a non-zero rectangle.
                layoutFlags |= LayoutFlags.ScreenshotSavedMessage;
            }
        }

        // A negative depth draws this GUI above windows with higher depth values.
        GUI.depth = -2000;

        if (firstScreenshotMessageBox != null)
        {
            firstScreenshotMessageBox.Render();
        }

        if (GUI.enabled == true &&
            messageRect.height > 0f &&
            messageBoxStyle != null &&
            savedScreenshots.First != null)
        {
            if (messageState == MessageState.Visible)
            {
                GUI.backgroundColor = new Color(messageBoxBackgroundColor.r, messageBoxBackgroundColor.g, messageBoxBackgroundColor.b, defaultMessageBoxOpacity);
                GUI.Label(messageRect, savedScreenshots.First.Value.message, messageBoxStyle);
            }
            else if (messageState == MessageState.FadingOut)
            {
                // Fades linearly from 1 to 0 over the fade time; for example 0.125 s into a 0.25 s
                // fade gives 0.5, so the background alpha is 0.25.
                float fadeFactor = 1f - messageTimer / messageFadeOutTime;
                GUI.backgroundColor = new Color(messageBoxBackgroundColor.r, messageBoxBackgroundColor.g, messageBoxBackgroundColor.b, defaultMessageBoxOpacity * fadeFactor);
                GUI.contentColor = new Color(1f, 1f, 1f, fadeFactor);
                GUI.Label(messageRect, savedScreenshots.First.Value.message, messageBoxStyle);
            }
        }
    }

    private void Layout()
    {
        if (messageBoxStyle != null)
        {
            messageBoxStyle.font = Calc.DefaultFontProvider.GetFont(messageFontSize).Resource;
        }

        if ((layoutFlags & LayoutFlags.ScreenshotSavedMessage) != 0)
        {
            layoutFlags &= ~LayoutFlags.ScreenshotSavedMessage;

            if (messageBoxStyle != null &&
                messageState != MessageState.Hidden &&
                savedScreenshots.First != null)
            {
                int lineCount;
                // The box is 17% of screen width; for a 1920-pixel screen it is 326.4 pixels wide
                // before padding is removed for wrapping.
                float availableWidth = maxMessageBoxWidthPercent * Screen.width - messageBoxStyle.padding.left - messageBoxStyle.padding.right;
                Vector2 textSize = Calc.CalcSize(savedScreenshots.First.Value.message, messageBoxStyle, availableWidth, out lineCount);

                messageRect.width = maxMessageBoxWidthPercent * Screen.width;
                // Height follows the wrapped text, so longer messages give a taller box, still
                // centred on screen.
                messageRect.height = messageBoxStyle.padding.top + messageBoxStyle.padding.bottom + textSize.y;
                messageRect.x = (Screen.width - messageRect.width) / 2f;
                messageRect.y = (Screen.height - messageRect.height) / 2f;
            }
        }
    }
}
