/*
 * A Unity component that lets the user pick one keyword image, or no image, in a selection window.
 * Update runs two stages: while Loading it loads an asset bundle asynchronously and takes the
 * bundle's asset names as the image list; once Ready it builds one button per image plus a leading
 * empty entry, then fills in sprites from the bundle on later frames. Show records the current
 * image as the original, clicks change the selection, Cancel restores the original and OK keeps
 * the choice. Both buttons end in Hide, which destroys the buttons and raises onWindowHide.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class KeywordImageSelector : MonoBehaviour {
    public UnityEngine.Events.UnityEvent onWindowHide = new UnityEngine.Events.UnityEvent();
    private string[] keywordImagesPath;

    private string originalImagePath = string.Empty;
    private string selectedImagePath;
    private Sprite originalImage;
    private Sprite selectedImage;
    /// <summary>
    /// While selectedImagePath is null (right after Show), both getters fall back to the original
    /// path and sprite.
    /// </summary>
    public string SelectedImagePath { get { return selectedImagePath ?? originalImagePath; } set { selectedImagePath = value; } }
    /// <summary>
    /// Chooses by path, not sprite, so picking the no-image entry (path "", not null) returns its
    /// null sprite instead of the original.
    /// </summary>
    public Sprite SelectedImage { get { return selectedImagePath != null ? selectedImage : originalImage; } set { selectedImage = value; } }

    public GameObject imageSelectionWindow;
    public Text loadingText;
    public Scrollbar scrollbar;
    public Transform imagesList;
    public GameObject imageButtonPrefab;
    private State currentState;
    private enum State { Loading, Ready };

    private class ImageButton {
        public string imagePath;
        public Sprite sprite;
        public GameObject button;
        public Image buttonImage;
        public Text buttonText;
        public GameObject selectedOutline;
    }
    /// <summary>
    /// Entry 0 is the empty no-image entry and bundle images follow from index 1. The array is null
    /// until PrepareImages runs and is reset by Hide.
    /// </summary>
    private ImageButton[] images;

    /// <summary>
    /// In Loading, the first pass starts the bundle load and shows the loading text, and later
    /// passes poll it. A finished load with a null bundle clears the request, so the next frame
    /// starts it again. Once the names are copied, the next frame switches to Ready.
    /// </summary>
    private void Update () {
        if (currentState == State.Loading) {
            if (keywordImagesPath == null) {
                if (!isLoadingTaskActive) {
                    isLoadingTaskActive = true;
                    loadingText.gameObject.SetActive(true);
                    if (assetBundleCreateRequest == null) {
                        assetBundleCreateRequest = AssetBundle.LoadFromFileAsync(CustomWords.KeywordImagesBundlePath);
                    }
                } else {
                    if (assetBundleCreateRequest != null && assetBundleCreateRequest.isDone) {
                        if (assetBundleCreateRequest.assetBundle != null) {
                            string[] keywordAssetNames = assetBundleCreateRequest.assetBundle.GetAllAssetNames();
                            keywordImagesPath = new string[keywordAssetNames.Length];
                            Array.Copy(keywordAssetNames, keywordImagesPath, keywordAssetNames.Length);
                        } else {
                            assetBundleCreateRequest = null;
                        }
                        isLoadingTaskActive = false;
                    }
                }
            } else {
                currentState = State.Ready;
            }
        } else {
            // Hide nulls images while the state stays Ready, so the next Update rebuilds the
            // buttons.
            if (images == null) {
                PrepareImages();
                loadingText.gameObject.SetActive(false);
            } else {
                for (int i = 0; i < images.Length; i++) {
                    // Each frame tries to load every sprite that is still missing; the path check
                    // skips the empty entry. A loaded sprite replaces the button image and hides
                    // its caption.
                    if (images[i].sprite == null && !string.IsNullOrEmpty(images[i].imagePath)) {
                        images[i].sprite = LoadKeywordImage(images[i].imagePath);
                        if (images[i].sprite != null) {
                            images[i].buttonImage.sprite = images[i].sprite;
                            if (images[i].buttonText != null) {
                                images[i].buttonText.gameObject.SetActive(false);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lists the top-level .png, .jpg and .psd files, storing each as a path relative to the folder
    /// with separators changed to the alternate separator. The extension check is case-sensitive,
    /// so ".PNG" is not matched.
    /// </summary>
    private void EnumerateAssetFiles () {
        var directoryInfo = new DirectoryInfo(CustomWords.KeywordImagesAssetsPath);
        string assetsDirectoryPath = directoryInfo.FullName + Path.DirectorySeparatorChar;
        var files = directoryInfo.GetFiles();
        var filesPath = new System.Collections.Generic.List<string>();
        foreach (var file in files) {
            if (file.Extension == ".png" || file.Extension == ".jpg" || file.Extension == ".psd") {
                string filepath = file.FullName.Replace(assetsDirectoryPath, string.Empty).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                filesPath.Add(filepath);
            }
        }
        keywordImagesPath = filesPath.ToArray();
        isLoadingTaskActive = false;
    }

    private void PrepareImages () {
        int imagesCount = keywordImagesPath != null ? keywordImagesPath.Length : 0;
        // One extra slot is kept for the no-image entry.
        images = new ImageButton[imagesCount + 1];
        images[0] = CreateImage("");
        for (int i = 0; i < imagesCount; i++) {
            images[i + 1] = CreateImage(keywordImagesPath[i]);
        }
        UpdateImageSelectedOutline();
        scrollbar.value = 1.0f;
    }

    private ImageButton CreateImage (string imagePath = "") {
        var image = new ImageButton();
        image.imagePath = imagePath;
        image.button = Instantiate(imageButtonPrefab) as GameObject;
        image.button.transform.SetParent(imagesList, false);
        image.button.SetActive(true);
        image.buttonImage = image.button.GetComponent<Image>();
        var textTransform = image.button.transform.Find("Text");
        if (textTransform != null) {
            image.buttonText = textTransform.GetComponent<Text>();
            // The caption shows "NO IMAGE" for the empty entry; for image entries it holds the
            // path but starts hidden.
            image.buttonText.text = !string.IsNullOrEmpty(imagePath) ? imagePath : "NO IMAGE";
            image.buttonText.gameObject.SetActive(string.IsNullOrEmpty(imagePath));
        }
        var selectedOutlineTransform = image.button.transform.Find("Selected Outline");
        if (selectedOutlineTransform != null) {
            image.selectedOutline = selectedOutlineTransform.gameObject;
        }
        // The lambda captures this entry, so a click selects its sprite as loaded at that moment,
        // which is null if loading has not finished.
        image.button.GetComponent<Button>().onClick.AddListener(()=>OnImageSelect(image));
        return image;
    }

    private void OnImageSelect (ImageButton image) {
        SelectedImagePath = image.imagePath;
        SelectedImage = image.sprite;
        UpdateImageSelectedOutline();
    }

    private void UpdateImageSelectedOutline () {
        for (int i = 0; i < images.Length; i++) {
            if (images[i].selectedOutline != null) {
                // Outlines every entry whose path equals the selection; before any click that is
                // the original path, so the current image is highlighted.
                images[i].selectedOutline.SetActive(images[i].imagePath == SelectedImagePath);
            }
        }
    }

    /// <summary>
    /// Clearing the selection makes the getters return the originals until the user picks
    /// something.
    /// </summary>
    public void Show (string imagePath, Sprite sprite) {
        this.originalImagePath = imagePath;
        this.originalImage = sprite;
        SelectedImagePath = null;
        SelectedImage = null;
        imageSelectionWindow.SetActive(true);
    }

    public void OnCancelButtonClick () {
        SelectedImagePath = originalImagePath;
        SelectedImage = originalImage;
        Hide();
    }

    public void OnOkButtonClick () {
        Hide();
    }

    /// <summary>
    /// Destroys every button, drops the array, asks Unity to unload assets that are no longer
    /// referenced, hides the window and notifies listeners. The bundle stays loaded until
    /// OnDestroy.
    /// </summary>
    public void Hide () {
        if (images != null) {
            foreach (var image in images) {
                Destroy(image.button);
            }
        }
        images = null;
        Resources.UnloadUnusedAssets();
        imageSelectionWindow.SetActive(false);
        if (onWindowHide != null)
            onWindowHide.Invoke();
    }

    /// <summary>
    /// Unload(true) also unloads the objects loaded from the bundle, including textures behind
    /// sprites that are still in use.
    /// </summary>
    void OnDestroy () {
        if (assetBundleCreateRequest != null) {
            if (assetBundleCreateRequest.assetBundle != null) {
                assetBundleCreateRequest.assetBundle.Unload(true);
            }
            assetBundleCreateRequest = null;
        }
    }

    private AssetBundleCreateRequest assetBundleCreateRequest;
    private bool isLoadingTaskActive;

    /// <summary>
    /// Returns null for an empty path, a bundle that is not ready or failed to load, or a missing
    /// asset. Otherwise it builds a new sprite covering the whole texture with a centred pivot, on
    /// every call.
    /// </summary>
    public Sprite LoadKeywordImage (string imagePath) {
        if (string.IsNullOrEmpty(imagePath))
            return null;
        if (assetBundleCreateRequest == null || !assetBundleCreateRequest.isDone || assetBundleCreateRequest.assetBundle == null)
            return null;
        var assetTexture = assetBundleCreateRequest.assetBundle.LoadAsset<Texture2D>(imagePath);
        if (assetTexture == null)
            return null;
        return Sprite.Create(assetTexture, new Rect(0, 0, assetTexture.width, assetTexture.height), new Vector2(0.5f, 0.5f));
    }
}
