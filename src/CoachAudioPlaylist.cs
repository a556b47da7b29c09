/*
 * Keeps at most one audio item selected, along with the asset bundle that holds its clip. Each
 * item has an entry in a static table. Select resets the previous entry and loads the new item's
 * bundle only if its bundle name differs from the one held. It then reads the item's stored voice
 * preference, turns it into a postfix on the entry's asset name, passes the bundle to the entry
 * and raises the selection notice. Setting the voice option saves it under a key for the current
 * item and re-runs Select. ClearSelection releases everything, and the single instance comes from
 * Instance.
 */
using UnityEngine;
using TeldeTix;
using Audio = UnityEngine.AudioClip;

public class CoachAudioPlaylist : AdvancedPlaylist<Audio>
{
     /// <summary>
     /// Keeps AssetName equal to the base name, plus "_" and the postfix when a postfix is set;
     /// each setter rebuilds the name only when its value actually changes.
     /// </summary>
     private class Entry : AdvancedPlaylist<Audio>.Entry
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
          
          /// <summary>
          /// Resets first so the entry does not keep state tied to its old name. Examples: base
          /// "BodyScan" with postfix "MaleVoice" gives "BodyScan_MaleVoice"; a null or empty
          /// postfix gives "BodyScan"; an empty base gives an empty name whatever the postfix.
          /// </summary>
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

     public enum Item
     {
          FiveMinuteMindfulness,
          AdvancedBreathing,
          BodyScan,
          FindingGratitudeAndTrust,
          LettingGo,
          MindfulnessOfTheBreath,
          MindfulnessOfThoughts,
          PMR,
          SafePlace,
          ShortProgressiveMuscleRelaxation,
          ZoomOut
     }
     
     /// <summary>
     /// Null means nothing is selected; CurrentEntry and the preference key both depend on this.
     /// </summary>
     Item? currentItem = null;
     TeldeTix.AssetBundle currentAssetBundle = null;
     string currentAssetBundleName = string.Empty;
     VoiceOption selectedItemVoiceOption;

     /// <summary>
     /// Static and keyed by Item, so each entry object is shared and its postfix changes in place
     /// with the voice option. Every Item member has an entry here, so a lookup misses only for a
     /// value cast from outside the enum.
     /// </summary>
     static readonly System.Collections.Generic.IDictionary<Item, Entry> entries = new System.Collections.Generic.Dictionary<Item, Entry>()
     {
          {Item.FiveMinuteMindfulness, new Entry(){AssetBundleName = "five_minute_mindfulness", AssetBaseName = "FiveMinuteMindfulness"}},
          {Item.AdvancedBreathing, new Entry(){AssetBundleName = "advanced_breathing", AssetBaseName = "AdvancedBreathing"}},
          {Item.BodyScan, new Entry(){AssetBundleName = "body_scan", AssetBaseName = "BodyScan"}},
          {Item.FindingGratitudeAndTrust, new Entry(){AssetBundleName = "finding_gratitude_and_trust", AssetBaseName = "FindingGratitudeAndTrust"}},
          {Item.LettingGo, new Entry(){AssetBundleName = "letting_go", AssetBaseName = "LettingGo"}},
          {Item.MindfulnessOfTheBreath, new Entry(){AssetBundleName = "mindfulness_of_the_breath", AssetBaseName = "MindfulnessOfTheBreath"}},
          {Item.MindfulnessOfThoughts, new Entry(){AssetBundleName = "mindfulness_of_thoughts", AssetBaseName = "MindfulnessOfThoughts"}},
          {Item.PMR, new Entry(){AssetBundleName = "pmr", AssetBaseName = "PMR"}},
          {Item.SafePlace, new Entry(){AssetBundleName = "safe_place", AssetBaseName = "SafePlace"}},
          {Item.ShortProgressiveMuscleRelaxation, new Entry(){AssetBundleName = "short_progressive_muscle_relaxation", AssetBaseName = "ShortProgressiveMuscleRelaxation"}},
          {Item.ZoomOut, new Entry(){AssetBundleName = "zoom_out", AssetBaseName = "ZoomOut"}}
     };

     /// <summary>
     /// Returned by CurrentEntry while nothing is selected, so callers never receive null.
     /// </summary>
     static readonly Entry nullEntry = new Entry();
     static CoachAudioPlaylist instance = null;

     /// <summary>
     /// Private, so instances come only from Instance.
     /// </summary>
     CoachAudioPlaylist()
     {
     }

     /// <summary>
     /// Resets the entry before forgetting the item, and empties the bundle name so the next Select
     /// reloads its bundle even if it is the same one.
     /// </summary>
     public void ClearSelection()
     {
          if (currentItem != null)
          {
               entries[(Item)currentItem].Reset();
          }

          currentItem = null;

          if (currentAssetBundle != null)
          {
               currentAssetBundle.Unload();
               currentAssetBundle = null;
          }

          currentAssetBundleName = string.Empty;
     }
     
