/*
 * Builds the main menu's particle-editor page as a scrollable set of thumbnail groups, where each
 * thumbnail launches the ParticleEditor game with one preset settings file. The presets come from
 * a static table of named packs. InitPage picks which pack names apply from the client edition,
 * the connected devices and the active user's feedback type. It looks up each pack with
 * GetThumbPack and turns every entry into a MediaThumbnail, with one group per pack. LayoutPage
 * then sizes the container, and each GUI pass draws it and keeps a shared tooltip in step with the
 * hovered thumbnail. The toolTip field is set only in InitPage, so the drawing and hover code need
 * InitPage to have run first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TeldeTix;
using TeldeTix.Biofeedback.Extensions;

public class MMPageParticleEditor : MMPageBase
{
	/// <summary>
	/// One preset entry: a display name, the settings file path that becomes the game's
	/// SettingsFile, a thumbnail texture key and the tooltip text. InitPage passes the name,
	/// texture key and tooltip text straight into a MediaThumbnail.
	/// </summary>
	public struct ThumbData
	{
		public string	name;
		public string	setting;
		public string	tex;
		public string	toolTipText;
		
		public ThumbData(string _name, string _setting, string _tex, string tt)
		{
			name = _name;
			setting = _setting;
			tex = _tex;
			toolTipText = tt;
		}
	}

	/// <summary>
	/// A named set of presets. InitPage and GetThumbPack match on name, exactly and
	/// case-sensitively. The description becomes the group title, and thumbs yields one thumbnail
	/// per entry in array order.
	/// </summary>
	public struct ThumbPack
	{
		public string		name;
		public string		description;
		public ThumbData[]	thumbs;
		
		public ThumbPack(string _name, string _desc, ThumbData[] _thumbs)
		{
			name = _name;
			thumbs = _thumbs;
			description = _desc;
		}
	}
	
	/// <summary>
	/// Static preset table keyed by pack name: HRV, SCL, HRVSCL, ER and HM. The same display name
	/// and texture key appear in several packs with different settings paths, so only the path
	/// tells presets apart. ER and HM have empty descriptions, so their groups get an empty title.
	/// </summary>
	static readonly ThumbPack[]  thumbPacks  =
	{
		new ThumbPack(	
			"HRV",
			"HR Smoothness",
			new ThumbData[]
			{
				new ThumbData("Andromeda",			"presets\\heart_coherence\\Andromeda_Set\\Andromeda.par",	"thumbs/Andromeda",				"Increate heart coherence to make a large, colorful spinning spiral shape appear and increase the music volume."),
				new ThumbData("Lotus",				"presets\\heart_coherence\\Lotus_Set\\Lotus.par",			"thumbs/Lotus",					"Increase heart coherence to make the light flow."),
				new ThumbData("Flying", 			"presets\\heart_coherence\\Flying_Set\\Flying.par",			"thumbs/Flying",				"Increate heart coherence to make the characters flt across the screenand increase the music volume."),
				new ThumbData("Lava Lamp", 			"presets\\heart_coherence\\LavaLamp_Set\\LavaLamp.par",		"thumbs/LavaLamp",				"Increase heart coherence to make the lava bubbles appear and rise up."),
				new ThumbData("Trainer",			"presets\\heart_coherence\\_Trainer.par",					"thumbs/Trainer",				"The blue are red colors show your heart beating."),
				new ThumbData("Candle Holder",		"presets\\heart_coherence\\CandleHolder.par",				"thumbs/CandleHolder",			"Increase heart coherence to make the flame and music appear."),
				new ThumbData("Complex Circles",	"presets\\heart_coherence\\ComplexCircles.par",				"thumbs/ComplexCircles",		"The circles grow large as your heart beats."),
				new ThumbData("Complex Morphing",	"presets\\heart_coherence\\ComplexMorphing.par",			"thumbs/ComplexMorphing",		"The shape moves as your heart beats."),
				new ThumbData("Complex Tornado",	"presets\\heart_coherence\\ComplexTornado.par",				"thumbs/ComplexTornado",		"The tornado pulses as your heart beats."),
				new ThumbData("Fire Rising",		"presets\\heart_coherence\\FireRising.par",					"thumbs/FireRising",			"Increase heart coherence to make the fire appear and rise up the screen."),
				new ThumbData("Fish",				"presets\\heart_coherence\\Fish.par",						"thumbs/Fish",					"Increase heart coherence to make fish appear and swim left and make music appear."),
				new ThumbData("Flowers",			"presets\\heart_coherence\\Flowers.par",					"thumbs/Flowers",				"Increase heart coherence to make the flowers grow larger and to make music appear."),
				new ThumbData("Hearts",				"presets\\heart_coherence\\Hearts.par",						"thumbs/Hearts",				"Increase heart coherence to make hearts appear and grow large and to make music appear."),
				new ThumbData("Piano",				"presets\\heart_coherence\\Piano.par",						"thumbs/Piano",					"Increase heart coherence to make rainbow music notes appear."),
				new ThumbData("Purple Hearts",		"presets\\heart_coherence\\PurpleHearts.par",				"thumbs/PurpleHearts",			"Increase heart coherence to make purple hearts flow and increase the music volume."),
				new ThumbData("Rainbow Hills",		"presets\\heart_coherence\\RainbowHills.par",				"thumbs/RainbowHills",			"Increase heart coherence to make large rainbow waves and make music appear."),
				new ThumbData("Snow Fall",			"presets\\heart_coherence\\SnowFall.par",					"thumbs/SnowFall",				"Increase heart coherence to melt the snow and remove the music."),
				new ThumbData("Superhero To Saturn","presets\\heart_coherence\\SuperheroToSaturn.par",			"thumbs/SuperheroToSaturn",		"Increase heart coherence to make the superheros fly all the way to Seturn."),
				new ThumbData("Warp 1",				"presets\\heart_coherence\\Warp1.par",						"thumbs/Warp1",					"Increase heart coherence to make the stars appear, then flty though the stars."),
				new ThumbData("Waterfall",			"presets\\heart_coherence\\Waterfall.par",					"thumbs/Waterfall",				"Increase heart coherence to make the water fall and the music appear."),
			}
		),
		new ThumbPack(
			"SCL",
			"Skin Conductance Level",
			new ThumbData[]
			{
				new ThumbData("Andromeda",			"presets\\sweat_relaxation\\Andromeda_Set\\Andromeda.par",		"thumbs/Andromeda",			"Relax your mind, calm your body and watch a large, colorful spinning shape emerge and make music louder."),
				new ThumbData("Lotus",				"presets\\sweat_relaxation\\Lotus_Set\\Lotus.par",				"thumbs/Lotus",				"Calm your mind and body, stabilizing your sweat changes."),
				new ThumbData("Flying",				"presets\\sweat_relaxation\\Flying_Set\\Flying.par",			"thumbs/Flying",			"Relax and quiet your mind and body to stabilize you skin sweat."),
				new ThumbData("Lava Lamp",			"presets\\sweat_relaxation\\LavaLamp_Set\\LavaLamp.par",		"thumbs/LavaLamp",			"Relax your mind and body (reduce skin sweat) to make lava bubbles rise up and increase music."),
				new ThumbData("Trainer",			"presets\\sweat_relaxation\\_Trainer.par",						"thumbs/Trainer",			"During a startle response or moment of stress or excitement your fingers become sweaty."),
				new ThumbData("Complex Blobs",		"presets\\sweat_relaxation\\ComplexBlobs.par",					"thumbs/ComplexBlobs",		"During a startle response or stress your fingers become sweatier and the blob shoots down."),
				new ThumbData("Complex Horizontal",	"presets\\sweat_relaxation\\ComplexHorizontal.par",				"thumbs/ComplexHorizontal",	"Keep your mind clear to keep your sweat activity stable, increase the music and increase the trails and size of object."),
				new ThumbData("Fish",				"presets\\sweat_relaxation\\Fish.par",							"thumbs/Fish",				"Relax (reduce finger sweat) to make fish appear and swim left and to make the music appear."),
				new ThumbData("Midpoint",			"presets\\sweat_relaxation\\Midpoint.par",						"thumbs/Midpoint",			"Move this object at or above the middle of the screen by staying calm and relaxed."),
				new ThumbData("Mountain Flare",		"presets\\sweat_relaxation\\MountainFlare.par",					"thumbs/MountainFlare",		"Focus on the center light of the mountain and allow all other thoughts to disappear. As your attention focues let your body relaxed and very still."),
				new ThumbData("Night Sky",			"presets\\sweat_relaxation\\NightSky.par",						"thumbs/NightSky",			"Imagine you are getting so relaxed you are falling asleep."),
				new ThumbData("Snow Fall",			"presets\\sweat_relaxation\\SnowFall.par",						"thumbs/SnowFall",			"Deeply relax (reduce finger sweat) to make the snow disappear."),
				new ThumbData("Warp 5",				"presets\\sweat_relaxation\\Warp5.par",							"thumbs/Warp5",				"Clear your mind."),
				new ThumbData("Wake Up",			"presets\\sweat_relaxation\\WakeUp.par",						"thumbs/WakeUp",			"Try to get exited and awake to make the fireworks turn yellow and shoot out."),
			}
		),
		new ThumbPack(
			"HRVSCL",
			"HR + SCL",
			new ThumbData[]
			{
				new ThumbData("Andromeda",	"presets\\heart_and_sweat\\Andromeda_Set\\Andromeda.par",			"thumbs/Andromeda",		"Keep sweat activity stable by maintaining a clear mind and relaxed, still body."),
				new ThumbData("Lotus",		"presets\\heart_and_sweat\\Lotus_Set\\Lotus.par",					"thumbs/Lotus",			"Keep sweat activity stable by maintaining a clear mind and relaxed, still body."),
				new ThumbData("Shapes",		"presets\\heart_and_sweat\\Shapes_Set\\Shapes.par",					"thumbs/Shapes",		"Keep sweat activity stable by maintaining a clear mind and relaxed, still body."),
				new ThumbData("Trainer",	"presets\\heart_and_sweat\\_Trainer.par",							"thumbs/Trainer",		"Excitement or tension will change sweat activity lowering the music and moving the line to left."),
				new ThumbData("Candle Flame","presets\\heart_and_sweat\\CandleFlame.par",						"thumbs/CandleFlame",	"Increase heart coherence to make the flame rise and increase the music."),
				new ThumbData("Centering",	"presets\\heart_and_sweat\\Centering.par",							"thumbs/Centering",		"Bring all the rings together to form a single dot and DECREASE the music volume."),
				new ThumbData("Complex Rave",		"presets\\heart_and_sweat\\Complex_Rave.par",				"thumbs/ComplexRave",		"Play and enjoy the changes."),
				new ThumbData("Complex Sparkles",	"presets\\heart_and_sweat\\Complex_Sparkles.par",			"thumbs/ComplexSparkles",	"Play and enjoy the changes."),
				new ThumbData("Complex Stars",		"presets\\heart_and_sweat\\Complex_Stars.par",				"thumbs/ComplexStars",		"Play and enjoy the changes."),
				new ThumbData("Complex Tornado",	"presets\\heart_and_sweat\\Complex_Tornado.par",			"thumbs/ComplexTornado",	"Play and enjoy the changes."),
				new ThumbData("Complex Trainer",	"presets\\heart_and_sweat\\Complex_Trainer.par",			"thumbs/ComplexTrainer",	"Relax and maintain constant sweat activity to mae the line long and increase the music volume."),
				new ThumbData("Dancer",				"presets\\heart_and_sweat\\Dancer.par",						"thumbs/Dancer",			"Relax to make the spiraling trail large and fast. Increase the music volume."),
				new ThumbData("Dancing Stars",		"presets\\heart_and_sweat\\DancingStars.par",				"thumbs/DancingStars",		"Reduce sweat to make the stars appear."),
				new ThumbData("Galaxy",				"presets\\heart_and_sweat\\Galaxy.par",						"thumbs/Galaxy",			"Bring the moving galaxy shape to the right side of the screen and make it large. Increase the music volume."),
				new ThumbData("Rainbow Hourglass",	"presets\\heart_and_sweat\\RainbowHourglass.par",			"thumbs/RainbowHourglass",	"Bring the triangle together to form a hourglass and make hourglass large (music doesn't change volume)."),
				new ThumbData("Star Location",		"presets\\heart_and_sweat\\StarLocation.par",				"thumbs/StarLocation",		"Reduce sweat to move the pattern to the right and increase the music."),
				new ThumbData("Star Wake",			"presets\\heart_and_sweat\\StarWake.par",					"thumbs/StarWake",			"Make a large wake of stars that move up and down the screen. Make the music fade in and fade out."),
			}
		),
		new ThumbPack(	
			"ER",
			"",
			new ThumbData[]
			{
				new ThumbData("Andromeda",			"presets\\Andromeda_Set\\Andromeda.par",		  "thumbs/Andromeda",		   "Create a large, colorful spinning spiral shape. Inscrease the music volume."),
				new ThumbData("Lotus",				"presets\\Lotus_Set\\Lotus.par",				  "thumbs/Lotus",			   "Make rainbow light flow."),
				new ThumbData("Flying", 			"presets\\Flying_Set\\Flying.par",				  "thumbs/Flying",			   "Make the characters fly across the screen. Increase the music volume."),
				new ThumbData("Lava Lamp", 			"presets\\LavaLamp_Set\\LavaLamp.par",			  "thumbs/LavaLamp",		   "Make the lava lamp rise."),
				new ThumbData("Shapes",				"presets\\Shapes_Set\\Shapes.par",				  "thumbs/Shapes",			   "Create a fast moving shape from the random dots."),
				new ThumbData("Butterfly", 			"presets\\Butterfly.par",						  "thumbs/Butterfly",		   "Make the butterflies large and moving. Increase the music volume."),
				new ThumbData("Candle Flame",		"presets\\CandleFlame.par",						  "thumbs/CandleFlame",		   "Create a large yellow candle flame. Increase music volume."),
				new ThumbData("Dancer", 			"presets\\Dancer.par", 							  "thumbs/Dancer", 			   "Make the spiral large, fast and greenish. Increase music volume."),
				new ThumbData("Default/Fountain", 	"presets\\Default.par", 						  "thumbs/Fountain", 		   "Make the fountain large. Increase music volume."),
				new ThumbData("Cave", 				"presets\\Cave.par",							  "thumbs/Cave",			   "Make the water sparkle."),
				new ThumbData("Fire Rising",		"presets\\FireRising.par",						  "thumbs/FireRising",		   "Make the fire rise to the top of the screen. Increase music volume."),
				new ThumbData("Fish",				"presets\\Fish.par",							  "thumbs/Fish",			   "Get the fish to swim all the way to the left side of the screen before disappearing. Inscrease music volume."),
				new ThumbData("Flowers",			"presets\\Flowers.par",							  "thumbs/Flowers",			   "Make the flowers larger. Increase music volume."),
				new ThumbData("Hearts",				"presets\\Hearts.par",							  "thumbs/Hearts",			   "Make hearts appear and grow large. Increase music volume."),
				new ThumbData("Mandala",			"presets\\Mandala.par",							  "thumbs/Mandala",			   "Create a mandala shape. Increase the music volume."),
				new ThumbData("Piano",				"presets\\Piano.par",							  "thumbs/Piano",			   "Make musical notes appear and become large. Increase music volume."),
				new ThumbData("Rings",				"presets\\Rings.par",							  "thumbs/Rings",			   "Make the rings move quickly outwards. Increase the music volume."),
				new ThumbData("Snow",				"presets\\SnowFall.par",						  "thumbs/SnowFall",		   "Make snow appear. Increase music volume."),
				new ThumbData("Spray Direction",	"presets\\SprayDirection.par",					  "thumbs/SprayDirection",	   "Make the spray shoot up and to the right. Increase the music volume."),
				new ThumbData("Star Mandala",		"presets\\StarMandala.par",						  "thumbs/StarMandala",		   "Make a star mandala."),
				new ThumbData("Super Hero to Saturn","presets\\SuperheroToSaturn.par",				  "thumbs/SuperheroToSaturn",  "Make the superhero fly to Saturn. Increase the music volume."),
				new ThumbData("Waterfall",			"presets\\Waterfall.par",						  "thumbs/Waterfall",		   "Make the waterfall move. Increase the music volume."),
			}
		),
		new ThumbPack(	
			"HM",
			"",
			new ThumbData[]
			{
				new ThumbData("Andromeda",			"presets\\Other\\HeartMath\\Andromeda.par",		  "thumbs/Andromeda",		   "Create a large, colorful spinning spiral shape. Inscrease the music volume."),
				new ThumbData("Lotus",				"presets\\Other\\HeartMath\\Lotus.par",			  "thumbs/Lotus",			   "Make rainbow light flow."),
				new ThumbData("Lava Lamp", 			"presets\\Other\\HeartMath\\LavaLamp.par",		  "thumbs/LavaLamp",		   "Make the lava lamp rise."),
				new ThumbData("Butterfly", 			"presets\\Other\\HeartMath\\Butterfly.par",		  "thumbs/Butterfly",		   "Make the butterflies large and moving. Increase the music volume."),
				new ThumbData("Candle Flame",		"presets\\Other\\HeartMath\\CandleFlame.par",	  "thumbs/CandleFlame",		   "Create a large yellow candle flame. Increase music volume."),
				new ThumbData("Dancer", 			"presets\\Other\\HeartMath\\Dancer.par", 		  "thumbs/Dancer", 			   "Make the spiral large, fast and greenish. Increase music volume."),
				new ThumbData("Default/Fountain", 	"presets\\Other\\HeartMath\\Fountain.par", 		  "thumbs/Fountain", 		   "Make the fountain large. Increase music volume."),
				new ThumbData("Fire Rising",		"presets\\Other\\HeartMath\\FireRising.par",	  "thumbs/FireRising",		   "Make the fire rise to the top of the screen. Increase music volume."),
				new ThumbData("Fish",				"presets\\Other\\HeartMath\\Fish.par",			  "thumbs/Fish",			   "Get the fish to swim all the way to the left side of the screen before disappearing. Inscrease music volume."),
				new ThumbData("Flowers",			"presets\\Other\\HeartMath\\Flowers.par",		  "thumbs/Flowers",			   "Make the flowers larger. Increase music volume."),
				new ThumbData("Hearts",				"presets\\Other\\HeartMath\\Hearts.par",		  "thumbs/Hearts",			   "Make hearts appear and grow large. Increase music volume."),
				new ThumbData("Galaxy",				"presets\\Other\\HeartMath\\Galaxy.par",		  "thumbs/Galaxy",			   "Bring the moving galaxy shape to the right side of the screen and make it large. Increase the music volume."),
				new ThumbData("Mountain Flare",		"presets\\Other\\HeartMath\\MountainFlare.par",	  "thumbs/MountainFlare",	   "Focus on the center light of the mountain and allow all other thoughts to disappear. As your attention focues let your body relaxed and very still."),
				new ThumbData("Piano",				"presets\\Other\\HeartMath\\Piano.par",			  "thumbs/Piano",			   "Make musical notes appear and become large. Increase music volume."),
				new ThumbData("Snow",				"presets\\Other\\HeartMath\\SnowFall.par",		  "thumbs/SnowFall",		   "Make snow appear. Increase music volume."),
				new ThumbData("Super Hero to Saturn","presets\\Other\\HeartMath\\SuperheroToSaturn.par","thumbs/SuperheroToSaturn",  "Make the superhero fly to Saturn. Increase the music volume."),
				new ThumbData("Waterfall",			"presets\\Other\\HeartMath\\Waterfall.par",		  "thumbs/Waterfall",		   "Make the waterfall move. Increase the music volume."),  
			}
		),
	};
	
	/// <summary>
	/// Holds every thumbnail group. InitPage appends one group per applicable pack, in the order
	/// the names appear in applicableThumbPacks.
	/// </summary>
	protected SVGUIGroupContainerView	thumbnailContainer	= new SVGUIGroupContainerView();
	/// <summary>
	/// Shared ToolTip component that InitPage finds or creates. OnThumbnailHover repositions and
	/// retexts it, and PassOnGUIPage toggles it.
	/// </summary>
	protected ToolTip					toolTip;

	const int							numPacks = 4;

	static string					defaultTexture				= "thumbs/standard";

    public override void InitPage(MainMenuNav.MMPage page)
    {
		// Fallback list that stays in force when SVClient.instance is null or the edition is not
		// clinical. It also stays when a device from the first group exists but Feedback is
		// neither "HRV" nor "SCL", or when none of the listed devices exists.
		string[] applicableThumbPacks = new string[] { "HRV" };

		if (SVClient.instance != null && SVClient.instance.IsClinicalVersion)
			{
			// Checked before the HM/ER devices, so this group wins. For example, with both GP8 and
			// ER present the first branch runs and the ER pack is never chosen.
			if (SVClient.instance.DeviceExists("WD") || SVClient.instance.DeviceExists("GP8") || SVClient.instance.DeviceExists("BioSignals") || SVClient.instance.DeviceExists("CygnetCombiSensor"))
				{
				// Feedback is compared as an exact string, so any other value leaves the single
				// "HRV" default.
				if (ActiveUser.instance.Feedback == "HRV")
				{
					applicableThumbPacks = new string[] { "HRV", "HRVSCL" };
				}
				else if (ActiveUser.instance.Feedback == "SCL")
				{
					applicableThumbPacks = new string[] { "SCL", "HRVSCL" };
				}
			}
			else if (SVClient.instance.DeviceExists("HM") || SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("IFEEL") || SVClient.instance.DeviceExists("BLEHR") || SVClient.instance.DeviceExists("Iom2"))
				{
					applicableThumbPacks = new string[] { "HRV" };
				}
				else if (SVClient.instance.DeviceExists("ER"))
				{
					applicableThumbPacks = new string[] { "ER" };
				}
			}

		// Built only when a GP8 device exists, whatever the edition. Without GP8, every thumbnail
		// gets a null FeedbackChannelSet.
		FeedbackChannelHandleSet fcset = null;
		if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8"))
		{
			// The set starts with the active user's channel and then adds HRV and SCL. With
			// Feedback "HRV", that channel is therefore added twice, and the result depends on how
			// FeedbackChannelHandleSet.Add treats a repeat.
			fcset = new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback));
			fcset.Add(new FeedbackChannelHandle("HRV"));
			fcset.Add(new FeedbackChannelHandle("SCL"));
		}

		// One group per pack name, in list order. For example, a clinical client with a GP8 device
		// and SCL feedback gets an SCL group followed by an HRVSCL group.
		foreach (string pack in applicableThumbPacks)
		{
			ThumbPack tp = GetThumbPack(pack);
			// A name missing from the table comes back from GetThumbPack as the empty default pack
			// with null thumbs. It is skipped here so no empty group is added and no zero-length
			// array is built.
			if (tp.thumbs == null || tp.thumbs.Length == 0)
				continue;

			// Sized to the pack's entry count; the loop below fills every slot.
			SVGUIElement[] thumbs = new SVGUIElement[tp.thumbs.Length];
			int i = 0;
			foreach (ThumbData t in tp.thumbs)
			{
				// Every thumbnail shares the same fcset instance and launches "ParticleEditor"
				// with this preset's settings path. Calibration is allowed and the game is flagged
				// as external.
				var p = new Game.Parameters<Game.Display>() { Data = new Game.Display() { Name = "ParticleEditor", SettingsFile = t.setting }, CalibrationAllowed = true, FeedbackChannelSet = fcset, ExternalGame=true };
				// i advances in step with the foreach, so slot k holds the k-th ThumbData and no
				// slot is left null.
				thumbs[i++] = new MediaThumbnail(p, t.name, t.tex, t.toolTipText);
			}

			// The pack description is the group's title, and the thumbnails keep the table's
			// order.
			SVGUIElementGroup thumbGroup = new SVGUIElementGroup(tp.description, thumbs);
			thumbnailContainer.AddGroup(thumbGroup);
		}

		// Gap between thumbnails: 10 horizontally, 18 vertically.
		thumbnailContainer.InterElementSpacing		= new Vector2(10, 18);
		// Routes the container's hover events to OnThumbnailHover, which drives the tooltip.
		thumbnailContainer.ElementHoverCallback 	= new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailHover);
		thumbnailContainer.ElementSelectionCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailSelected);
		thumbnailContainer.Title					= "Particle Editor";
		thumbnailContainer.AllowHorizontalScrolling = false;

		// GameObject.Find returns only an active object with this exact name, so pages reuse one
		// tooltip object. When none is found, one is created with a ToolTip component so the
		// GetComponent below has something to return.
		GameObject ttobj	= GameObject.Find("ToolTip Object");
		if (ttobj == null) {
			ttobj = new GameObject("ToolTip Object");
			ttobj.AddComponent<ToolTip>();
		}
		toolTip = ttobj.GetComponent<ToolTip>();
		// Fade and delay times are in seconds: half a second to fade in or out, after 0.3 s of
		// hovering.
		toolTip.FadeInTime						= 0.5f;
		toolTip.FadeOutTime						= 0.5f;
		toolTip.TimeToWaitBeforeDisplay			= 0.3f;
		toolTip.HidesIfHoveringOverTheTrackedArea = false;
		// With cursor following off, OnThumbnailHover takes its branch that fixes the tooltip's
		// width and offset to the hovered thumbnail.
		toolTip.FollowsMouseCursor				  = false;
		// Together with the MaxWidth that OnThumbnailHover sets, this makes the tooltip exactly as
		// wide as the hovered thumbnail.
		toolTip.UseMaxWidthAsFixed				  = true;
	}

    public override void LayoutPage()
    {
		string text = "Choose a Particle Editor game from the thumbnails to the right.\n\nScroll down for more games.";

        MainMenuLayout.instance.SetLeftBarLabel(text);

		// mainBackgroundRect comes from MMPageBase, and the container fills that whole area. Call
		// this after InitPage so the groups are laid out within it.
		thumbnailContainer.Frame = mainBackgroundRect;
	}

	public override void PassOnGUIPage ()
	{
		// The tooltip's enabled state follows GUI.enabled at the start of each pass, so a disabled
		// GUI hides it. OnThumbnailHover can still switch it back on when an element is hovered.
		toolTip.enabled = GUI.enabled;
		// Draws the groups and handles scrolling and input; the hover and selection callbacks come
		// from the container.
		thumbnailContainer.PassOnGUI();
	}

	/// <summary>
	/// Called with the hovered thumbnail, or with null when nothing is hovered, in which case the
	/// tooltip is switched off.
	/// </summary>
	protected void OnThumbnailHover(SVGUIElement element)
	{
		if (element != null)
		{
			if (toolTip.enabled == false)
			{
				toolTip.enabled = true;
			}
			
			// Tracks only the on-screen, unclipped part of the thumbnail, so a partly scrolled-out
			// thumbnail still anchors the tooltip to what is visible.
			Rect areaToTrack 	= thumbnailContainer.GetVisibleScreenRect(element);
			toolTip.AreaToTrack = areaToTrack;
			
			// True with the settings from InitPage, so the width and offset are recomputed on
			// every hover.
			if (toolTip.FollowsMouseCursor == false)
			{
				toolTip.MaxWidth 	= element.Frame.width;
				Rect visibleArea 	= thumbnailContainer.GetVisibleRect(element);
				// The vertical offset puts the tooltip at the title, shifted up by however much of
				// the thumbnail is clipped. For example, with a title at y 160 in a 200-high frame
				// where only 150 is visible, the offset is 160 - (200 - 150) = 110.
				toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(0, (element as MediaThumbnail).TitleRect.y - (element.Frame.height - visibleArea.height));
			}
			
			// GUI.tooltip is Unity IMGUI's tooltip string for the control under the mouse in the
			// current GUI pass. The text therefore comes from what the thumbnail drew, not
			// directly from ThumbData.
			toolTip.Text		= GUI.tooltip;
		}
		else
		{
			if (toolTip.enabled == true)
			{
				toolTip.enabled = false;
			}
		}
	}

	protected void OnThumbnailSelected(SVGUIElement element)
	{
	}

	/// <summary>
	/// Linear scan of the static table in which the first pack whose name matches exactly wins. On
	/// a miss it returns a pack with empty name and description and null thumbs, which InitPage
	/// treats as "skip". Because ThumbPack is a struct the caller gets a copy, though the thumbs
	/// array inside is the same array the table holds.
	/// </summary>
	protected ThumbPack GetThumbPack(string packName)
	{
		ThumbPack result = new ThumbPack("", "", null);
		foreach (ThumbPack thumb in MMPageParticleEditor.thumbPacks)
		{
			if (packName == thumb.name)
			{
				result = thumb;
				break;
			}
		}
		return result;
	}
}
