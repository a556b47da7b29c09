/*
 * Draws web view prefabs on top of the scene by rendering them through this component's own camera
 * into a texture on each OnGUI pass. While enabled, the web views are moved under a shared
 * "WebView Canvas" bound to this camera, and their original parents are recorded. RestoreWebViews
 * puts them back when the component is disabled or the list is replaced.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class OSXWebViewRenderer : MonoBehaviour {
    [SerializeField]
    private List<Vuplex.WebView.CanvasWebViewPrefab> webViews;
    /// <summary>
    /// Parallel to webViews by index; restoring happens only when both lists have the same count.
    /// </summary>
    private List<Transform> originalParentTransforms;
    private GameObject canvasGO;
    private Texture2D texture;
 
    public IEnumerable<Vuplex.WebView.CanvasWebViewPrefab> WebViews {
        get { return this.webViews; }
        // Puts the old views back before swapping lists, and moves the new ones to the canvas only
        // while enabled. A null or empty list leaves the canvas inactive.
        set {
            RestoreWebViews();
            this.webViews = value != null ? value.ToList() : null;
            if (this.enabled) {
                PrepareWebViewsToPostRender();
            }
        }
    }

    public Transform WebViewsParent
    {
        // Null while the component is disabled or before any canvas has been found or created.
        get { return this.isActiveAndEnabled ? this.canvasGO?.transform : null; }
    }

    private void OnEnable() {
        PrepareWebViewsToPostRender();
        var camera = GetComponent<Camera>();
        camera.clearFlags = CameraClearFlags.Depth;
        camera.backgroundColor = new Color(1, 1, 1, 1);
        // set the camera depth to be higher than main in order to render the WebView on top of the main scene
        camera.depth = UnityEngine.Camera.main.depth + 1;
        // The camera stays disabled, so it renders only through the explicit Render call in OnGUI.
        camera.enabled = false;
    }

    private void PrepareWebViewsToPostRender() {
        if (this.webViews == null || this.webViews.Count == 0) {
            return;
        }
        // Move the webviews to a default canvas.
        this.originalParentTransforms = this.webViews.Select(x => x.transform.parent).ToList();
        if (canvasGO == null) {
            // An existing object with this name is reused as it is, without adding a Canvas or
            // raycaster to it.
            this.canvasGO = GameObject.Find("WebView Canvas");
            if (canvasGO == null) {
                this.canvasGO = new GameObject("WebView Canvas");
                var canvas   = canvasGO.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = GetComponent<Camera>();
                canvasGO.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            }
        }
        foreach (var webView in this.webViews) {
            webView.transform.SetParent(this.canvasGO.transform, false);
        }
        this.canvasGO.SetActive(true);
    }
    
    private void OnDisable() {
        RestoreWebViews();
    }

    private void OnDestroy() {
        if (this.texture != null) {
            Destroy(this.texture);
        }
    }

    private void RestoreWebViews() {
        if (this.canvasGO != null) {
            this.canvasGO.SetActive(false);
        }
        if (this.webViews != null && this.originalParentTransforms != null && this.webViews.Count == this.originalParentTransforms.Count) {
            for (int i = 0; i < this.webViews.Count; i++) {
                this.webViews[i].transform.SetParent(this.originalParentTransforms[i], false);
            }
            this.originalParentTransforms.Clear();
        }
    }

    private void OnGUI() {
        var camera = GetComponent<Camera>();
        // The texture is rebuilt when the camera's pixel size changes, and the old one is
        // destroyed first.
        if (this.texture == null || this.texture.width != camera.pixelWidth || this.texture.height != camera.pixelHeight) {
            if (this.texture != null) {
                Destroy(this.texture);
            }
            this.texture = new Texture2D(camera.pixelWidth, camera.pixelHeight, TextureFormat.ARGB32, false);
        }
        var targetTexture = RenderTexture.GetTemporary(camera.pixelWidth, camera.pixelHeight, 32, RenderTextureFormat.ARGB32);
        camera.targetTexture = targetTexture;
        camera.Render();
        // ReadPixels copies from the active render texture, so the temporary target is made active
        // before reading; afterwards both are reset and the target is released.
        RenderTexture.active = targetTexture;
        this.texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        this.texture.Apply();
        camera.targetTexture = null;
        RenderTexture.active = null;
        RenderTexture.ReleaseTemporary(targetTexture);
        // In Unity, GUI with a higher depth is drawn behind GUI with a lower depth, so 100 places
        // this image under lower-depth OnGUI content.
        GUI.depth = 100;
        GUI.DrawTexture(new Rect(0, 0, camera.pixelWidth, camera.pixelHeight), texture);
    }
}
