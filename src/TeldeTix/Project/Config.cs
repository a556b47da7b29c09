/*
 * Holds per-build settings (scene names, display names, identifiers, popup text colours, window
 * title, icon paths) as one preset instance per Version in a static table. Current finds the
 * running Version by loading the ProjectManifest prefab from Resources, instantiating it, parsing
 * its version string into the Version enum and destroying the copy, then looks that Version up in
 * the table. Both the version and the chosen config are cached in static fields once found, so
 * later reads load nothing. Several string getters fall back to another value or to an empty
 * string when their field is unset.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

namespace TeldeTix.Project
{
	public class Config
	{
		/// <summary>
		/// Cached once a lookup finds a config; a null result is not cached, so the next read
		/// retries.
		/// </summary>
		private static Config current = null;
		public static Config Current
		{
			get
			{
				if (current != null)
				{
					return current;
				}

				if(CurrentVersion == null)
				{
					return null;
				}

				// Find returns null for a Version missing from the table; current then stays null
				// and each later read repeats the lookup.
				current = Find(CurrentVersion.Value);

				return current;
			}
		}

		/// <summary>
		/// Returns the shared preset for the version, or null when the table has none, since
		/// TryGetValue leaves the out value null.
		/// </summary>
		public static Config Find(Version version)
		{
			Config config = null;
			registeredConfigs.TryGetValue(version, out config);
			return config;
		}

		public static Config Find(string version)
		{
			Version parsed;
			try
			{
				// Enum.Parse matches names case-sensitively and also accepts numeric strings and
				// comma-separated names; null, empty or unknown input throws, and the catch turns
				// that into a null result.
				parsed = (Version)Enum.Parse(typeof(Version), version);
			}
			catch(Exception)
			{
				return null;
			}

			return Find(parsed);
		}

		/// <summary>
		/// Set only after a successful parse; every failure path leaves it null, so the next read
		/// loads and instantiates the prefab again.
		/// </summary>
		private static Version? currentVersion = null;
		public static Version? CurrentVersion
		{
			get
			{
				if (currentVersion != null)
				{
					return currentVersion;
				}

				// Resources.Load returns null when no asset of that name and type exists in a
				// Resources folder.
				var pmPrefab = global::UnityEngine.Resources.Load("ProjectManifest", typeof(GameObject));
				if (pmPrefab == null)
				{
					return null;
				}

				// The copy exists so GetComponent can be called on it; once the component lookup
				// has run, every path destroys it again.
				var pmInstance = global::UnityEngine.Object.Instantiate(pmPrefab) as GameObject;
				if (pmInstance == null)
				{
					return null;
				}

				var projectManifest = pmInstance.GetComponent<ProjectManifest>();
				if (projectManifest == null)
				{
					// DestroyImmediate removes the temporary copy at once instead of at the end of
					// the frame.
					global::UnityEngine.Object.DestroyImmediate(pmInstance);
					return null;
				}

				try
				{
					currentVersion = (Version)Enum.Parse(typeof(Version), projectManifest.Version);
				}
				catch (Exception e)
				{
					// A version string that names no Version member is logged and leaves
					// currentVersion null; the finally block still destroys the copy.
					Debug.LogError(e.Message);
				}
				finally
				{
					global::UnityEngine.Object.DestroyImmediate(pmInstance);
				}

				return currentVersion;
			}
		}

		/// <summary>
		/// The set of TrainingCategory's deemed as "interesting" in the sense that they're both uncommon, and
		/// have significance when making VR decisions.
		/// </summary>
		private HashSet<string> trainingCategories;
		/// <summary>
		/// Private so that only the preset initializers below can assign the set; other code reads
		/// it through InterestingTrainingCategories.
		/// </summary>
		private HashSet<string> TrainingCategories { get { return trainingCategories; } set { trainingCategories = value; } }
		/// <summary>
		/// Returns the same set object without copying, typed as IEnumerable so callers can't add
		/// to it without a cast.
		/// </summary>
		public IEnumerable<string> InterestingTrainingCategories
		{
			get
			{
				return trainingCategories;
			}
		}

		public string CoachScene
		{
			get;
			private set;
		}

		/// <summary>
		/// Unlike most settings this has a public setter, and presets that don't assign it leave it
		/// null. Because Find returns shared instances, a change here is seen by every later reader
		/// of that preset.
		/// </summary>
		public string AlternativeCoachScene
		{
			get;
			set;
		}

		/// <summary>
		/// One-word name for the product that's shown in the in-game UI.
		/// </summary>
		public string ProductName
		{
			// An unset name reads as an empty string, never null.
			get { return productName ?? string.Empty; }
			private set { productName = value; }
		}
		private string productName;

		/// <summary>
		/// One-word name for the product that's shown in the in-game UI, in possessive form.
		/// </summary>
		public string ProductNamePossessive
		{
			// An explicitly set possessive wins; otherwise the plain name plus "'s" is built once
			// and cached in the field. Example: a name "Foo" gives "Foo's", while presets that set
			// the possessive equal to the name skip the suffix.
			get
			{
				if (!string.IsNullOrEmpty(productNamePossessive))
				{
					return productNamePossessive;
				}

				if (string.IsNullOrEmpty(productName))
				{
					return string.Empty;
				}

				productNamePossessive = productName + "'s";
				return productNamePossessive;
			}
			private set
			{
				productNamePossessive = value;
			}
		}
		private string productNamePossessive;

		/// <summary>
		/// The more detailed, official name of the product as defined in LWS.SOFTWARE.DESC file.
		/// </summary>
		public string DetailedProductName
		{
			get
			{
				if (!string.IsNullOrEmpty(detailedProductName))
				{
					return detailedProductName;
				}

				// Falls back to ProductName, which is itself empty when unset.
				return ProductName;
			}
			private set
			{
				detailedProductName = value;
			}
		}
		private string detailedProductName;

		/// <summary>
		/// This id is used for varying titles and process details, so it's better to keep it old/generic.
		/// </summary>
		public string DisplayId
		{
			// Several presets share the same display id; ClientId falls back to it.
			get;
			private set;
		}

		/// <summary>
		/// The id used for persistence such as for user settings and log filenames and must be unique for particular clients.
		/// </summary>
		public string ClientId
		{
			get
			{
				if (!string.IsNullOrEmpty(clientId))
				{
					return clientId;
				}

				// With no explicit client id the display id is used, so presets that share a
				// display id also share a client id unless one sets its own.
				return DisplayId;
			}
			private set
			{
				clientId = value;
			}
		}
		private string clientId;

		/// <summary>
		/// Preset colours divide 0-255 channel values by 255 to fit Unity's 0-1 Color range: 63/255
		/// is about 0.247, a dark grey, and 255/255 is 1, white. The three-argument constructor
		/// sets alpha to 1.
		/// </summary>
		public Color PopupNormalTextColor
		{
			get;
			private set;
		}

		public Color PopupHoverTextColor
		{
			get;
			private set;
		}

		public string SmoothnessWording
		{
			get { return smoothnessWording ?? string.Empty; }
			private set { smoothnessWording = value; }
		}
		private string smoothnessWording;

		public string SmoothnessWordingCapitalized
		{
			get
			{
				// Computed on first read and cached; an unset or empty wording gives an empty
				// string and is checked again on later reads. Example: "coherence" becomes
				// "Coherence" via char.ToUpper on the first character, which uses the current
				// culture.
				if (smoothnessWordingCapitalized == null && !string.IsNullOrEmpty(smoothnessWording))
				{
					smoothnessWordingCapitalized = char.ToUpper(smoothnessWording[0]) + smoothnessWording.Remove(0, 1);
				}

				return smoothnessWordingCapitalized ?? string.Empty;
			}
		}
		private string smoothnessWordingCapitalized;

		public string SmoothnessWordingAsAdjective
		{
			get { return smoothnessWordingAsAdjective ?? string.Empty; }
			private set { smoothnessWordingAsAdjective = value; }
		}
		private string smoothnessWordingAsAdjective;

		public string WindowTitle
		{
			get { return windowTitle ?? string.Empty; }
			private set { windowTitle = value; }
		}
		private string windowTitle;

		/// <summary>
		/// Presets without icons leave this null rather than empty.
		/// </summary>
		public IEnumerable<string> IconAssets
		{
			get;
			private set;
		}

		public bool LocksMainMenu
		{
			get
			{
				// Reads the static running version, not the version this instance is registered
				// under, and .Value throws InvalidOperationException when CurrentVersion is null.
				// Only two versions return true.
				switch (CurrentVersion.Value)
				{
					case Version.Alive:
					case Version.PPZ:
						return true;
					default:
						return false;
				}
			}
		}

		/// <summary>
		/// Presets that don't list scenes leave this null, so callers must check before calling
		/// Contains; the public setter replaces the set on the shared preset for every reader.
		/// </summary>
		private HashSet<string> unavailableScenes;
		/// <summary>
		/// Scenes listed here would still be viewable on scene selector, but can't be selected by user (button is grayed out). This is useful when the product version doesn't have all the required
		/// logic to run those scenes, or has other technical limitations. This way, scenes are always placed on their predefined index on the scene selection grid.
		/// </summary>
		public HashSet<string> UnavailableScenes { get { return unavailableScenes; } set { unavailableScenes = value; } }

		/// <summary>
		/// Built once when the type is initialized, and each entry is a single shared instance, so
		/// every Find and Current for a version returns the same object. Presets that repeat the
		/// same category names still get separate HashSet objects.
		/// </summary>
		private static readonly IDictionary<Version, Config> registeredConfigs = new Dictionary<Version, Config>
		{
			{
				Version.Alive,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"Workshops",
						"GraphTraining",
						"Environments",
						"Games",
						"MiniGames",
						"ParticleEditor",
						"InnerTube",
						"JetSki",
						"SpoonBending",
						"MediaPlayer",
						"AdvancedBrowser",
						"PioneerEnvironments",
						"Dreamscapes",
						"Arcade",
						"VR",
						"DualDriveII",
						"CustomWorkshops",
						"LyraShooter",
						"InnerTube2024",
						"MiriZaGames"
					},
					CoachScene = "Coach",
					AlternativeCoachScene = "CoachNew",
					ProductName = "Alive",
					DetailedProductName = "Alive Comprehensive Training Environment",
					DisplayId = "Limbus",
					PopupNormalTextColor = new Color(63.0f / 255.0f, 63.0f / 255.0f, 63.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "smoothness",
					SmoothnessWordingAsAdjective = "Smooth",
					WindowTitle = "Alive by TeldeTix",
					IconAssets = new HashSet<string>
					{
						"Assets/Limbus Assets/Images/Alive_128x128.png",
						"Assets/Limbus Assets/Images/Alive_48x48.png",
						"Assets/Limbus Assets/Images/Alive_32x32.png",
						"Assets/Limbus Assets/Images/Alive_16x16.png"
					}
				}
			},
			{
				Version.AdvancedGraphing,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"Workshops",
						"GraphTraining",
						"Environments",
						"Games",
						"MiniGames",
						"ParticleEditor",
						"InnerTube",
						"JetSki",
						"SpoonBending",
						"MediaPlayer",
						"AdvancedBrowser",
						"PioneerEnvironments",
						"Dreamscapes",
						"Arcade",
						"VR",
						"DualDriveII",
						"CustomWorkshops",
						"LyraShooter",
						"InnerTube2024",
						"MiriZaGames"
					},
					CoachScene = "Coach",
					ProductName = "Alive",
					DetailedProductName = "Alive Comprehensive Training Environment",
					DisplayId = "AdvancedGraphing",
					PopupNormalTextColor = new Color(63.0f / 255.0f, 63.0f / 255.0f, 63.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "smoothness",
					SmoothnessWordingAsAdjective = "Smooth",
					WindowTitle = "Alive Secondary Graph Screen by TeldeTix",
					IconAssets = new HashSet<string>
					{
						"Assets/Limbus Assets/Images/Alive_green_128x128.png",
						"Assets/Limbus Assets/Images/Alive_green_48x48.png",
						"Assets/Limbus Assets/Images/Alive_green_32x32.png",
						"Assets/Limbus Assets/Images/Alive_green_16x16.png"
					},
					UnavailableScenes = new HashSet<string>
					{
						"Petals of Light",
						"Valley",
						"Starry Bloom",
						"Flock",
						"Fish",
						"Neurons"
					}
				}
			},
			{
				Version.Ease,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"KnowHow",
						"Techniques",
						"Environments",
						"Games",
						"MiniGames",
						"GraphTraining"
					},
					CoachScene = "CoachEase",
					ProductName = "SRTS",
					ProductNamePossessive = "SRTS",
					DetailedProductName = "Stress Resilience Training System",
					DisplayId = "Ease",
					PopupNormalTextColor = new Color(204.0f / 255.0f, 204.0f / 255.0f, 204.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "coherence",
					SmoothnessWordingAsAdjective = "Coherent",
					WindowTitle = "Alive by TeldeTix"
				}
			},
			{
				Version.PPZ,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"Workshops",
						"GraphTraining",
						"Environments",
						"Games",
						"MiniGames",
						"ParticleEditor",
						"InnerTube",
						"SpoonBending"
					},
					CoachScene = "Coach",
					ProductName = "PPZ",
					ProductNamePossessive = "PPZ",
					DetailedProductName = "Pinnacle Performance Zone (PPZ)",
					DisplayId = "Limbus",
					ClientId = "PPZ",
					PopupNormalTextColor = new Color(63.0f / 255.0f, 63.0f / 255.0f, 63.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "smoothness",
					SmoothnessWordingAsAdjective = "Smooth",
					WindowTitle = "Alive by TeldeTix"
				}
			},
			{
				Version.ZALRIRA,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"DualDriveAuto",
						"DualDriveManual",
						"NightFlight",
						"DreamHouse",
						"FourSeasons",
						"BreathSpirals",
						"Stream",
						"IncomingTide",
						"CloudColor",
						"TropicalOcean"
					},
					CoachScene = "MainMenu",
					ProductName = "Performance Edge Alive",
					DetailedProductName = "Performance Edge Alive Comprehensive Training Environment",
					DisplayId = "Limbus",
					PopupNormalTextColor = new Color(63.0f / 255.0f, 63.0f / 255.0f, 63.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "smoothness",
					SmoothnessWordingAsAdjective = "Smooth",
					WindowTitle = "Alive by TeldeTix",
					IconAssets = new HashSet<string>
					{
						"Assets/Limbus Assets/Images/Alive_128x128.png",
						"Assets/Limbus Assets/Images/Alive_48x48.png",
						"Assets/Limbus Assets/Images/Alive_32x32.png",
						"Assets/Limbus Assets/Images/Alive_16x16.png"
					}
				}
			},
			{
				Version.SoldeTo,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"Environments",
						"Arcade",
						"SoldeToAllergyWorkshops"
					},
					CoachScene = "Coach",
					AlternativeCoachScene = "CoachNew",
					ProductName = "SoldeTo",
					DetailedProductName = "SoldeTo - Support Immunity System",
					DisplayId = "SoldeTo",
					PopupNormalTextColor = new Color(63.0f / 255.0f, 63.0f / 255.0f, 63.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "smoothness",
					SmoothnessWordingAsAdjective = "Smooth",
					WindowTitle = "SoldeTo - Support Immunity System",
					IconAssets = new HashSet<string>
					{
						"Assets/SoldeTo Assets/Icons/SoldeTo_1024.png",
						"Assets/SoldeTo Assets/Icons/SoldeTo_512.png",
						"Assets/SoldeTo Assets/Icons/SoldeTo_256.png",
						"Assets/SoldeTo Assets/Icons/SoldeTo_48.png",
						"Assets/SoldeTo Assets/Icons/SoldeTo_32.png",
						"Assets/SoldeTo Assets/Icons/SoldeTo_24.png",
						"Assets/SoldeTo Assets/Icons/SoldeTo_16.png"
					},
					UnavailableScenes = new HashSet<string>
					{
						"Valley",
						"Starry Bloom",
						"Flock",
						"Neurons"
					}
				}
			},
			{
				Version.AdvancedGraphingSoldeTo,
				new Config
				{
					TrainingCategories = new HashSet<string>
					{
						"Workshops",
						"GraphTraining",
						"Environments",
						"Games",
						"MiniGames",
						"ParticleEditor",
						"InnerTube",
						"JetSki",
						"SpoonBending",
						"MediaPlayer",
						"PioneerEnvironments",
						"Dreamscapes",
						"Arcade",
						"VR",
						"DualDriveII",
						"CustomWorkshops"
					},
					CoachScene = "Coach",
					ProductName = "SoldeTo",
					DetailedProductName = "SoldeTo - Support Immunity System",
					DisplayId = "AdvancedGraphing",
					PopupNormalTextColor = new Color(63.0f / 255.0f, 63.0f / 255.0f, 63.0f / 255.0f),
					PopupHoverTextColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f),
					SmoothnessWording = "smoothness",
					SmoothnessWordingAsAdjective = "Smooth",
					WindowTitle = "SoldeTo Secondary Graph Screen by TeldeTix",
					IconAssets = new HashSet<string>
					{
						"Assets/Limbus Assets/Images/Alive_green_128x128.png",
						"Assets/Limbus Assets/Images/Alive_green_48x48.png",
						"Assets/Limbus Assets/Images/Alive_green_32x32.png",
						"Assets/Limbus Assets/Images/Alive_green_16x16.png"
					},
					UnavailableScenes = new HashSet<string>
					{
						"Petals of Light",
						"Valley",
						"Starry Bloom",
						"Flock",
						"Fish",
						"Neurons"
					}
				}
			}
		};
	}
}
