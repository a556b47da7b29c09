/*
 * Keeps at most one video item selected, along with the asset bundle that holds its clip.
 * Item.Count stands for "no selection", and each item's value is its index into a fixed array of
 * entries. Select resets the previous entry and loads the new item's bundle only when its bundle
 * name differs from the one held. It then passes the bundle to the entry and raises the selection
 * notice. ClearSelection releases the item and bundle, and the single instance comes from
 * Instance.
 */
using UnityEngine;
using TeldeTix;
using Video = UnityEngine.Video.VideoClip;

public class CoachVideoPlaylist : AdvancedPlaylist<Video>
{
     /// <summary>
     /// Builds AssetName the same way as the audio entry. No postfix is set anywhere in this file,
     /// so AssetName is always just the base name.
     /// </summary>
     private class Entry : AdvancedPlaylist<Video>.Entry
     {
          public string AssetBundleName;

          string assetBaseName;
          public string AssetBaseName
          {
               get { return assetBaseName; }
               set
               {
                    if (assetBaseName == value)
                    { return; }
                    
                    assetBaseName = value;
                    
                    MakeAssetPath();
               }
          }

          string assetNamePostfix;
          public string AssetNamePostfix
          {
               get { return assetNamePostfix; }
               set
               {
                    if (assetNamePostfix == value)
                    { return; }
                    
                    assetNamePostfix = value;
              
                    MakeAssetPath();
               }
          }
          
          void MakeAssetPath()
          {
               Reset();

               AssetName = string.Empty;
               
               if (string.IsNullOrEmpty(assetBaseName))
               { return; }
               
               AssetName += assetBaseName;

               if (!string.IsNullOrEmpty(assetNamePostfix))
               {
                    AssetName += "_";
                    AssetName += assetNamePostfix;
               }
          }

          public new void Reset()
          {
               base.Reset();
          }
     }
     
     /// <summary>
     /// The order of members must match the entries array, because each member's value is used as
     /// an index into it.
     /// </summary>
     public enum Item
     {
          Intro,
          Resilience,
          Preparation,
          Performance,
          Recovery,
          CoherenceAdvantage,
          BaselineShifting,
          EmotionShiftAndReset,
          RespondingAndRecovering,
          EffectOnOthers,
          CoachVideo1,
          CoachVideo2,
          CoachVideo3,
          DefaultIntro,
          /// <summary>
          /// Not a real item: marks "nothing selected" and equals the number of entries, 14.
          /// </summary>
          Count
     }
     
     Item currentItem = Item.Count;
     TeldeTix.AssetBundle currentAssetBundle = null;
     string currentAssetBundleName = string.Empty;

     /// <summary>
     /// Holds 14 entries, one per Item before Count, in enum order; for example, index 5 is
     /// CoherenceAdvantage. Preparation, Performance, Recovery and several other items reuse the
     /// "Intro" bundle and asset.
     /// </summary>
     static readonly Entry[] entries = {new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Resilience", AssetBaseName = "Resilience"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "CoherenceAdvantage", AssetBaseName = "CoherenceAdvantage"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Intro", AssetBaseName = "Intro"},
     new Entry(){AssetBundleName = "Baseline_pt1", AssetBaseName = "Baseline_pt1"},
     new Entry(){AssetBundleName = "Baseline_pt2", AssetBaseName = "Baseline_pt2"},
     new Entry(){AssetBundleName = "Baseline_pt3", AssetBaseName = "Baseline_pt3"},
     new Entry(){AssetBundleName = "AliveIntro_SM", AssetBaseName = "AliveIntro_SM"}};

     /// <summary>
     /// Returned by CurrentEntry while nothing is selected, so callers never receive null.
     /// </summary>
     static readonly Entry nullEntry = new Entry();
     static CoachVideoPlaylist instance = null;

     CoachVideoPlaylist()
     {
     }
     
     /// <summary>
     /// Resets the entry and empties the bundle name, so the next Select loads its bundle afresh.
     /// </summary>
     public void ClearSelection()
     {
          if (currentItem != Item.Count)
          {
               entries[(int)currentItem].Reset();
          }
               
          currentItem = Item.Count;
          
          if (currentAssetBundle != null)
          {
               currentAssetBundle.Unload();
               currentAssetBundle = null;
          }

          currentAssetBundleName = string.Empty;
     }
     
     /// <summary>
     /// Selecting the item that is already current does nothing.
     /// </summary>
     public void Select(Item item)
     {
          if (currentItem == item)
          { return; }

          if (currentItem != Item.Count)
          {
               entries[(int)currentItem].Reset();
          }
               
          currentItem = Item.Count;

          int itemIndex = (int)item;
          
          // Count, and any value at or beyond the array length, ends with nothing selected and the
          // bundle unloaded.
          if (itemIndex >= entries.Length)
          {
               if (currentAssetBundle != null)
               {
                    currentAssetBundle.Unload();
                    currentAssetBundle = null;
               }
               
               currentAssetBundleName = string.Empty;
               
               return;
          }
          
          currentItem = item;

          // Moving between items that share a bundle keeps it loaded. For example, Intro to
          // Preparation both use "Intro", so no reload happens.
          if (currentAssetBundleName != entries[itemIndex].AssetBundleName)
          {
               currentAssetBundleName = entries[itemIndex].AssetBundleName;
               
               if (currentAssetBundle != null)
               {
                    currentAssetBundle.Unload();
               }
               
               // Loads from <AssetBundlesDirectory>/Video/<bundle name>, for example
               // .../Video/Baseline_pt1.
               currentAssetBundle = TeldeTix.AssetBundle.LoadFromFile(System.IO.Path.Combine(TeldeTix.Resources.AssetBundlesDirectory, "Video", currentAssetBundleName));
          }
          
          entries[itemIndex].MakeCurrent(currentAssetBundle);
          NotifyOfSelectionChange();
     }

     /// <summary>
     /// Gives the selected item's entry, or the shared empty entry when currentItem is Count.
     /// </summary>
     public override Playlist<Video>.Entry CurrentEntry
     {
          get
          {
               Entry entry = nullEntry;
               
               if (currentItem != Item.Count)
               {
                    entry = entries[(int)currentItem];
               }
               
               return entry;
          }
     }

     /// <summary>
     /// Created on first access and reused afterward, so all callers share one selection and one
     /// loaded bundle.
     /// </summary>
     public static CoachVideoPlaylist Instance
     {
          get
          {
               if (instance == null)
               {
                    instance = new CoachVideoPlaylist();
               }
     
               return instance;
          }
     }
}
