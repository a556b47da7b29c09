/*
 * Shows a set of negative and positive words, with optional images, over the feedback view, fading
 * the negative words out and the positive ones in as session progress rises. Words and image paths
 * are stored per user as ActiveUser properties. The settings window edits a copy that Update loads
 * lazily. The start button saves that copy, raises a one-shot static flag and reloads the scene,
 * so the next instance's Start sees the flag and begins a session. While settings are open, three
 * Feedback flags are overridden and the remote session is paused. They are put back on close or on
 * destroy. Sprites for both the display and the settings buttons are loaded lazily in Update
 * through the image selector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TeldeTix;
using static TeldeTix.Math;
using UI = UnityEngine.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public class CustomWords : MonoBehaviour
{
    /// <summary>
    /// Number of word slots in each list. The Settings arrays and the inspector arrays default to
    /// this size.
    /// </summary>
    public const int WordsCount = 6;

    public static readonly string KeywordImagesAssetsPath = "Assets/Limbus Assets/Images/Keyword Images";

    /// <summary>
    /// The path is built on first read from the asset bundles directory and then cached in
    /// keywordImagesBundlePath.
    /// </summary>
    public static string KeywordImagesBundlePath
    {
        get
        {
            if (keywordImagesBundlePath == null)
            {
                CreateBundlePath();
            }

            return keywordImagesBundlePath;
        }
    }

    private static readonly string KeywordImagesBundleName = "KeywordImages";

    /// <summary>
    /// Ranges of session progress. Negative words are shown below 0.6 and positive words from 0.4,
    /// so both sets are visible between 0.4 and 0.6.
    /// </summary>
    private static readonly TeldeTix.Math.Range NegativeWordRange = new TeldeTix.Math.Range(0f, 0.6f);
    private static readonly TeldeTix.Math.Range PositiveWordRange = new TeldeTix.Math.Range(0.4f, 1f);

    private const float DefaultTextAlpha = 1f;
    private const float DefaultImageAlpha = 1f;
    /// <summary>
    /// At full fade the outline is half as opaque as the text and the image.
    /// </summary>
    private const float DefaultOutlineAlpha = 0.5f;

    /// <summary>
    /// Slots may be left null, and Init skips them, so words can end up shorter than WordsCount.
    /// Every non-null object needs children named "Negative Word", "Positive Word", "Positive
    /// Image" and "Negative Image".
    /// </summary>
    public GameObject[] wordObjects = new GameObject[WordsCount];

    public UI.InputField[] negativeWords = new UI.InputField[WordsCount];
    public UI.InputField[] positiveWords = new UI.InputField[WordsCount];

    public RectTransform contentRect;

    [Header("Main Window")]
    public GameObject mainWindow;
    public UI.Slider progressSlider;

    [Header("Settings Window")]
    public GameObject settingsWindow;
    public UI.Image positiveImageSettings;
    public UI.Image negativeImageSettings;

    [Header("Image Selector")]
    public KeywordImageSelector imageSelector;

    #region Static

    /// <summary>
    /// The array references are readonly but their entries are not. Word entries start as null and
    /// image paths as empty.
    /// </summary>
    public class Settings
    {
        public readonly string[] positiveWords;
        public readonly string[] negativeWords;
        public string positiveImagePath;
        public string negativeImagePath;

        public Settings()
        {
            positiveWords = new string[WordsCount];
            negativeWords = new string[WordsCount];
            positiveImagePath = string.Empty;
            negativeImagePath = string.Empty;
        }
    }

    /// <summary>
    /// Non-empty words are packed to the front. For example, positives {"calm", "", "happy"} are
    /// stored as PositiveWord0 = "calm" and PositiveWord1 = "happy". Every key after the last
    /// packed one is written as empty, so words from an earlier save cannot linger. When there is
    /// no active user, it returns false and writes nothing.
    /// </summary>
    public static bool SaveSettings(Settings settings)
    {
        if (ActiveUser.instance == null)
        {
            return false;
        }

        int c = 0;
        for (int i = 0; i < settings.positiveWords.Length; i++)
        {
            if (!string.IsNullOrEmpty(settings.positiveWords[i]))
            {
                ActiveUser.instance.SetProperty("CustomWords_PositiveWord" + c, settings.positiveWords[i]);
                c++;
            }
        }
        for (int i = c; i < settings.positiveWords.Length; i++)
        {
            ActiveUser.instance.SetProperty("CustomWords_PositiveWord" + i, string.Empty);
        }

        c = 0;
        for (int i = 0; i < settings.negativeWords.Length; i++)
        {
            if (!string.IsNullOrEmpty(settings.negativeWords[i]))
            {
                ActiveUser.instance.SetProperty("CustomWords_NegativeWord" + c, settings.negativeWords[i]);
                c++;
            }
        }
        for (int i = c; i < settings.negativeWords.Length; i++)
        {
            ActiveUser.instance.SetProperty("CustomWords_NegativeWord" + i, string.Empty);
        }

        ActiveUser.instance.SetProperty("CustomWords_PositiveImage", settings.positiveImagePath);
        ActiveUser.instance.SetProperty("CustomWords_NegativeImage", settings.negativeImagePath);

        return true;
    }

    /// <summary>
    /// A word whose property lookup fails stays null, and an image path stays empty. With no active
    /// user, the defaults are returned unchanged.
    /// </summary>
    public static Settings LoadSettings()
    {
        var settings = new Settings();

        if (ActiveUser.instance != null)
        {
            for (int i = 0; i < settings.positiveWords.Length; i++)
            {
                string word = string.Empty;
                if (ActiveUser.instance.GetProperty("CustomWords_PositiveWord" + i, ref word))
                {
                    settings.positiveWords[i] = word;
                }
            }

            for (int i = 0; i < settings.negativeWords.Length; i++)
            {
                string word = string.Empty;
                if (ActiveUser.instance.GetProperty("CustomWords_NegativeWord" + i, ref word))
                {
                    settings.negativeWords[i] = word;
                }
            }

            string image = string.Empty;
            if (ActiveUser.instance.GetProperty("CustomWords_PositiveImage", ref image))
            {
                settings.positiveImagePath = image;
            }

            if (ActiveUser.instance.GetProperty("CustomWords_NegativeImage", ref image))
            {
                settings.negativeImagePath = image;
            }
        }

        return settings;
    }

    private static string keywordImagesBundlePath = null;

    private static void CreateBundlePath()
    {
        keywordImagesBundlePath = Path.Combine(
            TeldeTix.Resources.AssetBundlesDirectory, "Custom Words", KeywordImagesBundleName);
    }

    /// <summary>
    /// Static so the value survives the scene reload started by OnStartButtonClick.
    /// </summary>
    private static bool needStart = false;

    /// <summary>
    /// Reading the flag also clears it, so only the first Start after the flag is raised begins a
    /// session.
    /// </summary>
    private static bool NeedStart
    {
        get
        {
            bool value = needStart;
            needStart = false;
            return value;
        }
        set
        {
            needStart = value;
        }
    }

    public static CustomWords Instance { get; private set; }

    /// <summary>
    /// False when no instance exists; otherwise it tracks whether the settings window is active.
    /// </summary>
    public static bool ConsumesKeyboardEvents
    {
        get
        {
            return Instance != null && Instance.settingsWindow.activeSelf;
        }
    }
    #endregion
    
    #region Classes

    private enum State
    {
        Stopped,
        Working
    }

    private struct Word
    {
        public UI.Text negativeWord;
        public UI.Outline negativeOutline;
        public UI.Text positiveWord;
        public UI.Outline positiveOutline;
        public UI.Image positiveImage;
        public UI.Image negativeImage;
    }

    private enum SelectedImageType
    {
        PositiveImage,
        NegativeImage
    }

    /// <summary>
    /// Snapshot of the three Feedback settings that OnShowSettingsButtonClick overrides.
    /// </summary>
    private struct FeedbackState
    {
        public bool showAlertMessage;
        public bool perfectFeedbackWhenPaused;
        public bool externalGamePaused;
    }

    #endregion

    Settings settings;
    Settings settingsToEdit;

    private State currentState;

    private SelectedImageType selectedImageType;

    private Canvas canvas;

    private Word[] words;

    private Sprite positiveImageSprite;
    private Sprite negativeImageSprite;

    private float bottomGraphsHeight;

    private Vector2 defaultContentSize;

    private float currentSessionProgress;

    /// <summary>
    /// Null when nothing is saved. It is cleared after each restore, so the saved flags are applied
    /// at most once.
    /// </summary>
    private FeedbackState? oldFeedbackState;

    #region Unity Events

    void Awake()
    {
        // Keeps only the first instance: a later one destroys its own GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    void Start()
    {
        canvas = GetComponentInChildren<Canvas>();

        defaultContentSize = contentRect.sizeDelta;

        if (NeedStart)
        {
            Init();
            // Starting at -1 means the first progress reading of 0 in Update still counts as an
            // increase, which runs UpdateWordsVisibility once.
            currentSessionProgress = -1;
            currentState = State.Working;
            mainWindow.SetActive(true);
        }
        else
        {
            currentState = State.Stopped;
            mainWindow.SetActive(false);
        }
    }

    void OnDestroy()
    {
        // Puts back the Feedback flags if the settings window was open when this object was
        // destroyed, for example during the reload started by OnStartButtonClick.
        RestoreFeedbackState(oldFeedbackState);
        oldFeedbackState = null;

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Init()
    {
        settings = LoadSettings();

        List<Word> words = new List<Word>();
        for (int i = 0; i < wordObjects.Length; i++)
        {
            if (wordObjects[i] != null)
            {
                var word = new Word();

                var negativeWordObject = wordObjects[i].transform.Find("Negative Word");
                // Every word part starts hidden. UpdateWordsVisibility switches the parts on as
                // progress changes.
                negativeWordObject.gameObject.SetActive(false);
                word.negativeWord = negativeWordObject.GetComponent<UI.Text>();
                word.negativeOutline = negativeWordObject.GetComponent<UI.Outline>();

                var positiveWordObject = wordObjects[i].transform.Find("Positive Word");
                positiveWordObject.gameObject.SetActive(false);
                word.positiveWord = positiveWordObject.GetComponent<UI.Text>();
                word.positiveOutline = positiveWordObject.GetComponent<UI.Outline>();

                word.positiveImage = wordObjects[i].transform.Find("Positive Image").GetComponent<UI.Image>();
                word.positiveImage.gameObject.SetActive(false);

                word.negativeImage = wordObjects[i].transform.Find("Negative Image").GetComponent<UI.Image>();
                word.negativeImage.gameObject.SetActive(false);

                words.Add(word);
            }
        }
        this.words = words.ToArray();

        int negativeCount = 0;
        int positiveCount = 0;

        // Empty slots repeat earlier words in a cycle. With six slots and negatives {"a", "b", "",
        // ...}, slots 0 and 1 get "a" and "b" and negativeCount becomes 2. Slot 2 then uses index
        // 2 % 2 = 0, giving "a", slot 3 gives "b", and so on. This relies on the words being
        // packed to the front, as SaveSettings and SaveEditedSettings store them.
        for (int i = 0; i < this.words.Length; i++)
        {
            if (settings.negativeWords.Length > i && !string.IsNullOrEmpty(settings.negativeWords[i]))
            {
                negativeCount++;
                this.words[i].negativeWord.text = settings.negativeWords[i];
            }
            else if (negativeCount > 0)
            {
                this.words[i].negativeWord.text = settings.negativeWords[i % negativeCount];
            }
            else
            {
                this.words[i].negativeWord.text = string.Empty;
            }

            if (settings.positiveWords.Length > i && !string.IsNullOrEmpty(settings.positiveWords[i]))
            {
                positiveCount++;
                this.words[i].positiveWord.text = settings.positiveWords[i];
            }
            else if (positiveCount > 0)
            {
                this.words[i].positiveWord.text = settings.positiveWords[i % positiveCount];
            }
            else
            {
                this.words[i].positiveWord.text = string.Empty;
            }
        }
    }

    void Update()
    {
        UpdateWindowSize();

        if (currentState == State.Working && mainWindow.activeSelf)
        {
            // Loading is retried each frame while the sprite is null and a path is set. Once it
            // succeeds, the sprite is assigned to every slot.
            if (negativeImageSprite == null && !string.IsNullOrEmpty(settings.negativeImagePath))
            {
                negativeImageSprite = imageSelector.LoadKeywordImage(settings.negativeImagePath);
                if (negativeImageSprite != null)
                {
                    for (int i = 0; i < words.Length; i++)
                    {
                        words[i].negativeImage.sprite = negativeImageSprite;
                    }
                }
            }

            if (positiveImageSprite == null && !string.IsNullOrEmpty(settings.positiveImagePath))
            {
                positiveImageSprite = imageSelector.LoadKeywordImage(settings.positiveImagePath);
                if (positiveImageSprite != null)
                {
                    for (int i = 0; i < words.Length; i++)
                    {
                        words[i].positiveImage.sprite = positiveImageSprite;
                    }
                }
            }

            // Feedback.linkValues[3] is read as progress only once the session time is positive;
            // before that, progress counts as 0.
            float sessionProgress = Feedback.instance.GetSessionTime() > 0 ? Feedback.linkValues[3] : 0;
            // A lower reading leaves the slider and the words unchanged, so the display never
            // moves backwards.
            if (currentSessionProgress < sessionProgress) //only increasing
            {
                currentSessionProgress = sessionProgress;
                progressSlider.value = currentSessionProgress;
                UpdateWordsVisibility();
            }
        }
        else if (settingsWindow.activeSelf)
        {
            // OnShowSettingsButtonClick sets settingsToEdit to null, so the first frame with the
            // window open reloads stored settings into the input fields.
            if (settingsToEdit == null)
            {
                LoadSettingsToEdit();
            }

            // LoadSettingsToEdit leaves the button sprites null, so the images are loaded here on
            // a later frame.
            if (negativeImageSettings.sprite == null && !string.IsNullOrEmpty(settingsToEdit.negativeImagePath))
            {
                UpdateImageButton(negativeImageSettings, settingsToEdit.negativeImagePath, imageSelector.LoadKeywordImage(settingsToEdit.negativeImagePath));
            }

            if (positiveImageSettings.sprite == null && !string.IsNullOrEmpty(settingsToEdit.positiveImagePath))
            {
                UpdateImageButton(positiveImageSettings, settingsToEdit.positiveImagePath, imageSelector.LoadKeywordImage(settingsToEdit.positiveImagePath));
            }
        }
    }

    private void UpdateWindowSize()
    {
        // Recomputed only when the bottom graph height changes. The content's lower anchor becomes
        // a fraction of screen height; for example, 216 px of graphs on a 1080 px screen gives
        // 0.2, so the content sits above the graphs.
        if (Feedback.instance.BottomGraphsRect.height != bottomGraphsHeight)
        {
            bottomGraphsHeight = Feedback.instance.BottomGraphsRect.height;

            float height = bottomGraphsHeight / Screen.height;

            contentRect.anchorMin = new Vector2(0, height);
        }
    }

    private void UpdateWordsVisibility()
    {
        if (currentSessionProgress < NegativeWordRange.Max)
        {
            // The complement of the range's InverseLerp, passed through Feedback's logarithmic
            // weighting, scales all three alphas. A weighted value of 0.5 gives text and image
            // alpha 0.5 and outline alpha 0.25.
            float value = 1 - NegativeWordRange.InverseLerp(currentSessionProgress);
            float lerpWeighting = Feedback.GetWeightedLinkValue(value, Feedback.LerpWeighting.Logarithmic);
            float finalLinkValue = lerpWeighting;

            float textAlpha = DefaultTextAlpha * finalLinkValue;
            float imageAlpha = DefaultImageAlpha * finalLinkValue;
            float outlineAlpha = DefaultOutlineAlpha * finalLinkValue;

            for (int i = 0; i < words.Length; i++)
            {
                words[i].negativeWord.gameObject.SetActive(true);
                // The word text is always shown, but the image only once its sprite has loaded.
                words[i].negativeImage.gameObject.SetActive(negativeImageSprite != null);

                Color color = words[i].negativeWord.color;
                color.a = textAlpha;
                words[i].negativeWord.color = color;

                Color outlineColor = words[i].negativeOutline.effectColor;
                outlineColor.a = outlineAlpha;
                words[i].negativeOutline.effectColor = outlineColor;

                color = words[i].negativeImage.color;
                color.a = imageAlpha;
                words[i].negativeImage.color = color;
            }
        }
        else
        {
            for (int i = 0; i < words.Length; i++)
            {
                words[i].negativeWord.gameObject.SetActive(false);
                words[i].negativeImage.gameObject.SetActive(false);
            }
        }

        // Below 0.4 all positive parts stay hidden. Above it, the same weighting is applied
        // without the complement, so it works opposite to the negative words.
        if (currentSessionProgress < PositiveWordRange.Min)
        {
            for (int i = 0; i < words.Length; i++)
            {
                words[i].positiveWord.gameObject.SetActive(false);
                words[i].positiveImage.gameObject.SetActive(false);
            }
        }
        else
        {
            float value = PositiveWordRange.InverseLerp(currentSessionProgress);
            float lerpWeighting = Feedback.GetWeightedLinkValue(value, Feedback.LerpWeighting.Logarithmic);

            float textAlpha = DefaultTextAlpha * lerpWeighting;
            float imageAlpha = DefaultImageAlpha * lerpWeighting;
            float outlineAlpha = DefaultOutlineAlpha * lerpWeighting;

            for (int i = 0; i < words.Length; i++)
            {
                words[i].positiveWord.gameObject.SetActive(true);
                words[i].positiveImage.gameObject.SetActive(positiveImageSprite != null);

                Color color = words[i].positiveWord.color;
                color.a = textAlpha;
                words[i].positiveWord.color = color;

                Color outlineColor = words[i].positiveOutline.effectColor;
                outlineColor.a = outlineAlpha;
                words[i].positiveOutline.effectColor = outlineColor;

                color = words[i].positiveImage.color;
                color.a = imageAlpha;
                words[i].positiveImage.color = color;
            }
        }
    }

    #endregion

    #region Buttons events

    public void OnShowSettingsButtonClick()
    {
        // Ignored while the movement error alert is shown. The current Feedback flags are saved
        // before they are overridden, so closing the window can put them back.
        if (MovementErrorAlert.IsShown)
        {
            return;
        }

        oldFeedbackState = SaveFeedbackState();

        Feedback.instance.ShowAlertMessage = false;
        Feedback.perfectFeedbackWhenPaused = true;
        Feedback.ExternalGamePaused = true;

        // The remote session is paused only when a client exists and is connected;
        // OnHideSettingsButtonClick resumes it under the same check.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionPause();
        }

        currentState = State.Stopped;
        mainWindow.SetActive(false);
        settingsWindow.SetActive(true);
        // Cleared so that Update reloads the stored settings into the window on its next frame.
        settingsToEdit = null;
    }

    private void LoadSettingsToEdit()
    {
        settingsToEdit = LoadSettings();

        // Min keeps the index within both arrays when the inspector arrays differ in size. Null
        // entries are shown as empty fields.
        for (int i = 0; i < System.Math.Min(settingsToEdit.negativeWords.Length, negativeWords.Length); i++)
        {
            negativeWords[i].text = settingsToEdit.negativeWords[i] == null ? string.Empty : settingsToEdit.negativeWords[i];
        }

        for (int i = 0; i < System.Math.Min(settingsToEdit.positiveWords.Length, positiveWords.Length); i++)
        {
            positiveWords[i].text = settingsToEdit.positiveWords[i] == null ? string.Empty : settingsToEdit.positiveWords[i];
        }

        UpdateImageButton(positiveImageSettings, settingsToEdit.positiveImagePath, null);
        UpdateImageButton(negativeImageSettings, settingsToEdit.negativeImagePath, null);
    }

    /// <summary>
    /// The "Text" child is shown only when the path is empty, so a button with a path shows just
    /// its sprite.
    /// </summary>
    private void UpdateImageButton(UI.Image button, string imagePath, Sprite sprite)
    {
        button.sprite = sprite;
        UI.Text text = button.transform.Find("Text").GetComponent<UI.Text>();
        text.text = string.IsNullOrEmpty(imagePath) ? "NO IMAGE" : imagePath;
        text.gameObject.SetActive(string.IsNullOrEmpty(imagePath));
    }

    public void OnHideSettingsButtonClick()
    {
        // The main window stays inactive and the state stays Stopped after closing. Words are
        // shown again only after the start button's reload.
        SaveEditedSettings();

        settingsWindow.SetActive(false);

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionResume();
        }

        RestoreFeedbackState(oldFeedbackState);
        oldFeedbackState = null;
    }

    /// <summary>
    /// Packs the non-empty input fields to the front, the same way SaveSettings does. The c bound
    /// stops extra fields from overflowing the settings arrays. The result is then written to the
    /// active user.
    /// </summary>
    private void SaveEditedSettings()
    {
        int c = 0;
        for (int i = 0; i < negativeWords.Length && c < settingsToEdit.negativeWords.Length; i++)
        {
            if (!string.IsNullOrEmpty(negativeWords[i].text))
            {
                settingsToEdit.negativeWords[c] = negativeWords[i].text;
                c++;
            }
        }
        for (int i = c; i < settingsToEdit.negativeWords.Length; i++)
        {
            settingsToEdit.negativeWords[i] = string.Empty;
        }

        c = 0;
        for (int i = 0; i < positiveWords.Length && c < settingsToEdit.positiveWords.Length; i++)
        {
            if (!string.IsNullOrEmpty(positiveWords[i].text))
            {
                settingsToEdit.positiveWords[c] = positiveWords[i].text;
                c++;
            }
        }
        for (int i = c; i < settingsToEdit.positiveWords.Length; i++)
        {
            settingsToEdit.positiveWords[i] = string.Empty;
        }

        SaveSettings(settingsToEdit);
    }

    public void OnStartButtonClick()
    {
        // Saving comes before the reload, so the new instance's Init loads the edited words
        // through LoadSettings.
        SaveEditedSettings();
        NeedStart = true;
        LoadingScreen.LoadLevel(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    public void OnImageAboveTextClick()
    {
        // The settings window is hidden while the selector is open. OnHideImageSelector reopens it
        // and stores the choice into whichever image type is recorded here.
        settingsWindow.SetActive(false);
        selectedImageType = SelectedImageType.PositiveImage;
        imageSelector.Show(settingsToEdit.positiveImagePath, positiveImageSettings.sprite);
    }

    public void OnCenterImageClick()
    {
        settingsWindow.SetActive(false);
        selectedImageType = SelectedImageType.NegativeImage;
        imageSelector.Show(settingsToEdit.negativeImagePath, negativeImageSettings.sprite);
    }

    public void OnHideImageSelector()
    {
        settingsWindow.SetActive(true);

        switch (selectedImageType)
        {
            case SelectedImageType.PositiveImage:
                // The selector's path and sprite are copied even when they are unchanged, so the
                // button always matches the selector.
                settingsToEdit.positiveImagePath = imageSelector.SelectedImagePath;
                UpdateImageButton(positiveImageSettings, settingsToEdit.positiveImagePath, imageSelector.SelectedImage);
                break;
            case SelectedImageType.NegativeImage:
                settingsToEdit.negativeImagePath = imageSelector.SelectedImagePath;
                UpdateImageButton(negativeImageSettings, settingsToEdit.negativeImagePath, imageSelector.SelectedImage);
                break;
        }
    }

    private static FeedbackState? SaveFeedbackState()
    {
        // Returns null when there is no Feedback instance, which makes RestoreFeedbackState do
        // nothing.
        if (Feedback.instance == null)
        {
            return null;
        }

        return new FeedbackState()
        {
            externalGamePaused = Feedback.ExternalGamePaused,
            perfectFeedbackWhenPaused = Feedback.perfectFeedbackWhenPaused,
            showAlertMessage = Feedback.instance.ShowAlertMessage
        };
    }

    private static void RestoreFeedbackState(FeedbackState? state)
    {
        if (!state.HasValue)
        {
            return;
        }

        // The two static flags are restored even when the Feedback instance is gone; the alert
        // flag is restored only when an instance exists.
        Feedback.ExternalGamePaused = state.Value.externalGamePaused;
        Feedback.perfectFeedbackWhenPaused = state.Value.perfectFeedbackWhenPaused;
        if (Feedback.instance != null)
        {
            Feedback.instance.ShowAlertMessage = state.Value.showAlertMessage;
        }
    }

    public void OnProgressSliderValueChanged()
    {
        // Moving the slider past the current progress asks Feedback to jump the session forward.
        // The value then snaps to whichever is larger, Feedback's time ratio or the current
        // progress, so a backward drag is undone.
        if (progressSlider.value > currentSessionProgress)
        {
            Feedback.instance.SetSessionProgress(progressSlider.value);
        }

        progressSlider.value = Mathf.Max(Feedback.instance.GetRatioSessionTimeToDuration(), currentSessionProgress);
    }

    #endregion
}
