/*
 * Drives a biofeedback scene: each fixed step it turns two input levels, Reward and Inhibit, into
 * a shared array of link values (combined, smoothed, cycling and session-progress values), then
 * writes the linked ones into audio volumes, lights, camera, post effects, transforms and particle
 * systems picked per target in the Inspector. Without a connected client the inputs come from GUI
 * sliders, keys or random simulation; with one, OnGUI reads them from SVClient link properties.
 * Update runs a session clock that counts up to the session length and then back down faster, and
 * advances music by session fraction when normalization is on. Device status from StatusAlert
 * opens modal dialogs, pauses time and audio through FixedUpdate, and pauses or resumes the bottom
 * graphs.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using ParticlePlayground;
using TeldeTix.Biofeedback.Extensions;

/// <summary>
/// Other scripts reach this component through the static instance and the static link properties,
/// which read linkValues; that array is created in Start, so those reads need Start to have run.
/// </summary>
public class Feedback : MonoBehaviour
{	
	//For Debugging in Editor
	private static bool debug = true;
	public float editorOnlyProgressStart = 0f;
	
	/// <summary>
	/// Indexed by (int)Links and sized Links.Count. Start fills every slot with 1 and then zeroes
	/// the smoothed and cycle slots. Slot 0 (Links.None) is not written again in this class, so a
	/// target whose link is None but whose code has no None check runs at full value, e.g. the
	/// engine with linkToEngine None plays at engineHigh times its start volume.
	/// </summary>
	public static float[] linkValues;
	/// <summary>
	/// Set true at the end of Start, after linkValues and the captured base values exist.
	/// </summary>
	public static bool init = false;
	/// <summary>
	/// Set in Awake, so with more than one Feedback it refers to the one whose Awake ran last.
	/// </summary>
	public static Feedback instance = null;
	public bool enableFeedback = true;
	public int sessionDurationInSec = 600;
	public bool previewSessionProgress = true;
	public bool previewFaster = true;
	public bool showSlidersInFinal = false;
	[HideInInspector][SerializeField] bool showSessionDurationSliderInFinal = false;
	public bool showSessionPercents = false;
	/// <summary>
	/// Per-second rates for Increment: a cumulative value climbs toward its input by speed times
	/// delta time per fixed step and falls at half that rate, e.g. 0.01 at a 0.02 s step moves
	/// 0.0002 up or 0.0001 down. The Slow defaults are a tenth of these.
	/// </summary>
	public float rewardCumulativeSpeed = 0.01f;
	public float inhibitCumulativeSpeed = 0.01f;
	public float combinedCumulativeSpeed = 0.01f;
	public float rewardCumulativeSpeedSlow = 0.001f;
	public float inhibitCumulativeSpeedSlow = 0.001f;
	public float combinedCumulativeSpeedSlow = 0.001f;
	
	/// <summary>
	/// When true, InitAudioNormalization builds song-change points as fractions of the session, and
	/// CheckAudioNormalization moves to the next playlist song as session progress passes each one.
	/// </summary>
	public bool normalizeAudioToSessionDuration = false;
	public PlaylistController playlistInstance;
	public AudioClip[] audioClips;

	[HideInInspector][SerializeField] float rewardSessionProgressCombined = 0f;	
	
	//Linked Values
	public enum Links {None, Reward, Inhibit, SessionProgress, Combined, RewardCumulative, InhibitCumulative, CombinedCumulative, RewardCumulativeSlow, InhibitCumulativeSlow, CombinedCumulativeSlow, CycleSlow, CycleMedium, CycleFast, Count};
	/// <summary>
	/// Each linkTo field picks the linkValues slot that drives one target; the enum value is the
	/// array index and Count only sizes the array. Some targets are skipped when set to None,
	/// others still read slot 0.
	/// </summary>
	public Links linkToTimeScale = Links.None;
	public Links linkToMusic = Links.None;
	public Links linkToEngine = Links.None;
	public Links linkToFlare1 = Links.None;
	public Links linkToFlare2 = Links.None;
	public Links linkToFlare3 = Links.None;
	public Links linkToFlare4 = Links.None;
	public Links linkToLight1 = Links.None;
	public Links linkToLight2 = Links.None;
	public Links linkToLight3 = Links.None;
	public Links linkToAmbientLight = Links.None;
	public Links linkToParticleEmitter = Links.None;
	public Links linkToSunShafts = Links.None;
	public Links linkToDesaturate = Links.None;
	public Links linkToBloomAndFlares = Links.None;
	public Links linkToFoggy = Links.None;
	public Links linkToLensCircle = Links.None;
	public Links linkToFogDensity = Links.None;
	public Links linkToVortex = Links.None;
	public Links linkToGlow = Links.None;
	public Links linkToGlowColor = Links.None;
	public Links linkToScreenOverlay = Links.None;
	public Links linkToImageOverlay = Links.None;
	public Links linkToVisSpawnPrefab = Links.None;
	public Links linkToTriggeredEvent = Links.None;
	public Links linkToFeedbackTarget1 = Links.None;
	public Links linkToCycleColor = Links.None;
	public Links linkToCycleColor2 = Links.None;
	public Links linkToCameraFieldOfView = Links.None;
	public Links linkToBloomIntensity = Links.None;
	public Links linkToBleachOpacity = Links.None;
	public Links linkToUSSineGrow = Links.None;
	public Links linkToBackgroundSize = Links.None;
	public Links linkToObjectPosX = Links.None;
	public Links linkToObjectPosY = Links.None;
	public Links linkToObjectPosZ = Links.None;
	public Links linkToObjectScaleX = Links.None;
	public Links linkToObjectScaleY = Links.None;
	public Links linkToObjectScaleZ = Links.None;
	public Links linkToSpriteAlpha = Links.None;
	public Links linkToRotationSpeed = Links.None;
	public Links linkToWaterRefractionColor = Links.None;
	public Links linkToParticleCount = Links.None;
	public Links linkToEmissionRate = Links.None;
	public Links linkToScale = Links.None;
	public Links linkToInitLocVelocityX = Links.None;
	public Links linkToInitLocVelocityY = Links.None;
	public Links linkToInitLocVelocityZ = Links.None;
	public Links linkToSizeMin = Links.None;
	public Links linkToSizeMax = Links.None;
	public Links linkToParticleCount2 = Links.None;
	public Links linkToEmissionRate2 = Links.None;
	public Links linkToScale2 = Links.None;
	public Links linkToInitLocVelocityX2 = Links.None;
	public Links linkToInitLocVelocityY2 = Links.None;
	public Links linkToInitLocVelocityZ2 = Links.None;
	public Links linkToScaleArray = Links.None;

	//Link Speeds
	public float musicMin = 0.175f;
	public float engineLow = 0.0f;
	public float engineHigh = 1.0f;
	public float feedbackTarget1Low = 0.0f;
	public float feedbackTarget1High = 1.0f;
	
	/// <summary>
	/// Shapes a 0–1 value before it is used in Lerp: Exponential squares it, DoubleExponential and
	/// TripleExponential raise it to the 4th and 6th power, and the three Logarithmic forms take
	/// the square, fourth and eighth root; 0.5 becomes 0.25, 0.0625 and 0.0156, or 0.707, 0.841 and
	/// 0.917.
	/// </summary>
	public enum LerpWeighting {None, Exponential, DoubleExponential, Logarithmic, DoubleLogarithmic, TripleExponential, TripleLogarithmic};
	public LerpWeighting timeScaleWeight = LerpWeighting.None;

	/// <summary>
	/// Bounds for the time scale link. timeScaleHigh also scales the session length in Awake for
	/// set environments and in the SessionDurationInSec setter, and in set environments the 20 s
	/// rewind floor in GetBackwardSpeedMultiplier.
	/// </summary>
	public float timeScaleLow = 0.1f;
	public float timeScaleHigh = 1f;
	
	//Time Scale
	private float lastTimeScale = 1f;
	public static float defaultTimeScale = 1f;
	/// <summary>
	/// Base fixed step, taken once from Time.fixedDeltaTime in Start while still negative;
	/// AdjustTimeScale multiplies it by each new time scale. Being static it keeps its first value
	/// across scene loads, so an already scaled fixedDeltaTime is not taken as the base.
	/// </summary>
	public static float fixedTimeScale = -1f;
	/// <summary>
	/// When true, a pausing status or SessionPaused makes OnGUI report perfect feedback, Reward and
	/// Inhibit both 1, instead of 0.
	/// </summary>
	public static bool perfectFeedbackWhenPaused = false;
	/// <summary>
	/// These gate FixedUpdate's pause handling: with allowTimescaleZero false time keeps running
	/// during a pausing status, and with allowAudioZero false the listener volume stays at 1.
	/// </summary>
	public static bool allowTimescaleZero = true;
	public static bool allowAudioZero = true;
	private static bool externalGamePaused = false;
	private static bool sessionPaused = false;
	
	//Session Timer
	private bool progressForward = true;	
	/// <summary>
	/// How many times faster the session clock runs down than it ran up; set by
	/// GetBackwardSpeedMultiplier in Awake and whenever the duration changes. A value of 20 rewinds
	/// a 600 s session in 30 s.
	/// </summary>
	private float backwardSpeedMultiplier = 1f;
	
	//Slider Control
	private float height = 10f;
	private bool prevShowCursorState = true;
	
	//Keyboard Control
	private float simArrowKeySpeed = 0.003f;
	
	//Turn Feedback into Enforcer
	private bool keyboardControlFeedback = false;
	
	//Simulate Sessions
	private bool simulate = false;
	/// <summary>
	/// State for the random simulation in FixedUpdate: a speed applied per fixed step and a timer,
	/// in seconds, for how long a dip lasts.
	/// </summary>
	private float rewardDownSpeed = 0;
	private float rewardDownTimer = 0;
	private bool inhibitDownEvent = false;
	private float inhibitDownSpeed = 0;
	private float inhibitDownTimer = 0;
	
	/// <summary>
	/// fogLow and fogHigh are the exponential fog densities at link 0 and 1, or the linear fog
	/// start distances when useLinearFog is set; linearFogEndLow and linearFogEndHigh give the end
	/// distance in linear mode.
	/// </summary>
	public float fogLow = 0.006f;
	public float fogHigh = 0.002f;
	public bool useLinearFog = false;
	public float linearFogEndLow = 15f;
	public float linearFogEndHigh = 35f;
	
	//SepiaTone
	public float desaturateMax = 1f;
	/// <summary>
	/// Desaturation is desaturateMax at link 0 and none at link 1, after this weighting.
	/// </summary>
	public LerpWeighting desaturateWeight = LerpWeighting.Exponential;
	
	//Editor
	public bool foggyThickness = false;
	
	//LensCircle
	public float lensCircleMin = 0.2f;
	public float lensCircleMax = 0.8f;
	
	//Lights
	public float allLightsMin = 0.1f;
	
	//cycleColor
	public float cycleColorLow = 0f;
	/// <summary>
	/// Color cycle speeds, in cycle fractions per second of game time, at link 0 and 1; 0.02 runs
	/// one full cycle in 50 s.
	/// </summary>
	public float cycleColorHigh = 0.02f;
	public float cycleColorLow2 = 0f;
	public float cycleColorHigh2 = 0.05f;
	public static bool colorCyclePause = false;
	public static float colorCyclePercent = 0f;
	public static float colorCyclePercent2 = 0f;
	
	/// <summary>
	/// Colors that GetCycleColorBase blends between in order, wrapping from the last back to the
	/// first.
	/// </summary>
	public Color[] cycleColors;
	public bool matchLightColors = false;
	
	//glowColor
	public Color glowColorMin = new Color(0f, 0f, 0f, 1f);
	public Color glowColorMax = new Color(1f, 1f, 1f, 1f);
	
	public Color testColor;
	public Color testColor2;
	public Color testColor3;
	
	//Camera
	public float fieldOfViewMax = 60f;
	/// <summary>
	/// Field of view at link 0; by default it is wider than fieldOfViewMax, so weaker feedback
	/// widens the view.
	/// </summary>
	public float fieldOfViewMin = 140;
	
	//bloomAndFlares
	public float bloomIntensityMin = -0.3f;
	public float bloomIntensityMax = 0.3f;
	
	//bleach
	public bool bleachOpacityInverse = false;
	public float bleachOpacityMin = 0f;
	public float bleachOpacityMax = 1f;
	
	//USSine
	public float USSineGrowMin = 1f;
	public float USSineGrowMax = 500f;
	
	//Background Size
	public float backgroundSize1 = 0.75f;
	public float backgroundSize2 = 1.0f;
	
	//Object Position
	public float objectPosMinX = 0f;
	public float objectPosMaxX = 1f;
	public float objectPosMinY = 0f;
	public float objectPosMaxY = 1f;
	public float objectPosMinZ = 0f;
	public float objectPosMaxZ = 1f;
	
	//Object Scale
	public float objectScaleMinX = 0.1f;
	public float objectScaleMaxX = 1f;
	public float objectScaleMinY = 0.1f;
	public float objectScaleMaxY = 1f;
	public float objectScaleMinZ = 0.1f;
	public float objectScaleMaxZ = 1f;
	
	//SpriteAlpha
	public float spriteAlphaMin = 0f;
	public float spriteAlphaMax = 1f;
	
	//ObjectOnCircle Rotate Speed
	public float rotationSpeedMin = 0f;
	public float rotationSpeedMax = 1f;
	
	//Water Refraction Color
	public Color waterRefractionColor1 = new Color(0.5f, 0.5f, 0.5f, 1f);
	public Color waterRefractionColor2 = new Color(1f, 1f, 1f, 1f);
	
	//ParticlePlayground
	public float particleCountMin = 10f;
	public float particleCountMax = 1000f;
	public float particleCountMin2 = 10f;
	public float particleCountMax2 = 1000f;
	public float emissionRateMin = 0f;
	public float emissionRateMax = 1f;
	public float emissionRateMin2 = 0f;
	public float emissionRateMax2 = 1;
	public float scaleMin = 0f;
	public float scaleMax = 1f;
	public float scaleMin2 = 0f;
	public float scaleMax2 = 1f;
	public float initVelocityXMin = -10f;
	public float initVelocityXMax = 10f;
	public float initVelocityYMin = -10f;
	public float initVelocityYMax = 10f;
	public float initVelocityZMin = -10f;
	public float initVelocityZMax = 10f;
	public float initVelocityXMin2 = -10f;
	public float initVelocityXMax2 = 10f;
	public float initVelocityYMin2 = -10f;
	public float initVelocityYMax2 = 10f;
	public float initVelocityZMin2 = -10f;
	public float initVelocityZMax2 = 10f;
	/// <summary>
	/// Particle sizes are cast to int when applied, so fractional values between start and target
	/// are truncated.
	/// </summary>
	public float sizeMinStart = 1f;
	public float sizeMinTarget = 1f;
	public float sizeMaxStart = 2f;
	public float sizeMaxTarget = 2f;
	public float scaleArrayMin = 0f;
	public float scaleArrayMax = 1f;
	
	//Engine
	public AudioSource engine;
	/// <summary>
	/// Captured in Start from the assigned source; FixedUpdate multiplies it by the engine link, so
	/// the Inspector volume is the ceiling.
	/// </summary>
	float engineVolume;
	
	//Lens Flares
	public LensFlare flare1;
	public LensFlare flare2;
	public LensFlare flare3;
	public LensFlare flare4;
	/// <summary>
	/// Start captures each flare's brightness here, and FixedUpdate sets the flare to its link
	/// value times this base.
	/// </summary>
	float flare1Brightness;
	float flare2Brightness;
	float flare3Brightness;
	float flare4Brightness;

	//Lights
	public Light light1;
	public Light light2;
	public Light light3;
	/// <summary>
	/// Start captures the light intensities and the ambient color; FixedUpdate scales them between
	/// allLightsMin and 1 of these bases.
	/// </summary>
	float light1Intensity;
	float light2Intensity;
	float light3Intensity;
	Color ambientLight;
	
	//Effects
	public BloomCS bloom;
	public PP_Desaturate desaturate;
	public PP_FoggyScreen foggy;
	public PP_LensCircle lensCircle;
	public GlowEffect glow;
	public VortexEffect vortex;
	public Aubergine.PP_Bleach bleach;
	public Texture2D imageOverlay;
	public FeedbackTarget feedbackTarget1;
	public Camera camera;

	/// <summary>
	/// Current status window; Update opens it for a pausing status, and OnGUI polls its chosen
	/// button every GUI pass.
	/// </summary>
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> statusAlertWnd;

	
	//Scene Transforms
	public Transform background;
	public Transform objectTransform;
	public SpriteRenderer spriteAlpha;
	public RotateTransform rotateTransform;
	public Renderer waterRenderer;
	public PlaygroundParticlesC playgroundParticles1;
	public PlaygroundParticlesC playgroundParticles2;
	public PlaygroundParticlesC[] playgroundParticlesArray;
	float glowIntensity;
	float vortexAngle;
	float particleEmission1Max;
	float particleEmission2Max;
	float particleSize1Max;
	float particleSize2Max;

	/// <summary>
	/// Confirmation opened from the status window's disable option; while it exists Update leaves
	/// it in place and MovementErrorAlert stays disabled.
	/// </summary>
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> disableSCLCheckWnd = null;
	/// <summary>
	/// Pending server suggestion: Update stores text and duration, then ShowSuggestion opens
	/// suggestionWnd, sets hideSuggestionTime in realtime seconds and clears the pending text.
	/// </summary>
	string suggestionText = "";
	float hideSuggestionTime = 0;
	float suggestionShowDuration = 0;
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> suggestionWnd = null;

	/// <summary>
	/// Generates the nextSongTime array from the percent of the audio_clips included in the 
	/// trimmed audio_clips that make up the entire audio_clip. Total Length of the new audio_clips.
	/// That is to normalize song length throughout the session regardless of edited audio_clips.
	/// Only Default Playlists and song transition modes work with this by design.
	/// </summary>
	void InitAudioNormalization()
	{
		// Leaves nextSongTime untouched when normalization is off or no playlist is loaded.
		if (!normalizeAudioToSessionDuration || playlistInstance == null || !playlistInstance.HasPlaylist) return;
		
		int size = playlistInstance.CurrentPlaylist.MusicSettings.Count;
		nextSongTime = new float[size];
		float[] arrayTrimmedLen = new float[size];
		float totalLenTrimmedAudio = 0;
		
		for (int i = 0; i < size; ++i)
		{
			var music = playlistInstance.CurrentPlaylist.MusicSettings[i];
			float crossFadeTime = MasterAudio.Instance.MasterCrossFadeTime;
			if (playlistInstance.CurrentPlaylist.crossfadeMode != PlaylistController.CrossfadeMode.UseDefault)
			{
				crossFadeTime = playlistInstance.CurrentPlaylist.crossFadeTime;
			}

			float speedMod = 1;
			if (playlistInstance.ActiveAudioSource != null)
			{
				speedMod = playlistInstance.ActiveAudioSource.pitch;
			}

			// Two frames of time, scaled by pitch, come off each clip along with its crossfade, so
			// the switch point lands before the clip's own end.
			float extraDelay = Time.deltaTime * 2 * speedMod;
			
			// Playable length, e.g. a 200 s clip with 10 s start and 5 s end trims, a 3 s
			// crossfade, pitch 1 and 0.016 s frames gives 200 − 10 − 5 − 3 − 0.032 ≈ 181.97 s.
			arrayTrimmedLen[i] = music.clip.length - music.customStartTime - music.customEndTime - (crossFadeTime * speedMod) - extraDelay;
			totalLenTrimmedAudio += arrayTrimmedLen[i];

		}

		// The loop runs once per frame the backward pass takes at this frame delta and takes one
		// frame delta off the audio total each time, so the total matches the forward pass only;
		// 600 s, multiplier 20 and 0.02 s frames give about 1,500 rounds removing about 30 s.
		float tmpSessDuration = sessionDurationInSec;
		int tmpInt = 1;
		
		while (tmpSessDuration > 0)
		{
			tmpSessDuration = sessionDurationInSec - Time.deltaTime * tmpInt * backwardSpeedMultiplier;
			totalLenTrimmedAudio -= Time.deltaTime;
			tmpInt++;
		}
		
		Debug.Log("Total Audio Length: " + totalLenTrimmedAudio + ". Session Time: " + sessionDurationInSec);
		
		// Entries are running sums of each clip's share, so nextSongTime[i] is the session
		// fraction at which song i ends; trimmed lengths 100, 200 and 100 against a total of 370
		// give 0.27, 0.81 and 1.08. With a total of 0 or less every entry stays 0.
		if (totalLenTrimmedAudio > 0)
		{
			for (int i = 0; i < size; ++i)
			{
				nextSongTime[i] = arrayTrimmedLen[i]/totalLenTrimmedAudio;
				
				if (i != 0)
				{
					nextSongTime[i] += nextSongTime[i-1];
				}
			}
		}
	}

	public static bool DebugMode
	{
		get { return debug; }
		set { debug = value; }
	}
	
	void Awake()
	{
		instance = this;

		// Outside debug mode faster preview is forced off and progress preview on, whatever the
		// Inspector says.
		if (!DebugMode)
		{
			previewFaster = false;

			previewSessionProgress = true;
		}
		
		if (sessionDurationInSec <= 0)
		{
			Debug.LogError("Wrong session time: " + sessionDurationInSec);
		}
		else if (!UsingSVClient) if (previewFaster)
		{
			// Without a connected client the preview runs at a tenth of the length; this is
			// integer division, so 600 becomes 60 and 5 becomes 0.
			sessionDurationInSec /= 10;
		}

		// Environments outside the set divide by the switcher's divider (integer division); set
		// environments instead scale by timeScaleHigh and truncate, e.g. 60 × 0.8 = 48.
		if (!LevelManager.IsCurEnvironmentFromSet())
		{
			sessionDurationInSec /= EnvironmentSwitcher.GetSessionSpeedDivider();
		}
		else
		{
			sessionDurationInSec = (int)(sessionDurationInSec*timeScaleHigh);	
		}

		// Computed after the length is final, because the rewind rate depends on it.
		backwardSpeedMultiplier = GetBackwardSpeedMultiplier();
		
		MovementErrorAlert.Enabled = true;
	}
	
	void Start()
	{
		if (CustomWorkshops.IsWorking)
		{
			ShowAlertMessage = false;
		}

		if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8"))
		{
			gp8HRSourceOptions = new GP8HRSourceOptions(true, false);
			gp8User2HRSourceOptions = new GP8User2HRSourceOptions(true, false);
		}

		userHasChosenToHideGraphs = PlayerPrefs.GetInt("UserHasChosenToHideGraphs", 0) != 0;
		
		if (keyboardControlFeedback == true)
		{
			Debug.LogError("keyboard controlled feedback enabled");
		}
		
		//Initialize EnforcerLinkValues array
		linkValues = new float[(int)Links.Count];
		
		//Initialize to all 1s
		for (int i = 0; i < (int)Links.Count; i ++)
		{
			// Every slot starts at 1; ResetCumulative then zeroes the smoothed and cycle slots so
			// those build up from 0.
			linkValues[i] = 1f;
        }
		
		ResetCumulative();
		
		// Captured only on the first Start in the process, while the static is still −1, before
		// SetStandardTimeScale scales fixedDeltaTime.
		if (fixedTimeScale < 0) fixedTimeScale = Time.fixedDeltaTime;
		SetStandardTimeScale(true);
		
		
		// Inspector values captured here become the full-value point for the link scaling in
		// FixedUpdate; missing components are skipped here and there alike.
		if (engine)
		{
			engineVolume = engine.volume;
		}
		
		if (flare1)
		{
			flare1Brightness = flare1.brightness;
		}
		
		if (flare2)
		{
			flare2Brightness = flare2.brightness;
		}
		
		if (flare3)
		{
			flare3Brightness = flare3.brightness;
		}
		
		if (flare4)
		{
			flare4Brightness = flare4.brightness;
		}
		
		if (light1)
		{
			light1Intensity = light1.intensity;
		}
		
		if (light2)
		{
			light2Intensity = light2.intensity;
		}
		
		if (light3)
		{
			light3Intensity = light3.intensity;
		}
		
		ambientLight = RenderSettings.ambientLight;
		
		// Foggy thickness and lens circle radii are reset before the first fixed step writes
		// linked values.
		if (foggy)
		{
			foggy.fogThickness = 0f;
		}
		
		if (lensCircle)
		{
			lensCircle.radiusX = 1f;
			lensCircle.radiusY = 0.8f;
		}

		if (glow)
		{
			glowIntensity = glow.glowIntensity;
		}
		
		if (vortex)
		{
			vortexAngle = vortex.angle;
		}

		// Session clock zero. In the editor editorOnlyProgressStart seconds are subtracted, so the
		// session starts that far in; 120 in a 600 s session starts at 20%.
		startSessionTime = Time.time;

		if (Application.isEditor)
		{
			startSessionTime -= editorOnlyProgressStart;
		}

		init = true;

		// Any show or hide of the movement alert sets forceStatusCheck, so Update re-evaluates the
		// dialogs next frame; OnDestroy removes these handlers.
		MovementErrorAlert.Shown += OnMovementErrorAlertShown;
		MovementErrorAlert.Hidden += OnMovementErrorAlertHidden;
		
		CheckSessionRecording();

		// Bottom graphs, their show/hide button and a main menu button are added only with a
		// connected client for which IsDeviceNeuro is false and no workshop running; the button's
		// initial visibility comes from the PlayerPrefs choice read above.
		if (UsingSVClient && !SVClient.instance.IsDeviceNeuro() && !CustomWorkshops.IsWorking)
		{
			bottomGraphsManager = gameObject.AddComponent<BottomGraphsManager>();
			bottomGraphsManager.GenericLinkPropertyProvider = SVClient.instance;
			var contentColor = Color.white;
			contentColor.a = 0.75f;
			bottomGraphsManager.ContentColor = contentColor;

			showHideBottomGraphsButton = gameObject.AddComponent<ShowHideBottomGraphsButton>();
			showHideBottomGraphsButton.BottomGraphsManager = bottomGraphsManager;
			showHideBottomGraphsButton.BottomGraphsVisible = !userHasChosenToHideGraphs.GetValueOrDefault(false);
			showHideBottomGraphsButton.BottomGraphsVisibilityChanged += OnBottomGraphsVisibilityChanged;

			mainMenuButton = gameObject.AddComponent<MainMenuButton>();
			mainMenuButton.BottomGraphsManager = bottomGraphsManager;
			mainMenuButton.ShowHideBottomGraphsButton = showHideBottomGraphsButton;
		}

		// When the SVClient version check is false, the image overlay is removed and unlinked, and
		// bottom buttons are added just above the bottom graphs or at the bottom edge of the
		// screen.
		if (!SVClient.IsCygnetVersion())
		{
			imageOverlay = null;
			linkToImageOverlay = Links.None;

			if (!CustomWorkshops.IsWorking)
			{
				bottomButtons = gameObject.AddComponent<EnvironmentBottomButtons>();
				if (bottomGraphsManager != null)
				{
					bottomButtons.FirstButtonPos = new Vector2(0, bottomGraphsManager.GUIRect.y - bottomButtons.ButtonHeight);
				}
				else
				{
					bottomButtons.FirstButtonPos = new Vector2(0, Screen.height - bottomButtons.ButtonHeight);
				}
			}
		}

		// Each of these status extra updates sets forceStatusCheck through
		// DeviceStatusExtraUpdated; OnDestroy unsubscribes the same four.
		if (SVClient.instance != null)
		{
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.DisableSCLOption].Updated += DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.IsCalibrating].Updated += DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.RestartOption].Updated += DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.SensorType].Updated += DeviceStatusExtraUpdated;
		}
	}

	void OnDestroy()
	{
		// AudioListener.volume is global and outlives the scene, so the mute FixedUpdate may have
		// applied during a pause is undone here.
		AudioListener.volume = 1;
		
		if (showHideBottomGraphsButton != null && showHideBottomGraphsButton.enabled)
		{
			showHideBottomGraphsButton.BottomGraphsVisibilityChanged -= OnBottomGraphsVisibilityChanged;
		}

		if (SVClient.instance != null)
		{
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.DisableSCLOption].Updated -= DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.IsCalibrating].Updated -= DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.RestartOption].Updated -= DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.SensorType].Updated -= DeviceStatusExtraUpdated;
		}

		MovementErrorAlert.Shown -= OnMovementErrorAlertShown;
		MovementErrorAlert.Hidden -= OnMovementErrorAlertHidden;

		// Stops the session recording CheckSessionRecording started, when leaving a named
		// environment with a connected client.
		if (UsingSVClient && !CustomWorkshops.IsWorking && !string.IsNullOrEmpty(LevelManager.GetCurEnvironmentName()))
		{
			SVClient.instance.SVSessionStop();
			//Shut this off when the user closes an environment
			ActiveUser.instance.SetRecordingSession(false);
		}
		
		if (iFeelBluetoothConnectionDialog.IsShown())
			iFeelBluetoothConnectionDialog.Close();
	}
	
	public void ResetCumulative()
	{
		// Zeroes the six smoothed values, the three ping-pong cycle slots and the first color
		// cycle position; the cycle slots are recomputed from Time.time on the next fixed step.
		linkValues[(int)(Links.RewardCumulative)] = 0;
		linkValues[(int)(Links.InhibitCumulative)] = 0;
		linkValues[(int)(Links.CombinedCumulative)] = 0;
		linkValues[(int)(Links.RewardCumulativeSlow)] = 0;
		linkValues[(int)(Links.InhibitCumulativeSlow)] = 0;
		linkValues[(int)(Links.CombinedCumulativeSlow)] = 0;
		linkValues[(int)(Links.CycleSlow)] = 0;
		linkValues[(int)(Links.CycleMedium)] = 0;
		linkValues[(int)(Links.CycleFast)] = 0;
		
		colorCyclePercent = 0;
	}
	
	static public void AdjustTimeScale(float newTimeScale)
	{
		Time.timeScale = newTimeScale;
		
		// At time scale 0, or before the base is captured, fixedDeltaTime is left alone; otherwise
		// the base step is scaled, e.g. 0.02 × 0.5 = 0.01, so fixed steps keep the same spacing in
		// real time.
		if (Time.timeScale > 0 && fixedTimeScale > 0)
		{
			Time.fixedDeltaTime = Time.timeScale*fixedTimeScale;
		}
	}
	
	static public void SetStandardTimeScale(bool setCurrent)
	{
		defaultTimeScale = 1f;
		if (setCurrent) AdjustTimeScale(defaultTimeScale);
	}
	
	public Color GetCycleColor(float offset)
	{
		return GetCycleColorBase(offset, colorCyclePercent);
	}
	
	public Color GetCycleColor2(float offset)
	{
		return GetCycleColorBase(offset, colorCyclePercent2);
	}
	
	private Color GetCycleColorBase(float offset, float percent)
	{
		// No colors gives opaque black and a single color is returned as is, so the blend below
		// always has at least two entries.
		if (cycleColors.Length < 1) return new Color(0,0,0,1);
		if (cycleColors.Length == 1) return cycleColors[0];
		
		
		percent += offset;
		
		// Values above 1 lose their whole part, e.g. 0.95 + 0.15 = 1.1 becomes 0.1; exactly 1
		// stays and is caught by the index wrap below.
		while (percent > 1f)
		{
			percent -= (int)percent;
		}
		
		
		// With four colors and 0.45, percentColor is 1.8, so the result is 80% of the way from
		// color 1 to color 2; at 1.0 index 4 wraps to 0 and the result is color 0 unblended. The
		// last color blends back into the first.
		float percentColor = cycleColors.Length*percent;
		float percentLerp = percentColor - (int)percentColor;
		
		int indexFrom = (int)percentColor;
		if (indexFrom >= cycleColors.Length) indexFrom = 0;
		
		int indexTo = indexFrom + 1;
		if (indexTo >= cycleColors.Length) indexTo = 0;
		
		return Color.Lerp(cycleColors[indexFrom],cycleColors[indexTo],percentLerp);
	}

	public static bool ExternalGamePaused
	{
		get
		{
			return externalGamePaused;
		}
		set
		{
			externalGamePaused = value;
		}
	}

	public static bool SessionPaused
	{
		get
		{
			return sessionPaused;
		}
		set
		{
			sessionPaused = value;
		}
	}
	
	bool canShowAlertMessage = true;
	public bool ShowAlertMessage
	{
		get{ return canShowAlertMessage; }
		set
		{
			// Changing the value forces a status re-check on the next Update; turning alerts off
			// closes every status window, the Bluetooth dialog and any suggestion.
			if (canShowAlertMessage != value)
			{
				forceStatusCheck = true;
			}

			canShowAlertMessage = value;
			
			if (value == false)
			{
				if (statusAlertWnd != null)
				{
					statusAlertWnd.Close();
					statusAlertWnd = null;
				}

				if (iFeelBluetoothConnectionDialog.IsShown()) iFeelBluetoothConnectionDialog.Close();

				gp8BVPSensitivityDialogWindow.Hide();
				emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
				
				HideSuggestion();
			}

			// The movement alert is enabled only while alerts may show and the skin conductance
			// confirmation is not open.
			MovementErrorAlert.Enabled = canShowAlertMessage && disableSCLCheckWnd == null;
		}
	}
	
	public bool ProgressForward
	{
		get{ return progressForward; }
		set{  }
	}
	
	void Update()
	{
		// Runs once, on the first Update, so the Time.deltaTime used inside is a real frame delta.
		if (needInitAudioNormalization)
		{
			InitAudioNormalization();
			needInitAudioNormalization = false;
		}

		// Escape returns to the main menu unless the movement alert is up or a workshop is
		// running.
		if (Input.GetKeyUp(KeyCode.Escape) && !MovementErrorAlert.IsShown && !CustomWorkshops.IsWorking)
		{
			Nav.instance.OpenSection(Nav.Section.MainMenu);
			LoadingScreen.LoadLevel("MainMenu");
		}

		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			//In some cases server sends suggestions out of context. E.g. when client has to close app due to server stop.
			//This will help to control them if client is interactive.
			if (SVClient.instance.IsSuggestionReceived())
			{
				// Only button-less suggestions with a positive display time are kept; every
				// received suggestion is answered with an empty response, so it is consumed either
				// way.
				if (SVClient.instance.GetSuggestionType() == SVClient.SuggestionType.NoButtons && SVClient.instance.GetSuggestionTime() > 0)
				{
					suggestionText = SVClient.instance.GetSuggestionText() ?? "";
					suggestionShowDuration = SVClient.instance.GetSuggestionTime();
				}
				SVClient.instance.SVSendSuggestionResponse("");
			}
		}

		// Throughout this class −1 is the pausing status: it opens dialogs, pauses the graphs, and
		// through lastStatus makes FixedUpdate stop time and audio.
		int status = StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None);
		string statusDescription = StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None);

		// Acts on a pausing status when no status window is open yet, when the code or text
		// changed since the last frame, or when a re-check was forced; otherwise the open window
		// is left as it is.
		if (canShowAlertMessage && status == -1 && (
			(
				statusAlertWnd == null &&
				!iFeelBluetoothConnectionDialog.IsShown() &&
				!gp8BVPSensitivityDialogWindow.IsShown &&
				!emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown
			) ||
			(
				lastStatus == null ||
				lastStatus != status ||
				statusDescription != lastStatusDescription ||
				forceStatusCheck
			)))
		{
			forceStatusCheck = false;

			if (bottomGraphsManager != null)
			{
				bottomGraphsManager.Pause();
			}

			// While the movement alert shows, it takes over: every other status window and the
			// suggestion are closed.
			if (MovementErrorAlert.IsShown)
			{
				iFeelBluetoothConnectionDialog.Close();
				if (statusAlertWnd != null)
				{
					statusAlertWnd.Close();
					statusAlertWnd = null;
				}
				gp8BVPSensitivityDialogWindow.Hide();
				emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
				HideSuggestion();
			}
			else
			if (disableSCLCheckWnd != null)
			{
				//Leave showing Disable SCL  Check 
			}
			else
			{
				// The previous window is closed before a new one is picked, so an older choice
				// never lingers beside the new one.
				if (statusAlertWnd != null)
				{
					statusAlertWnd.Close();
					statusAlertWnd = null;
				}
				gp8BVPSensitivityDialogWindow.Hide();
				emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
				HideSuggestion();

				// The saved heart rate source options decide whether the Bluetooth connection
				// dialog is needed; without options, empty strings are passed.
				string gp8HRSourceSetting = gp8HRSourceOptions != null ? gp8HRSourceOptions.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) : string.Empty;
				string gp8User2HRSourceSetting = gp8User2HRSourceOptions != null ? gp8User2HRSourceOptions.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) : string.Empty;
				if (iFeelBluetoothConnectionDialog.NeedToShow(gp8HRSourceSetting, gp8User2HRSourceSetting))
				{
					if (!iFeelBluetoothConnectionDialog.IsShown())
					{
						iFeelBluetoothConnectionDialog.Show();
					}
				}

				if (!iFeelBluetoothConnectionDialog.IsShown())
				{
					// With the Bluetooth dialog closed: the sensitivity dialog when the first
					// DeviceExists check passes, the sensor type extra matches and calibration is
					// not "Yes"; else the extra signal quality dialog when there is no online or
					// license status and the second DeviceExists check passes; else a generic
					// message box.
					if (SVClient.instance.DeviceExists("GP8") &&
						SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.SensorType].Value == "BVP" &&
						SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.IsCalibrating].Value != "Yes")
					{
						gp8BVPSensitivityDialogWindow.Show(StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None), GUIUtilities.DialogWindowModalityClass.Normal, false);
						gp8BVPSensitivityDialogWindow.LayoutInRect(new Rect(0f, 0f, Screen.width, Screen.height));
					}
					else
					if (!StatusAlert.HasAliveOnlineError() && !StatusAlert.HasLicenseStatus() && SVClient.instance.DeviceExists("HMD"))
					{
						emWaveAdapterExtraSignalQualityCheckDialogWindow.Show(
							StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None),
							GUIUtilities.DialogWindowModalityClass.Normal, false);
						var restartOption = SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.RestartOption].Value;
						if (
							SVClient.instance.GenericDevice.LastErrorKind == TeldeTix.Biofeedback.DeviceErrorKind.PausingError &&
							!string.IsNullOrEmpty(restartOption)
						)
						{
							// The restart button calls rl, which hides this dialog and asks the
							// device to restart.
							emWaveAdapterExtraSignalQualityCheckDialogWindow.AddExtraButton(restartOption, () => rl());
						}
						emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(new Rect(0f, 0f, Screen.width, Screen.height));
					}
					else
					{
						// Button set: OK for an online error, which OnGUI answers by shutting the
						// client down; MainMenu for a license status; custom buttons for a pausing
						// device error that offers a restart or disable option; otherwise no
						// buttons.
						DialogWindow.Type dwType = DialogWindow.Type.NoButtons;
						var disableSCLOption = SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.DisableSCLOption].Value;
						var restartOption = SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.RestartOption].Value;
						if (StatusAlert.HasAliveOnlineError())
						{
							dwType = DialogWindow.Type.OK;
						}
						else if (StatusAlert.HasLicenseStatus())
						{
							dwType = DialogWindow.Type.MainMenu;
						}
						else if (SVClient.instance.GenericDevice.LastErrorKind == TeldeTix.Biofeedback.DeviceErrorKind.PausingError)
						{
							if (!string.IsNullOrEmpty(restartOption) || !string.IsNullOrEmpty(disableSCLOption))
							{
								dwType = DialogWindow.Type.CustomButtons;
							}
						}

						// Custom buttons take the option text as label and the status extra key as
						// Id; OnGUI matches that Id to choose restart or the disable confirmation.
						statusAlertWnd = GUIUtilities.Instance.MessageBox(StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None), dwType, GUIUtilities.DialogWindowModalityClass.Normal, false);
						if (dwType == DialogWindow.Type.CustomButtons)
						{
							if (!string.IsNullOrEmpty(restartOption) && !string.IsNullOrEmpty(disableSCLOption))
							{
								statusAlertWnd.SetButtons(new GUIUtilities.ButtonAttributes
								{
									Text = restartOption, Id = GraphLayoutBase.DeviceStatusExtras.RestartOption
								}, new GUIUtilities.ButtonAttributes
								{
									Text = disableSCLOption, Id = GraphLayoutBase.DeviceStatusExtras.DisableSCLOption,
								});
							}
							else if (!string.IsNullOrEmpty(restartOption))
							{
								statusAlertWnd.SetButtons(new GUIUtilities.ButtonAttributes
								{
									Text = restartOption, Id = GraphLayoutBase.DeviceStatusExtras.RestartOption,
								});
							}
							else
							{
								statusAlertWnd.SetButtons(new GUIUtilities.ButtonAttributes
								{
									Text = disableSCLOption, Id = GraphLayoutBase.DeviceStatusExtras.DisableSCLOption,
								});
							}
						}
						statusAlertWnd.ParentRect = new Rect(0f, 0f, Screen.width, Screen.height);
					}
				}
			}
		}
		else
		if (status != -1)
		{
			// Status no longer pausing: the graphs resume and the status windows close; the
			// Bluetooth dialog and suggestion follow their own logic.
			if (bottomGraphsManager != null)
			{
				bottomGraphsManager.Resume();
			}
			if (statusAlertWnd != null)
			{
				statusAlertWnd.Close();
				statusAlertWnd = null;
			}
			gp8BVPSensitivityDialogWindow.Hide();
			emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
		}

		// Kept for change detection on the next frame and for FixedUpdate, which reads lastStatus.
		lastStatus = status;
		lastStatusDescription = statusDescription;

		// Outside a pausing status and an external pause, time and audio are restored if they are
		// still stopped.
		if (status != -1 && !ExternalGamePaused)
		{
			//Should not get into this condition, but if we do, our game will work
			if (Time.timeScale == 0)
			{
				Time.timeScale = lastTimeScale;
			}
			
			if (AudioListener.volume == 0)
			{
				AudioListener.volume = 1;
			}
		}

		// FixedUpdate does not run at time scale 0, so it is called once per frame here to keep
		// the link values and its own resume check going; the session clock stays frozen
		// meanwhile.
		if (Time.timeScale == 0)
		{
			FixedUpdate();
		}
		else
		{
			if (normalizeAudioToSessionDuration && progressForward)
			{
				CheckAudioNormalization();
			}
			
			if (UsingSVClient || previewSessionProgress)
			{
				if (!SessionPaused)
				{
					if (progressForward)
					{
						// Forward pass: time elapsed since startSessionTime. On reaching the
						// length it clamps, resets the reference time and turns backward.
						currentSessionTime = Time.time - startSessionTime;
					
						if (currentSessionTime >= sessionDurationInSec)
						{
							currentSessionTime = sessionDurationInSec;
							startSessionTime = Time.time;
							progressForward = false;
						}
					}
					else
					{
						// Backward pass: for 600 s with multiplier 20, 15 s after the turn gives
						// 600 − 300 = 300 (50%). Below 0 it clamps, turns forward and restarts the
						// playlist from song 0.
						currentSessionTime = sessionDurationInSec - (Time.time - startSessionTime) * backwardSpeedMultiplier;
					
						if (currentSessionTime < 0)
						{
							//Back at the start
							currentSessionTime = 0;
							startSessionTime = Time.time;
							progressForward = true;
						
							if (normalizeAudioToSessionDuration && playlistInstance != null)
							{
								playlistInstance.RestartPlaylist();
								nextSongIndex = 0;
							}
						}
					}
				}
			}
		}

		if (iFeelBluetoothConnectionDialog.IsShown())
		{
			iFeelBluetoothConnectionDialog.Update();
		}

		// A suggestion shows only when no status window, Bluetooth dialog or movement alert is up;
		// an open one closes when any of them appears or when its realtime deadline passes.
		bool suggestionModality = !iFeelBluetoothConnectionDialog.IsShown() && statusAlertWnd == null &&
		                          !gp8BVPSensitivityDialogWindow.IsShown && !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown &&
		                          !MovementErrorAlert.IsShown;
		if (suggestionModality && suggestionText.Length != 0)
		{
			ShowSuggestion();
		}
		else
		if (suggestionWnd != null) 
		{
			if (!suggestionModality || hideSuggestionTime < Time.realtimeSinceStartup)
			{
				HideSuggestion();
			}
		}
	}

	float Increment(float valFrom, float valTo, float cumulativeVal, float currentVal, float speed)
	{
		// Moves cumulativeVal one step toward currentVal: up by speed × adjusted delta, down by
		// half of that, or not at all when the input lies inside that band; the result stays
		// within valFrom..valTo.
		float speedFrame = speed*TimescaleHelper.GetAdjustedDeltaTime(); 

		// Also rises whenever the input is at or above valTo; speed 0.01, delta 0.02, cumulative
		// 0.5 and input 0.8 give 0.5002.
		if (currentVal > cumulativeVal + speedFrame || currentVal >= valTo)
		{
			return Mathf.Clamp(cumulativeVal + speedFrame, valFrom, valTo);
		}
		else if (currentVal < cumulativeVal - speedFrame/2f || currentVal <= valFrom)
		{
			// Falls when the input is more than half a step below, or at valFrom; input 0.3 from
			// 0.5 gives 0.4999. Inputs between 0.4999 and 0.5002 hold at 0.5.
			return Mathf.Clamp(cumulativeVal - speedFrame/2f, valFrom, valTo);
		}
		else
		{
			return Mathf.Clamp(cumulativeVal, valFrom, valTo);
		}
	}

	void ShowDisableSCLCheck()
	{
		// Every other status window, the suggestion and the Bluetooth dialog close first, so the
		// confirmation is the only dialog left.
		if (statusAlertWnd != null)
		{
			statusAlertWnd.Close();
			statusAlertWnd = null;
		}

		gp8BVPSensitivityDialogWindow.Hide();
		emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
		HideSuggestion();

		if (iFeelBluetoothConnectionDialog.IsShown()) iFeelBluetoothConnectionDialog.Close();
		
		if (disableSCLCheckWnd != null)
		{
			disableSCLCheckWnd.Close();
			disableSCLCheckWnd = null;
		}
		
		string msg = "If you disable skin conductance " +
		             TeldeTix.Project.Config.Current.ProductName +
		             " will not know if any of the IOM sensors are attached.\n\n" +
		             "If you have low skin conductance try adding moisturizer to the fingers connected to the two finger sensors with the thinner cords.\n\n" +
		             "If your skin conductance sensors are broken, or you want to train only with heart rate, " +
		             "press OK to disable skin conductance readings until " +
		             TeldeTix.Project.Config.Current.ProductName +
		             " is restarted.";

		// A different message replaces the first when this DeviceExists check passes.
		if (SVClient.instance.DeviceExists("GP8"))
		{
			msg = "If you disable skin conductance " +
			      TeldeTix.Project.Config.Current.ProductName +
			      " will not know if any of the GP8 sensors are attached.\n\n" +
			      "If your skin conductance sensors are broken, or you want to train only with heart rate, " +
			      "press OK to disable skin conductance readings until " +
			      TeldeTix.Project.Config.Current.ProductName +
			      " is restarted.";
		}

		disableSCLCheckWnd = GUIUtilities.Instance.MessageBox(
			StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None),
			msg,
			0.95f, DialogWindow.Type.CustomButtons, GUIUtilities.DialogWindowModalityClass.Normal, false);
		// The second button is "OK": OnGUI disables the check locally on Second and treats any
		// other choice as cancel.
		disableSCLCheckWnd.SetButtonsTitles(new string[] { "Cancel", "OK" });
		disableSCLCheckWnd.ParentRect = new Rect(0f, 0f, Screen.width, Screen.height);

		// Stays off until OnGUI handles the choice.
		MovementErrorAlert.Enabled = false;
	}

	void LateUpdate()
	{
		// Re-lays out every dialog and the bottom buttons when the screen size changes or
		// forceLayout is set; the bottom buttons sit just above enabled bottom graphs, else at the
		// bottom edge of the screen.
		if (lastScreenHeight != Screen.height || lastScreenWidth != Screen.width || forceLayout)
		{
			gp8BVPSensitivityDialogWindow.LayoutInRect(new Rect(0f, 0f, Screen.width, Screen.height));
			emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(new Rect(0f, 0f, Screen.width, Screen.height));

			if (statusAlertWnd != null)
			{
				statusAlertWnd.ParentRect = new Rect(0f, 0f, Screen.width, Screen.height);
			}
			
			if (disableSCLCheckWnd != null)
			{
				disableSCLCheckWnd.ParentRect = new Rect(0f, 0f, Screen.width, Screen.height);
			}
			
			if (suggestionWnd != null)
			{
				suggestionWnd.ParentRect = new Rect(0f, 0f, Screen.width, Screen.height);
			}
			
			lastScreenHeight = Screen.height;
			lastScreenWidth = Screen.width;
			
			if (bottomButtons != null)
			{
				if (bottomGraphsManager != null && bottomGraphsManager.enabled)
				{
					bottomButtons.FirstButtonPos = new Vector2(0, bottomGraphsManager.GUIRect.y - bottomButtons.ButtonHeight);
				}
				else
				{
					bottomButtons.FirstButtonPos = new Vector2(0, Screen.height - bottomButtons.ButtonHeight);
				}
			}
		}
	}
	
	void CheckAudioNormalization()
	{
		// Compares session progress with the next song-change fraction; with 0.27, 0.81 and 1.08
		// the second song starts at 27% of the session.
		if (playlistInstance != null && 
			playlistInstance.HasPlaylist && 
			nextSongTime.Length > 0 &&
			GetRatioSessionTimeToDuration() >= nextSongTime[nextSongIndex])
		{
			if (!playlistInstance.useCustomMusic)
			{
				playlistInstance.PlayNextSong();
			}
			
			// The index stops at the last entry, so after the final point the last fraction
			// remains the one compared.
			nextSongIndex++;
			
			if (nextSongIndex >= nextSongTime.Length)
			{
				nextSongIndex = nextSongTime.Length - 1;
			}
		}
	}
	
	private void ShowCursorOnSliders()
	{
	}
	
	void FixedUpdate()
	{
		// Pause handling waits until Update has seen a pausing status; the last nonzero time scale
		// is saved so it can be restored later.
		if (lastStatus != null && lastStatus == -1)
		{
			if (Time.timeScale != 0)
			{
				lastTimeScale = Time.timeScale;
			}

			// Time stops when alerts may show or the game is paused externally, but audio mutes
			// only when alerts may show; otherwise both are brought back.
			if (allowTimescaleZero && (ShowAlertMessage || ExternalGamePaused))
			{
				Time.timeScale = 0;
			}
			else if (Time.timeScale == 0)
			{
				Time.timeScale = lastTimeScale;
			}

			if (allowAudioZero && ShowAlertMessage)
			{
				AudioListener.volume = 0;
			}
			else
			{
				AudioListener.volume = 1;
			}
		}

		// Random dips: each fixed step a Reward dip starts with chance 0.75% (Inhibit 0.25%), with
		// a speed up to 0.01 (0.02) per step, lasting a whole number of seconds from 0 to 4 (0 to
		// 3); afterwards the value climbs back at that speed, clamped to 0..1.
		if (simulate)
		{
			if (rewardDownTimer <= 0)
			{
				if (Random.value < 0.0075f)
				{
					rewardDownSpeed = Random.value / 100f;
					rewardDownTimer = Random.Range (0,5);
				}
			}

			if (inhibitDownTimer <= 0)
			{
				if (Random.value < 0.0025f)
				{
					inhibitDownSpeed = Random.value / 50f;
					inhibitDownTimer = Random.Range (0,4);
				}
			}

			if (rewardDownTimer > 0)
			{
				linkValues[(int)Links.Reward] = Mathf.Clamp01(linkValues[(int)Links.Reward] - rewardDownSpeed);
				rewardDownTimer -= TimescaleHelper.GetAdjustedDeltaTime();
			}
			else
			{
				linkValues[(int)Links.Reward] = Mathf.Clamp01(linkValues[(int)Links.Reward] + rewardDownSpeed);
			}

			if (inhibitDownTimer > 0)
			{
				linkValues[(int)Links.Inhibit] = Mathf.Clamp01(linkValues[(int)Links.Inhibit] - inhibitDownSpeed);
				inhibitDownTimer -= TimescaleHelper.GetAdjustedDeltaTime();
			}
			else
			{
				linkValues[(int)Links.Inhibit] = Mathf.Clamp01(linkValues[(int)Links.Inhibit] + inhibitDownSpeed);
			}
		}
		else if (keyboardControlFeedback)
		{
			// 9 or PageUp and 3 or PageDown move Reward, 7 or Home and 1 or End move Inhibit, by
			// 0.003 per fixed step, clamped to 0..1.
			if (Input.GetKey("9") || Input.GetKey(KeyCode.PageUp))
			{
				linkValues[(int)Links.Reward] = Mathf.Clamp01((linkValues[(int)Links.Reward] + simArrowKeySpeed));
			}
			else if (Input.GetKey("3") || Input.GetKey(KeyCode.PageDown))
			{
				linkValues[(int)Links.Reward] = Mathf.Clamp01((linkValues[(int)Links.Reward] - simArrowKeySpeed));
			}

			if (Input.GetKey("7") || Input.GetKey(KeyCode.Home))
			{
				linkValues[(int)Links.Inhibit] = Mathf.Clamp01((linkValues[(int)Links.Inhibit] + simArrowKeySpeed));
			}
			else if (Input.GetKey("1") || Input.GetKey(KeyCode.End))
			{
				linkValues[(int)Links.Inhibit] = Mathf.Clamp01((linkValues[(int)Links.Inhibit] - simArrowKeySpeed));
			}
		}

		// Combined is the weaker input: Reward 0.9 and Inhibit 0.4 give 0.4.
		linkValues[(int)Links.Combined] = Mathf.Min(linkValues[(int)Links.Reward], linkValues[(int)Links.Inhibit]);
		
		// Cumulative
		
		linkValues[(int)Links.RewardCumulative] = Increment(0,1,linkValues[(int)Links.RewardCumulative],linkValues[(int)Links.Reward],rewardCumulativeSpeed);
		// Fast and slow smoothed versions of Reward, Inhibit and Combined, each tracking its input
		// through Increment at its own speed.
		linkValues[(int)Links.InhibitCumulative] = Increment(0,1,linkValues[(int)Links.InhibitCumulative],linkValues[(int)Links.Inhibit],inhibitCumulativeSpeed);
		linkValues[(int)Links.CombinedCumulative] = Increment(0,1,linkValues[(int)Links.CombinedCumulative],linkValues[(int)Links.Combined],combinedCumulativeSpeed);
		
		linkValues[(int)Links.RewardCumulativeSlow] = Increment(0,1,linkValues[(int)Links.RewardCumulativeSlow],linkValues[(int)Links.Reward],rewardCumulativeSpeedSlow);
		linkValues[(int)Links.InhibitCumulativeSlow] = Increment(0,1,linkValues[(int)Links.InhibitCumulativeSlow],linkValues[(int)Links.Inhibit],inhibitCumulativeSpeedSlow);
		linkValues[(int)Links.CombinedCumulativeSlow] = Increment(0,1,linkValues[(int)Links.CombinedCumulativeSlow],linkValues[(int)Links.Combined],combinedCumulativeSpeedSlow);

		// Cycle at Slow, Medium and Fast Speeds
		linkValues[(int)Links.CycleSlow] = Mathf.PingPong (Time.time * 0.008f, 1.0f);
		// PingPong bounces between 0 and 1; at rates 0.008, 0.05 and 0.26 a full up-and-down takes
		// 250 s, 40 s and about 7.7 s of Time.time.
		linkValues[(int)Links.CycleMedium] = Mathf.PingPong (Time.time * 0.05f, 1.0f);
		linkValues[(int)Links.CycleFast] = Mathf.PingPong (Time.time * 0.26f, 1.0f);
		
		// Session progress runs 0 to 1 on the forward pass and back down on the backward pass.
		linkValues[(int)Links.SessionProgress] = GetRatioSessionTimeToDuration();
		
		//
		// Link Effects
		//
		
		if (!enableFeedback) return;
		
		//Time Scale
		if ((linkToTimeScale != Links.None) && (Time.timeScale != 0))
		{
			// The weighted link picks a time scale between low and high, clamped to 0.011..99.9;
			// 0.5 with Exponential weighting and the defaults gives 0.1 + 0.9 × 0.25 = 0.325.
			// Skipped while time is stopped, so a pause is not undone.
			AdjustTimeScale(Mathf.Clamp(
				Mathf.Lerp(timeScaleLow, timeScaleHigh, GetWeightedLinkValue(linkValues[(int)linkToTimeScale], timeScaleWeight))
				, 0.011f, 99.9f));
		}
		
		if (linkToFogDensity != Links.None)
		{
			if (useLinearFog)
			{
				RenderSettings.fogStartDistance = Mathf.Lerp(fogLow, fogHigh, linkValues[(int)linkToFogDensity]);
				RenderSettings.fogEndDistance = Mathf.Lerp(linearFogEndLow, linearFogEndHigh, linkValues[(int)linkToFogDensity]);
			}
			else
			{
				// Two square roots make density change quickly near link 0; 0.0625 becomes 0.5,
				// giving 0.004 with the defaults.
				RenderSettings.fogDensity = Mathf.Lerp(fogLow, fogHigh, Mathf.Sqrt(Mathf.Sqrt(linkValues[(int)linkToFogDensity])));
			}
		}

		if ((linkToCycleColor != Links.None) && colorCyclePause == false)
		{
			float speed = Mathf.Lerp(cycleColorLow, cycleColorHigh, linkValues[(int)linkToCycleColor]);
			if (speed < 0) speed = 0;
			// The step uses fixedDeltaTime, which stays nonzero at time scale 0, so manual calls
			// from Update still advance it; past 1 it resets to 0 instead of keeping the
			// remainder.
			colorCyclePercent += Time.fixedDeltaTime*speed;
			if (colorCyclePercent > 1f) colorCyclePercent = 0;
			if (matchLightColors)
			{
				Color c = GetCycleColor(0f);
				if (light1) light1.color = c;
				if (light2) light2.color = c;
				if (light3) light3.color = c;
			}
			
			testColor = GetCycleColor(0f);
		}
		
		if ((linkToCycleColor2 != Links.None) && colorCyclePause == false)
		{
			float speed = Mathf.Lerp(cycleColorLow2, cycleColorHigh2, linkValues[(int)linkToCycleColor2]);
			if (speed < 0) speed = 0;
			colorCyclePercent2 += Time.fixedDeltaTime*speed;
			if (colorCyclePercent2 > 1f) colorCyclePercent2 = 0;
			
			testColor2 = GetCycleColor2(0f);
			testColor3 = GetCycleColor2(0.15f);
		}
		
		// Music volume runs from musicMin at link 0 to 1 at link 1, so 0.5 gives 0.5875 with the
		// default 0.175; the same value goes to custom audio and to the client's custom music.
		if (MasterAudio.Instance != null)
		MasterAudio.PlaylistMasterVolume = linkValues[(int)linkToMusic] * (1f-musicMin) + musicMin;

		if (CustomAudio.IsAudioPlaying())
		{
			CustomAudio.SetAudioVolume(linkValues[(int)linkToMusic] * (1f-musicMin) + musicMin);
		}

		if (SVClient.instance != null)
		{
			// IsComplete is checked first so an unknown playlist state leaves the client's volume
			// alone; GetValueOrDefault(true) treats a missing value as empty too.
			if (SVClient.instance.CustomMusicPlaylistEmpty.IsComplete &&
				!((bool?)SVClient.instance.CustomMusicPlaylistEmpty).GetValueOrDefault(true))
			{
				SVClient.instance.SetCustomMusicVolume(linkValues[(int) linkToMusic] * (1f - musicMin) + musicMin);
			}
		}
		
		//Engine
		if (engine)
		{
			engine.volume = Mathf.Lerp(engineLow, engineHigh, linkValues[(int)linkToEngine]) * engineVolume;
		}
		
		//Flares
		if (flare1)
		{
			flare1.brightness = linkValues[(int)linkToFlare1] * flare1Brightness;
		}
		
		if (flare2)
		{
			flare2.brightness = linkValues[(int)linkToFlare2] * flare2Brightness;
		}
		
		if (flare3)
		{
			flare3.brightness = linkValues[(int)linkToFlare3] * flare3Brightness;
		}
		
		if (flare4)
		{
			flare4.brightness = linkValues[(int)linkToFlare4] * flare4Brightness;
		}
		
		//Lights
		if (light1)
		{
			// Lights never drop below allLightsMin of their starting intensity; link 0.5 with 0.1
			// gives 0.55 of it. The ambient color below uses the same scale.
			light1.intensity  = (Mathf.Lerp(allLightsMin,1f,linkValues[(int)linkToLight1])) * light1Intensity;
		}
		
		if (light2)
		{
			light2.intensity = (Mathf.Lerp(allLightsMin,1f,linkValues[(int)linkToLight2])) * light2Intensity;
		}
		
		if (light3)
		{
			light3.intensity = (Mathf.Lerp(allLightsMin,1f,linkValues[(int)linkToLight3])) * light3Intensity;
		}
		
		if (linkToAmbientLight != Links.None)
		{
			RenderSettings.ambientLight = ambientLight*Mathf.Lerp(allLightsMin,1f,linkValues[(int)linkToAmbientLight]);
		}

		if (desaturate)
		{
			// Full link gives no desaturation; 0.5 with Exponential weighting gives 0.75 ×
			// desaturateMax.
			desaturate.desaturate = Mathf.Lerp(desaturateMax, 0f, GetWeightedLinkValue(linkValues[(int)linkToDesaturate], desaturateWeight));
		}
		
		//GrayScaling
		if (foggy)
		{
			if (foggyThickness)
			{
				// Thickness is 0.5 at link 0 and 0 at link 1; without foggyThickness the fog color
				// runs from black to white instead.
				foggy.fogThickness = (1f-linkValues[(int)linkToFoggy])/2f;
			}
			else
			{
				foggy.fogColor = new Color(linkValues[(int)linkToFoggy],linkValues[(int)linkToFoggy],linkValues[(int)linkToFoggy],1f);
			}
		}
		
		//Circle Lens Fog
		if (lensCircle)
		{
			// The link is squared: 0.5 gives 0.2 + 0.25 × 0.6 = 0.35 with the defaults, and
			// radiusY is set 0.2 below radiusX.
			lensCircle.radiusX = lensCircleMin + linkValues[(int)linkToLensCircle]*linkValues[(int)linkToLensCircle]*(lensCircleMax - lensCircleMin);
			lensCircle.radiusY = lensCircle.radiusX - 0.2f;
		}

		//Glow
		if (glow)
		{
			if (linkToGlow != Links.None)
			{
				glow.glowIntensity = linkValues[(int)linkToGlow]*glowIntensity;
			}
			
			if (linkToGlowColor != Links.None)
			{
				glow.glowTint = Color.Lerp(glowColorMin, glowColorMax, linkValues[(int)linkToGlowColor]);
			}
		}
		
		//Vortex
		if (vortex)
		{
			// The twist angle fades from the angle captured in Start at link 0 to none at link 1.
			vortex.angle = (1f - linkValues[(int)linkToVortex])*vortexAngle;
		}
		
		//Camera FOV
		if (camera)
		{
			// Eases 1/150 of the remaining gap per fixed step instead of jumping to the target.
			camera.fieldOfView += (Mathf.Lerp(fieldOfViewMin, fieldOfViewMax, linkValues[(int)linkToCameraFieldOfView]) - camera.fieldOfView)/150f;
		}
		
		//BloomAndFlares Boost
		if (bloom && linkToBloomIntensity != Links.None)
		{
			bloom.bloomIntensity = Mathf.Lerp(bloomIntensityMin, bloomIntensityMax, linkValues[(int)linkToBloomIntensity]);
		}
		
		
		//Bleach Opacity
		if (bleach)
		{
			if (bleachOpacityInverse)
			{
				bleach.opacity = Mathf.Lerp(bleachOpacityMin, bleachOpacityMax, 1f -linkValues[(int)linkToBleachOpacity]);
			}
			else
			{
				bleach.opacity = Mathf.Lerp(bleachOpacityMin, bleachOpacityMax, linkValues[(int)linkToBleachOpacity]);
			}
			
		}
		
		//FeedbackTarget
		if (feedbackTarget1)
		{
			feedbackTarget1.RespondToFeedback(Mathf.Lerp(feedbackTarget1Low, feedbackTarget1High, linkValues[(int)linkToFeedbackTarget1]));
		}
		
		
		//Background Size
		if (background)
		{
			float val = background.localScale.x;
			// A uniform scale eases 1/50 of the gap per fixed step, reading its current value from
			// x.
			val += (Mathf.Lerp(backgroundSize1,backgroundSize2,linkValues[(int)linkToBackgroundSize]) - val)/50f;
			
			background.localScale = new Vector3(val,val,val);
		}
		
		//Object Transform
		if (objectTransform)
		{
			//Pos X-Axis
			if (linkToObjectPosX != Links.None)
			{
				objectTransform.localPosition = new Vector3(Mathf.Lerp(objectPosMinX, objectPosMaxX, linkValues[(int)linkToObjectPosX]),objectTransform.localPosition.y,objectTransform.localPosition.z);
			}
			
			//Pos Y-Axis
			if (linkToObjectPosY != Links.None)
			{
				objectTransform.localPosition = new Vector3(objectTransform.localPosition.x,Mathf.Lerp(objectPosMinY, objectPosMaxY, linkValues[(int)linkToObjectPosY]),objectTransform.localPosition.z);
			}
			
			//Pos Z-Axis
			if (linkToObjectPosZ != Links.None)
			{
				float val = objectTransform.localPosition.z;
				// Dividing by 0.5/dt moves dt/0.5 of the gap, 4% per step at dt 0.02, so the
				// easing follows time rather than step count.
				val += (Mathf.Lerp(objectPosMinZ, objectPosMaxZ, linkValues[(int)linkToObjectPosZ]) - val)/(0.5f/TimescaleHelper.GetNonZeroAdjustedDeltaTime());
				
				objectTransform.localPosition = new Vector3(objectTransform.localPosition.x,objectTransform.localPosition.y,val);
			}
			
			//Scale X-Axis
			if (linkToObjectScaleX != Links.None)
			{
				objectTransform.localScale = new Vector3(Mathf.Lerp(objectScaleMinX, objectScaleMaxX, linkValues[(int)linkToObjectScaleX]),objectTransform.localScale.y,objectTransform.localScale.z);
			}
			
			//Scale Y-Axis
			if (linkToObjectScaleY != Links.None)
			{
				objectTransform.localScale = new Vector3(objectTransform.localScale.x,Mathf.Lerp(objectScaleMinY, objectScaleMaxY, linkValues[(int)linkToObjectScaleY]),objectTransform.localScale.z);
			}
			
			//Scale Z-Axis
			if (linkToObjectScaleZ != Links.None)
			{
				objectTransform.localScale = new Vector3(objectTransform.localScale.x,objectTransform.localScale.y,Mathf.Lerp(objectScaleMinZ, objectScaleMaxZ, linkValues[(int)linkToObjectScaleZ]));
			}
			
		}
		
		//SpriteAlpha
		if (spriteAlpha)
		{
			spriteAlpha.color = new Color(spriteAlpha.color.r,spriteAlpha.color.g,spriteAlpha.color.b,Mathf.Lerp(spriteAlphaMin,spriteAlphaMax, linkValues[(int)linkToSpriteAlpha]));
		}
		
		if (rotateTransform)
		{
			rotateTransform.speedMultiplier = Mathf.Lerp(rotationSpeedMin,rotationSpeedMax,linkValues[(int)linkToRotationSpeed]);
		}

		//Water Refraction Color
		if (waterRenderer)
		{
			// sharedMaterial changes the material used by every renderer that shares it, not a
			// per-renderer copy.
			waterRenderer.sharedMaterial.SetColor("_RefrColor", Color.Lerp(waterRefractionColor1,waterRefractionColor2,linkValues[(int)linkToWaterRefractionColor]));
		}
		
		//Particle Count
		if (playgroundParticles1)
		{
			if (linkToParticleCount != Links.None)
			{
				// Count is truncated to int; scale below is clamped to 0..3.
				playgroundParticles1.particleCount = (int)Mathf.Lerp(particleCountMin, particleCountMax, linkValues[(int)linkToParticleCount]);
			}
			
			if (linkToEmissionRate != Links.None)
			{
				playgroundParticles1.emissionRate = Mathf.Lerp(emissionRateMin,emissionRateMax,linkValues[(int)linkToEmissionRate]);
			}
			
			if (linkToScale != Links.None)
			{
				playgroundParticles1.scale = Mathf.Clamp(Mathf.Lerp(scaleMin, scaleMax, linkValues[(int) linkToScale]), 0f, 3f);
			}
			
			if (linkToInitLocVelocityX != Links.None)
			{
				// Min and max velocity on the linked axis are set equal, so that axis has no
				// random spread.
				playgroundParticles1.initialLocalVelocityMin.x = Mathf.Lerp(initVelocityXMin,initVelocityXMax,linkValues[(int)linkToInitLocVelocityX]);
				playgroundParticles1.initialLocalVelocityMax.x = playgroundParticles1.initialLocalVelocityMin.x;
			}
			
			if (linkToInitLocVelocityY != Links.None)
			{
				playgroundParticles1.initialLocalVelocityMin.y = Mathf.Lerp(initVelocityYMin,initVelocityYMax,linkValues[(int)linkToInitLocVelocityY]);
				playgroundParticles1.initialLocalVelocityMax.y = playgroundParticles1.initialLocalVelocityMin.y;
			}
			
			if (linkToInitLocVelocityZ != Links.None)
			{
				playgroundParticles1.initialLocalVelocityMin.z = Mathf.Lerp(initVelocityZMin,initVelocityZMax,linkValues[(int)linkToInitLocVelocityZ]);
				playgroundParticles1.initialLocalVelocityMax.z = playgroundParticles1.initialLocalVelocityMin.z;
			}
			
			if (linkToSizeMin != Links.None)
			{
				// Sizes are truncated to int, so with the default 1 and 2 at both ends they do not
				// change.
				playgroundParticles1.sizeMin = (int)Mathf.Lerp(sizeMinStart,sizeMinTarget,linkValues[(int)linkToSizeMin]);
			}
			
			if (linkToSizeMax != Links.None)
			{
				playgroundParticles1.sizeMax = (int)Mathf.Lerp(sizeMaxStart,sizeMaxTarget,linkValues[(int)linkToSizeMax]);
			}
		}
		
		if (playgroundParticles2)
		{
			if (linkToParticleCount2 != Links.None)
			{
				playgroundParticles2.particleCount = (int)Mathf.Lerp(particleCountMin2, particleCountMax2, linkValues[(int)linkToParticleCount2]);
			}
			
			if (linkToEmissionRate2 != Links.None)
			{
				playgroundParticles2.emissionRate = Mathf.Lerp(emissionRateMin2,emissionRateMax2,linkValues[(int)linkToEmissionRate2]);
			}
			
			if (linkToScale2 != Links.None)
			{
				playgroundParticles2.scale = Mathf.Clamp(Mathf.Lerp(scaleMin2, scaleMax2, linkValues[(int) linkToScale2]), 0f, 3f);
			}
			
			if (linkToInitLocVelocityX2 != Links.None)
			{
				playgroundParticles2.initialLocalVelocityMin.x = Mathf.Lerp(initVelocityXMin2,initVelocityXMax2,linkValues[(int)linkToInitLocVelocityX2]);
				playgroundParticles2.initialLocalVelocityMax.x = playgroundParticles2.initialLocalVelocityMin.x;
			}
			
			if (linkToInitLocVelocityY2 != Links.None)
			{
				playgroundParticles2.initialLocalVelocityMin.y = Mathf.Lerp(initVelocityYMin2,initVelocityYMax2,linkValues[(int)linkToInitLocVelocityY2]);
				playgroundParticles2.initialLocalVelocityMax.y = playgroundParticles2.initialLocalVelocityMin.y;
			}
			
			if (linkToInitLocVelocityZ2 != Links.None)
			{
				playgroundParticles2.initialLocalVelocityMin.z = Mathf.Lerp(initVelocityZMin2,initVelocityZMax2,linkValues[(int)linkToInitLocVelocityZ2]);
				playgroundParticles2.initialLocalVelocityMax.z = playgroundParticles2.initialLocalVelocityMin.z;
			}
		}
		
		if (playgroundParticlesArray != null && playgroundParticlesArray.Length > 0)
		{
			for (int i = 0; i < playgroundParticlesArray.Length; i ++)
			{
				// Every array entry gets the same linked scale.
				playgroundParticlesArray[i].scale = Mathf.Lerp(scaleArrayMin, scaleArrayMax, linkValues[(int)linkToScaleArray]);
			}
		}
	}
	
	void OnGUI()
	{
		
		//SessionTimer Slider
		if (UsingSVClient == false && sessionDurationInSec > 0)
		{
			string percents = "";
			if (showSessionPercents)
			{
				percents = " (" + (GetRatioSessionTimeToDuration()*100f).ToString("0.0");
				percents += "%)";
			}
			
			GUI.Label(new Rect(Screen.width/2f - 50, Screen.height - height*4, 200, height*2), "Session Time" + percents);
			if (UsingSVClient == false && (UsingSVClient || previewSessionProgress) && SessionPaused == false)
			{
				GUI.HorizontalSlider(new Rect(Screen.width/2f-400, Screen.height - height*2, 800, height), GetRatioSessionTimeToDuration(), 0f, 1f);
			}
			else
			{
				float prevSessionTime = currentSessionTime; 
				// Dragging the slider sets session time; a move over 0.01 s sets the direction,
				// and startSessionTime is re-derived so Update's clock carries on from the dragged
				// point, as in SetSessionProgress.
				currentSessionTime = sessionDurationInSec * GUI.HorizontalSlider(new Rect(Screen.width/2f-400, Screen.height - height*2, 800, height), GetRatioSessionTimeToDuration(), 0f, 1f);
				
				float timeChange = (currentSessionTime - prevSessionTime);
				
				if (timeChange > 0.01f) progressForward = true;
				else if (timeChange < -0.01f) progressForward = false;
				
				if (progressForward == true)
				{
					startSessionTime = Time.time - currentSessionTime;
				}
				else
				{
					startSessionTime = Time.time - (sessionDurationInSec - currentSessionTime)/backwardSpeedMultiplier;
				}
			}
		}
		
		if (!UsingSVClient)
		{
			if (!keyboardControlFeedback)
			{
				// Without a client the Reward and Inhibit sliders write the inputs directly,
				// unless keyboard control owns them.
				linkValues[(int)Links.Reward] = GUI.HorizontalSlider(new Rect(0, (0), 100, height), linkValues[(int)Links.Reward], 0f, 1f);
				linkValues[(int)Links.Inhibit] = GUI.HorizontalSlider(new Rect(0, (height * 1.5f), 100, height), linkValues[(int)Links.Inhibit], 0f, 1f);
			}
		}
		else if(showSlidersInFinal == false)
		{
			// With a client and sliders hidden, inputs are the client's ranged results, 0 when
			// absent; during a pausing status or SessionPaused they are forced to 1 or 0 by
			// perfectFeedbackWhenPaused.
			linkValues[(int)Links.Reward] = SVClient.instance.FindLinkProperty(TeldeTix.Links.Enumeration.FeedbackLinkProperty.Reward).RangedResult ?? 0f;
			linkValues[(int)Links.Inhibit] = SVClient.instance.FindLinkProperty(TeldeTix.Links.Enumeration.FeedbackLinkProperty.Inhibit).RangedResult ?? 0f;
			if ((lastStatus != null && lastStatus == -1) || SessionPaused)
			{
				if (perfectFeedbackWhenPaused)
				{
					linkValues[(int)Links.Reward] = 1f;
					linkValues[(int)Links.Inhibit] = 1f;
				}
				else
				{
					linkValues[(int)Links.Reward] = 0f;
					linkValues[(int)Links.Inhibit] = 0f;
				}
			}
		}
		
		if (imageOverlay)
		{
			var guiRect = new Rect(0f, 0f, Screen.width, Screen.height);
			
			if (bottomGraphsManager != null)
			{
				guiRect.height -= bottomGraphsManager.GUIRect.height;
			}
			
			// Overlay opacity is 1 minus its link, so it fades out as feedback rises; it stops
			// above the bottom graphs, and GUI.color is reset after drawing.
			GUI.color = new Color(1f,1f,1f,1f - linkValues[(int)linkToImageOverlay]);
			GUI.DrawTexture(guiRect, imageOverlay);
			GUI.color = new Color(1f,1f,1f,1f);
		}

		if (statusAlertWnd != null)
		{
			DialogWindow.ButtonType selectedButton = statusAlertWnd.Value;
			if (selectedButton != DialogWindow.ButtonType.Unknown)
			{
				// Built-in buttons act first: OK shuts the client down, MainMenu loads the main
				// menu. Custom buttons carry a status extra key as Id.
				var id = statusAlertWnd.ValueId as string;

				if (selectedButton == DialogWindow.ButtonType.OK)
				{
					SVClient.ShutDown();
				}
				else if (selectedButton == DialogWindow.ButtonType.MainMenu)
				{
					Nav.instance.OpenSection(Nav.Section.MainMenu);
					LoadingScreen.LoadLevel("MainMenu");
				}

				// Restart resumes the graphs, closes this window and asks the device to restart;
				// the next pausing status opens a new window.
				if (id == GraphLayoutBase.DeviceStatusExtras.DisableSCLOption)
				{
					ShowDisableSCLCheck();
				}
				else
				if (id == GraphLayoutBase.DeviceStatusExtras.RestartOption)
				{
					if (bottomGraphsManager != null)
					{
						bottomGraphsManager.Resume();
					}

					if (statusAlertWnd != null)
					{
						statusAlertWnd.Close();
						statusAlertWnd = null;
					}

					SVClient.instance.GenericDevice.TryRestart();
				}
			}
		}

		if (disableSCLCheckWnd != null)
		{
			DialogWindow.ButtonType selectedButton = disableSCLCheckWnd.Value;

			if (selectedButton != DialogWindow.ButtonType.Unknown)
			{
				disableSCLCheckWnd.Close();
				disableSCLCheckWnd = null;

				// Second is "OK": the graphs resume, the status window closes and the client turns
				// the check off locally. Either choice forces a re-check and re-enables the
				// movement alert when alerts are allowed.
				if (selectedButton == DialogWindow.ButtonType.Second)
				{
					if (bottomGraphsManager != null)
					{
						bottomGraphsManager.Resume();
					}

					if (statusAlertWnd != null)
					{
						statusAlertWnd.Close();
						statusAlertWnd = null;
					}
					
					SVClient.instance.GenericDevice.SetConfigurationOption("SCLCheckEnabledness", "DisabledLocally");
				}

				forceStatusCheck = true;
				MovementErrorAlert.Enabled = canShowAlertMessage;
			}
		}
		
		if (iFeelBluetoothConnectionDialog.IsShown())
		{
			iFeelBluetoothConnectionDialog.Render();
		}
	}
	
	private void CheckSessionRecording()
	{
		if (UsingSVClient)
		{
			string gameName = LevelManager.GetCurEnvironmentName();
			
			// Starts a session for the environment only when the user is not already recording;
			// OnDestroy stops it.
			if (!string.IsNullOrEmpty(gameName) && !ActiveUser.instance.IsSessionRecording())
			{
				SVClient.instance.SVSetSessionType("Alive Environments", gameName);
				SVClient.instance.SVSessionStart();
				ActiveUser.instance.SetRecordingSession(true);
			}
		}
	}
	
	private float GetBackwardSpeedMultiplier()
	{
		// The backward pass lasts the larger of length/20 and 20 seconds, the 20 s floor scaled by
		// timeScaleHigh in set environments; 600 s gives multiplier 20 and a 30 s rewind, 200 s
		// gives 10 and 20 s.
		float timeDivider = sessionDurationInSec/20f;
				
		if (timeDivider < 20f)
		{
			timeDivider = 20f;

			if (LevelManager.IsCurEnvironmentFromSet())
			{
				timeDivider *= timeScaleHigh;
			}
		}

		return sessionDurationInSec/timeDivider;
	}

	public static float GetWeightedLinkValue(float value, LerpWeighting lerpWeight, bool useFeedbackLowHigh, float feedbackLow, float feedbackHigh)
	{
		// Optionally maps value from feedbackLow..feedbackHigh into 0..1 first; InverseLerp
		// clamps, so values outside the range become 0 or 1.
		if (useFeedbackLowHigh)
		{
			value = Mathf.InverseLerp(feedbackLow, feedbackHigh, value);
		}

		if (lerpWeight == LerpWeighting.Exponential)
		{
			return (value * value);
		}
		else if (lerpWeight == LerpWeighting.Logarithmic)
		{
			return (Mathf.Sqrt (value));
		}
		else if (lerpWeight == LerpWeighting.DoubleExponential)
		{
			return (value * value * value * value);
		}
		else if (lerpWeight == LerpWeighting.DoubleLogarithmic)
		{
			return (Mathf.Sqrt(Mathf.Sqrt(value)));
		}
		else if (lerpWeight == LerpWeighting.TripleExponential)
		{
			return (value * value * value * value * value * value);
		}
		else if (lerpWeight == LerpWeighting.TripleLogarithmic)
		{
			return (Mathf.Sqrt(Mathf.Sqrt(Mathf.Sqrt(value))));
		}
		else
		{
			return value;
		}
	}

	public static float GetWeightedLinkValue(float value, LerpWeighting lerpWeight)
	{
		return GetWeightedLinkValue(value, lerpWeight, false, 0, 1);
	}
	
	public float GetSessionTime()
	{
		return currentSessionTime;
	}
	
	public float GetRatioSessionTimeToDuration()
	{
		// A length of 0 or less counts as complete.
		if (sessionDurationInSec <= 0)
		{
			return 1f;
		}
		
		return currentSessionTime/sessionDurationInSec;
	}
	
	public void SetSessionProgress(float progress)
	{
		// Inverse of Update's clock: forward sets the start to now minus the time; backward sets
		// it so the rewind formula gives that time, e.g. 600 s, multiplier 20 and 25% backward
		// puts the start 450/20 = 22.5 s ago.
		float prevSessionTime = currentSessionTime; 
		currentSessionTime = sessionDurationInSec * Mathf.Clamp01(progress);
		
		float timeChange = (currentSessionTime - prevSessionTime);
		
		if (timeChange > 0.01f) progressForward = true;
		else if (timeChange < -0.01f) progressForward = false;
		
		if (progressForward == true)
		{
			startSessionTime = Time.time - currentSessionTime;
		}
		else
		{
			startSessionTime = Time.time - (sessionDurationInSec - currentSessionTime)/backwardSpeedMultiplier;
		}
	}

	public int SessionDurationInSec
	{
		get
		{
			return sessionDurationInSec;
		}
		
		set
		{
			// Ignores values of 0 or less and values equal to the stored, already reduced length;
			// then applies the same tenth-length preview and divider as Awake, scales by
			// timeScaleHigh in every case and recomputes the rewind multiplier.
			if (value > 0 && !Mathf.Approximately(value, sessionDurationInSec))
			{
				sessionDurationInSec = value;

				if (!UsingSVClient) if (previewFaster)
				{
					sessionDurationInSec /= 10;
				}
			
				if (!LevelManager.IsCurEnvironmentFromSet())
				{
					sessionDurationInSec /= EnvironmentSwitcher.GetSessionSpeedDivider();
				}
				
				sessionDurationInSec = (int)(sessionDurationInSec*timeScaleHigh);
				backwardSpeedMultiplier = GetBackwardSpeedMultiplier();
				
				Debug.Log("Session duration changed: " + sessionDurationInSec + 
					" PreviewFater?: " + (!UsingSVClient && previewFaster));
			}
		}
	}

	/// <summary>
	/// The Reward and Inhibit setters write straight into linkValues without clamping.
	/// </summary>
	public static float Reward
	{
		get
		{
			return linkValues[(int)Links.Reward];
		}

		set
		{
			linkValues[(int)Links.Reward] = value;
		}
	}

	public static float Inhibit
	{
		get
		{
			return linkValues[(int)Links.Inhibit];
		}

		set
		{
			linkValues[(int)Links.Inhibit] = value;
		}
	}

	public static float Combined
	{
		get
		{
			return linkValues[(int)Links.Combined];
		}
	}

	public static float RewardCumulative
	{
		get
		{
			return linkValues[(int)Links.RewardCumulative];
		}
	}

	public static float InhibitCumulative
	{
		get
		{
			return linkValues[(int)Links.InhibitCumulative];
		}
	}

	public static float CombinedCumulative
	{
		get
		{
			return linkValues[(int)Links.CombinedCumulative];
		}
	}

	public static float RewardSlow
	{
		get
		{
			return linkValues[(int)Links.RewardCumulativeSlow];
		}
	}

	public static float InhibitCumulativeSlow
	{
		get
		{
			return linkValues[(int)Links.InhibitCumulativeSlow];
		}
	}

	public static float CombinedCumulativeSlow
	{
		get
		{
			return linkValues[(int)Links.CombinedCumulativeSlow];
		}
	}

	public static bool UsingSVClient
	{
		get
		{
			// True only with an instance that is connected and reports IsDeviceHR or
			// IsDeviceNeuro; it is re-evaluated on every read.
			return (SVClient.instance != null && SVClient.instance.IsConnected() && (SVClient.instance.IsDeviceHR() || SVClient.instance.IsDeviceNeuro()));
		}

		private set
		{
			
		}
	}

	private GP8HRSourceOptions gp8HRSourceOptions;
	private GP8User2HRSourceOptions gp8User2HRSourceOptions;

	/// <summary>
	/// Null until the first Update stores a status; FixedUpdate's pause handling waits for it.
	/// </summary>
	int? lastStatus = null;
	string lastStatusDescription = null;
	bool forceStatusCheck = false;

	float startSessionTime;
	float currentSessionTime;

	//Audio Normalization
	private int curAudioClipIndex;
	/// <summary>
	/// Filled by InitAudioNormalization; nextSongIndex points at the fraction
	/// CheckAudioNormalization waits for next.
	/// </summary>
	private float[] nextSongTime;
	private int nextSongIndex;
	
	private EnvironmentBottomButtons bottomButtons = null;
	private bool forceLayout = false;

	private BottomGraphsManager bottomGraphsManager = null;
	private ShowHideBottomGraphsButton showHideBottomGraphsButton = null;
	private MainMenuButton mainMenuButton = null;
	private bool? userHasChosenToHideGraphs = null;

	private int lastScreenHeight;
	private int lastScreenWidth;

	private IFeelBluetoothConnectionDialog iFeelBluetoothConnectionDialog = new IFeelBluetoothConnectionDialog();
	private readonly GP8BVPSensitivityDialogWindow gp8BVPSensitivityDialogWindow = new GP8BVPSensitivityDialogWindow();
	private readonly EmWaveAdapterExtraSignalQualityCheckDialogWindow emWaveAdapterExtraSignalQualityCheckDialogWindow = new EmWaveAdapterExtraSignalQualityCheckDialogWindow();
	/// <summary>
	/// Cleared after the first Update's normalization pass.
	/// </summary>
	private bool needInitAudioNormalization = true;

	/// <summary>
	/// Action for the extra signal quality dialog's restart button.
	/// </summary>
	private void rl()
	{ 
		emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();

		SVClient.instance.GenericDevice.TryRestart();
	}

	public bool HasBottomGraphs
	{
		get
		{
			return showHideBottomGraphsButton != null && showHideBottomGraphsButton.enabled;
		}
		
		set
		{
			// Does nothing without a button or when the state is unchanged, so the handler is not
			// added twice.
			if (showHideBottomGraphsButton == null)
			{
				return;
			}
			
			if (showHideBottomGraphsButton.enabled == value)
			{
				return;
			}
			
			showHideBottomGraphsButton.enabled = value;

			// Enabling restores the saved visibility and listens for changes; disabling stops
			// listening first and then hides the graphs.
			if (value)
			{
				showHideBottomGraphsButton.BottomGraphsVisible = !userHasChosenToHideGraphs.GetValueOrDefault(false);
				showHideBottomGraphsButton.BottomGraphsVisibilityChanged += OnBottomGraphsVisibilityChanged;
			}
			else
			{
				showHideBottomGraphsButton.BottomGraphsVisibilityChanged -= OnBottomGraphsVisibilityChanged;
				showHideBottomGraphsButton.BottomGraphsVisible = false;
			}
		}
	}

	public bool BottomGraphsVisible
	{
		get
		{
			return showHideBottomGraphsButton != null && showHideBottomGraphsButton.BottomGraphsVisible;
		}
	}

	public Rect BottomGraphsRect
	{
		get
		{
			var result = new Rect();
			
			// Empty rect without bottom graphs; otherwise the graphs' area when shown, or the
			// toggle button's area when hidden.
			if (HasBottomGraphs)
			{
				if (BottomGraphsVisible)
				{
					result = bottomGraphsManager.GUIRect;
				}
				else
				{
					result = showHideBottomGraphsButton.GUIRect;
				}
			}
			
			return result;
		}
	}

	private void OnBottomGraphsVisibilityChanged(ShowHideBottomGraphsButton sender, bool userAction)
	{
		Debug.Log("Bottom graphs have been " + (sender.BottomGraphsVisible ? "shown" : "hidden"));

		// Saved under the same PlayerPrefs key Start reads, and forceLayout makes LateUpdate move
		// the bottom buttons.
		userHasChosenToHideGraphs = sender.BottomGraphsVisible == false;
		forceLayout = true;

		PlayerPrefs.SetInt("UserHasChosenToHideGraphs", userHasChosenToHideGraphs.Value ? 1 : 0);
		PlayerPrefs.Save();
	}

	private void DeviceStatusExtraUpdated(TeldeTix.Biofeedback.IDevice device, string extra)
	{
		//For instance, to respond to SensorType arrival
		forceStatusCheck = true;
		Debug.Log("Device status extra updated: " + extra);
	}

	private void OnMovementErrorAlertShown()
	{
		forceStatusCheck = true;
	}

	private void OnMovementErrorAlertHidden()
	{
		forceStatusCheck = true;
	}

	private void ShowSuggestion()
	{
		// Any open suggestion is replaced; the pending text is cleared once the window opens, so
		// each suggestion shows only once.
		HideSuggestion();

		if (suggestionText.Length != 0)
		{
			hideSuggestionTime = Time.realtimeSinceStartup + suggestionShowDuration;
			suggestionWnd = GUIUtilities.Instance.MessageBox(string.Empty, suggestionText, DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
			suggestionText = "";
			suggestionShowDuration = 0;
		}
	}

	private void HideSuggestion()
	{
		if (suggestionWnd != null)
		{
			suggestionWnd.Close();
			suggestionWnd = null;
		}
	}
}
