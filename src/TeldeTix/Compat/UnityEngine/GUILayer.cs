/*
 * Keeps one scene-wide registry of GUITexture and GUIText objects, held on a camera, and draws
 * them each frame. The first GUILayer to wake becomes the static instance and later ones destroy
 * themselves. The static Attach, Detach and SetDepth methods all act on that instance, and Attach
 * and SetDepth log an error when none exists. Textures stay sorted by ascending depth and are
 * drawn in reverse from OnPostRender. Texts keep attach order, are drawn from OnGUI, and are laid
 * out again whenever the screen size changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TeldeTix.Compat.UnityEngine {

  [RequireComponent(typeof(Camera))]
  public sealed class GUILayer : MonoBehaviour {

    /// <summary>
    /// Shared by every static method; set in Awake and cleared in OnDestroy only by the component
    /// that owns it.
    /// </summary>
    private static GUILayer instance    = null;
    private readonly LinkedList<GUITexture> guiTextures = new LinkedList<GUITexture>();
    private readonly LinkedList<GUIText> guiTexts = new LinkedList<GUIText>();

    /// <summary>
    /// Screen size seen by the previous OnGUI; both start at zero, so the first call normally lays
    /// out every text.
    /// </summary>
    int lastScreenWidth, lastScreenHeight;

    void Awake () {
      if (instance != null ) {
				// Destroy(this) removes only this duplicate component, not its GameObject or
				// camera.
				Destroy (this);
				return;
			}
      instance = this;
    }

    void OnDestroy() {
      if (instance == this)
        instance = null;
    }

    /// <summary>
    /// One pass over the list both ignores a texture that is already attached and finds the first
    /// node whose depth is at least the new one. Example: with depths 1, 3, 5, attaching depth 3
    /// inserts it before the existing 3, giving 1, 3 (new), 3, 5; depth 9 finds no such node and
    /// goes last.
    /// </summary>
    public static void Attach(GUITexture guiTexture) {
      if (instance == null)
      {
        Debug.LogError( "Cannot attach GUITexture: No GUILayer component in the scene" );
        return;
      }
      var node = instance.guiTextures.First;
      LinkedListNode<GUITexture> beforeInsert = null;
      while (node != null) {
        if (node.Value == guiTexture)
          return;
        if (beforeInsert == null && guiTexture.depth <= node.Value.depth)
          beforeInsert = node;
        node = node.Next;
      }
      if (beforeInsert != null)
        instance.guiTextures.AddBefore(beforeInsert, guiTexture);
      else
        instance.guiTextures.AddLast(guiTexture);
    }

    public static void Detach(GUITexture guiTexture) {
      if (instance == null)
      {
        return;
      }
      var node = instance.guiTextures.First;
      while (node != null)
      {
        if (node.Value == guiTexture) {
          instance.guiTextures.Remove(node);
          return;
        }
        node = node.Next;
      }
      // A texture that is not found is reported only while it is enabled, so detaching a disabled,
      // unattached one stays silent.
      if (guiTexture.enabled)
        Debug.LogError ("Cannot detach GUITexture because it's not attached to the active GUILayer");
    }

    void OnPostRender() {
      // Walking from Last to First draws higher depths before lower ones, so the lowest depth is
      // drawn last and ends up on top.
      var node = instance.guiTextures.Last;
      while (node != null) {
        if (node.Value.enabled && node.Value.gameObject.activeInHierarchy)
          node.Value.Render ();
        node = node.Previous;
      }
    }

    /// <summary>
    /// Re-sorts an attached texture after its depth changed. It is unlinked during the same scan
    /// that finds its new neighbour, then reinserted by the same rule as Attach. A texture not in
    /// the list is not added, and no error is logged.
    /// </summary>
    public static void SetDepth(GUITexture guiTexture) {
      if (instance == null)
      {
        Debug.LogError( "Cannot set GUITexture depth: No GUILayer component in the scene" );
        return;
      }
      var node = instance.guiTextures.First;
      LinkedListNode<GUITexture> beforeInsert = null;
      var foundInList = false;
      while (node != null) {
        if (node.Value == guiTexture) {
          var temp = node;
          node = node.Next;
          instance.guiTextures.Remove(temp);
          foundInList = true;
          // node was advanced before Remove because an unlinked node's Next can no longer be
          // followed.
          continue; //skip increment
        }
        if (beforeInsert == null && guiTexture.depth <= node.Value.depth)
          beforeInsert = node;
        node = node.Next;
      }
      if (foundInList)
      {
        if (beforeInsert != null)
          instance.guiTextures.AddBefore(beforeInsert, guiTexture);
        else
          instance.guiTextures.AddLast(guiTexture);
      }
    }

    public static void Attach(GUIText guiText) {
      if (instance == null)
      {
        Debug.LogError( "Cannot attach GUIText: No GUILayer component in the scene" );
        return;
      }
      var node = instance.guiTexts.First;
      while (node != null)
      {
        if (node.Value == guiText)
          return;
        node = node.Next;
      }
      // Texts have no sort key; they stay in attach order and are drawn in that order.
      instance.guiTexts.AddLast(guiText);
    }

    public static void Detach(GUIText guiText) {
      if (instance == null)
      {
        return;
      }
      var node = instance.guiTexts.First;
      while (node != null)
      {
        if (node.Value == guiText)
        {
          instance.guiTexts.Remove(node);
          return;
        }
        node = node.Next;
      }
      if (guiText.enabled)
        Debug.LogError ("Cannot detach GUIText because it's not attached to the active GUILayer");
    }

    void OnGUI () {
      bool needsLayout = false;
      if (lastScreenWidth != Screen.width || lastScreenHeight != Screen.height) {
        lastScreenWidth = Screen.width; lastScreenHeight = Screen.height; needsLayout = true;
      }

      var node = instance.guiTexts.First;
      while (node != null) {
        // On a size change Layout runs for every attached text, including disabled or inactive
        // ones that are not rendered.
        if (needsLayout) node.Value.Layout ();
        if (node.Value.enabled && node.Value.gameObject.activeInHierarchy)
          node.Value.Render ();
        node = node.Next;
      }
    }
  }

}