     public void Select(Item item)
     {
          // Selecting the current item again does nothing; the voice-option setter clears
          // currentItem first so it can get past this check.
          if (currentItem == item)
          { return; }

          if (currentItem != null)
          {
               entries[(Item)currentItem].Reset();
          }
               
          currentItem = null;

          // An unknown item ends with nothing selected and no bundle held.
          if (!entries.TryGetValue(item, out Entry entry))
          {
               if (currentAssetBundle != null)
               {
                    currentAssetBundle.Unload();
                    currentAssetBundle = null;
               }

               currentAssetBundleName = string.Empty;
               
               return;
          }
          
          // Must be set before LoadVoiceOptionPreference, because the preference key is built from
          // currentItem.
          currentItem = item;

          // The bundle is reloaded only when the name changes. A voice change keeps the same item,
          // so it keeps the loaded bundle.
          if (currentAssetBundleName != entry.AssetBundleName)
          {
               currentAssetBundleName = entry.AssetBundleName;
               
               if (currentAssetBundle != null)
               {
                    currentAssetBundle.Unload();
               }
               
               // Loads from <AssetBundlesDirectory>/Audio/<bundle name>, for example
               // .../Audio/body_scan.
               currentAssetBundle = TeldeTix.AssetBundle.LoadFromFile(System.IO.Path.Combine(TeldeTix.Resources.AssetBundlesDirectory, "Audio", currentAssetBundleName));
          }
          
          LoadVoiceOptionPreference();

          // Female uses the plain base name. Any other option adds "<Option>Voice", so Male makes
          // the postfix "MaleVoice".
          if (selectedItemVoiceOption != VoiceOption.Female)
          {
               entry.AssetNamePostfix = $"{selectedItemVoiceOption.ToString()}Voice";
          }
          else
          {
               entry.AssetNamePostfix = null;
          }
          
          entry.MakeCurrent(currentAssetBundle);
          NotifyOfSelectionChange();
     }

     /// <summary>
     /// Gives the selected item's entry, or the shared empty entry when nothing is selected.
     /// </summary>
     public override Playlist<Audio>.Entry CurrentEntry
     {
          get
          {
               Entry entry = nullEntry;
               
               if (currentItem != null)
               {
                    entry = entries[(Item)currentItem];
               }
               
               return entry;
          }
     }

     /// <summary>
     /// The value is saved only while an item is selected; the preference key is null otherwise. If
     /// none is selected, the next Select replaces the value with that item's stored preference.
     /// </summary>
     public VoiceOption SelectedItemVoiceOption
     {
          get { return selectedItemVoiceOption; }
          set
          {
               if (selectedItemVoiceOption == value)
               { return; }
               
               selectedItemVoiceOption = value;
               SaveVoiceOptionPreference();

               // Clears currentItem so Select does not return early. Select then reads back the
               // value just saved and rebuilds the entry's asset name with the new postfix.
               if (currentItem != null)
               {
                    Item? lastItem = currentItem;
                    currentItem = null;
                    Select((Item)lastItem);
               }
          }
     }

     /// <summary>
     /// One key per item, for example "CoachAudioPlaylist.Item.PMR_VoiceOption".
     /// </summary>
     string VoiceOptionPreferenceName => currentItem == null ? null : $"CoachAudioPlaylist.Item.{currentItem.Value.ToString()}_VoiceOption";

     void SaveVoiceOptionPreference()
     {
          string preferenceName = VoiceOptionPreferenceName;

          if (preferenceName == null)
          { return; }
          
          PlayerPrefs.SetString(preferenceName, selectedItemVoiceOption.ToString());
          // Writes the preferences to storage right away instead of waiting for Unity to do it.
          PlayerPrefs.Save();
     }

     void LoadVoiceOptionPreference()
     {
          // Male is the default when there is no item, no stored value, an empty value, or a
          // string that fails to parse.
          selectedItemVoiceOption = VoiceOption.Male;
          
          string preferenceName = VoiceOptionPreferenceName;
          
          if (preferenceName == null)
          { return; }

          string selectedItemVoiceOptionString = PlayerPrefs.GetString(preferenceName, string.Empty);

          if (string.IsNullOrEmpty(selectedItemVoiceOptionString))
          { return; }
          
          // Enum.Parse throws on a name that is not a VoiceOption member; the error is logged and
          // Male is kept.
          try
          {
               selectedItemVoiceOption = (VoiceOption)System.Enum.Parse(typeof(VoiceOption), selectedItemVoiceOptionString);
          }
          
          catch (System.Exception exception)
          {
               Debug.LogError(exception.Message);
          }
     }
     
     /// <summary>
     /// Created on first access and reused afterward, so all callers share one selection and one
     /// loaded bundle.
     /// </summary>
     public static CoachAudioPlaylist Instance
     {
          get
          {
               if (instance == null)
               {
                    instance = new CoachAudioPlaylist();
               }
     
               return instance;
          }
     }
}
