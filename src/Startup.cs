using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The program's start: does what the player and the scenes (not in this repository) would do. It
/// registers the ProjectManifest prefab and, per scene name that the code loads, the root objects
/// and components that the scene's driver needs, then runs the player from scene Connect.
/// Fields that a scene would wire in the inspector get blank placeholder objects.
/// </summary>
public static class Startup
{
	public const string Usage =
		"Usage: Assembly-CSharp [--script FILE|-] [--frames N] [--screen WxH] [--edition NAME] [--data DIR]";

	public static int Main(string[] args)
	{
		var options = new PlayerOptions { DataFolder = "player-data" };
		string edition = "Alive";
		for (int i = 0; i < args.Length; i++)
		{
			string value = i + 1 < args.Length ? args[i + 1] : null;
			switch (args[i])
			{
				case "--script": options.Script = value == "-" ? Console.In : new StreamReader(value); i++; break;
				case "--frames": options.FrameLimit = int.Parse(value); i++; break;
				case "--screen":
					var size = value.Split('x');
					options.ScreenWidth = int.Parse(size[0]);
					options.ScreenHeight = int.Parse(size[1]);
					i++;
					break;
				case "--edition": edition = value; i++; break;
				case "--data": options.DataFolder = value; i++; break;
				default: Console.WriteLine(Usage); return args[i] == "--help" ? 0 : 2;
			}
		}
		// The player process ends on quit as Unity's does, even with the connection's receive thread still running.
		int result = Run(options, edition);
		Environment.Exit(result);
		return result;
	}

	/// <summary>Registers the manifest and the scene table, then runs the player.</summary>
	public static int Run(PlayerOptions options, string edition)
	{
		var manifest = new GameObject("ProjectManifest");
		manifest.AddComponent<ProjectManifest>().Version = edition;
		Player.AddResource("ProjectManifest", manifest);
		// The MoodMe plug-in's prefab, which the facial-expression graph page instantiates: Canvas/UI/Emotions Panel as the page finds them.
		var moodMe = new GameObject("MoodMe", typeof(MoodMe.CameraManager), typeof(MoodMe.EmotionsManager));
		var moodMeCanvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
		moodMeCanvas.transform.SetParent(moodMe.transform);
		var moodMeUI = new GameObject("UI", typeof(RectTransform));
		moodMeUI.transform.SetParent(moodMeCanvas.transform);
		new GameObject("Emotions Panel", typeof(RectTransform), typeof(MoodMe.GetLastEmotion)).transform.SetParent(moodMeUI.transform);
		Player.AddResource("MoodMe", moodMe);
		// The scrollable lists' arrows, from the "default" bundle: a list's rows are 1.5 times their height, so blanks a line of text high leave the rows room for the entries.
		foreach (var arrow in new[] { "arrow_up", "arrow_down" })
			Player.AddResource("default/gui/" + arrow, new Texture2D(16, 16) { name = arrow });

		Player.AddScene("Connect", () =>
		{
			var connection = new GameObject("ServerConnection");
			connection.AddComponent<ServerConnect>().renreTor = connection.AddComponent<SVClient>();
			new GameObject("ConnectGUI").AddComponent<ConnectGUI>();
			new GameObject("ScreenCapture").AddComponent<ScreenCapture>(); // the P-key capture; keeps itself across scenes
		});
		Player.AddScene("MainMenu", () => new GameObject("MainMenuLayout").AddComponent<MainMenuLayout>());
		Player.AddScene("Coach", () => CoachScene(false));
		Player.AddScene("CoachNew", () => CoachScene(false));
		Player.AddScene("CoachEase", () => CoachScene(false));
		Player.AddScene("SingleLevelCoach", () => CoachScene(true));
		Player.AddScene("StroopTest", () =>
		{
			GuiLayer();
			GraphPlaceholders(new GameObject("StroopTestLayout").AddComponent<StroopTestLayout>());
		});
		Player.AddScene("Coordinate", MouseGameScene);
		Player.AddScene("GraphTraining", () => GraphTrainingScene());
		Player.AddScene("FeedbackCalibration", () => GraphTrainingScene().CalibrationScreenMode = true);
		Player.AddScene("FeedbackEmptyPage", () => GraphTrainingScene().EmptyPageScreenMode = true);
		Player.AddScene("SenseOfSafety", () =>
		{
			GuiLayoutRoot();
			var sense = new GameObject("SenseOfSafetyLayout").AddComponent<SenseOfSafetyLayout>();
			GraphPlaceholders(sense);
			sense.hrvSlider = HrvSliderPlaceholder("HRV Slider");
			sense.sliderGraph = HrvSliderPlaceholder("Sense Of Safety Slider");
		});
		// The environment items of the catalog (Game.Open -> LoadingScreen.LoadLevel(item name)).
		// Valley is a terrain scene: TerrainFeedback is the only controller src holds for it.
		Player.AddScene("Valley", () =>
		{
			EnvironmentScene().gameObject.AddComponent<TerrainFeedback>();
			new GameObject("Terrain").AddComponent<Terrain>();
		});
		Player.AddScene("Petals of Light", () => EnvironmentScene());
		Player.AddScene("Neurons", () => EnvironmentScene());
		// The scene of the built-in environment sets (LevelManager.LoadEnvironment): its switcher moves on to the set's next entry.
		Player.AddScene("OldParticleSystem", () => EnvironmentScene().gameObject.AddComponent<EnvironmentSwitcher>());
		return Player.Run(options);
	}

	/// <summary>/GUI Layout with its Main Background and Line Graphs (the graph pages' parent).</summary>
	static void GuiLayoutRoot()
	{
		new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.AddComponent<TeldeTix.Compat.UnityEngine.GUILayer>();
		var gui = new GameObject("GUI Layout");
		new GameObject("Main Background").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>().transform.parent = gui.transform;
		new GameObject("Line Graphs").transform.parent = gui.transform;
	}

	/// <summary>The graph-training scene; the bottom graphs, numbers and HRV slider stand for its inspector wiring.</summary>
	static GraphTrainingLayout GraphTrainingScene()
	{
		GuiLayoutRoot();
		var layout = new GameObject("GraphTrainingLayout").AddComponent<GraphTrainingLayout>();
		layout.bottomGraphBackground = new GameObject("Bottom Graph Background").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		layout.bottomGraphGrid = new GameObject("Line Graph Grid").AddComponent<LineGraphGrid>();
		layout.bottomGraphHR = BottomLine("HR Line Graph", ServerData.LinkProperty.HEART_RATE, ServerData.LinkProperty.HEART_RATE_ERROR);
		layout.bottomGraphPacer = BottomLine("Pacer Line Graph", ServerData.LinkProperty.BREATH_PACER, ServerData.LinkProperty.MAX);
		layout.bottomGraphRealPacer = BottomLine("Real Pacer Line Graph", ServerData.LinkProperty.BREATH_PACER_REAL, ServerData.LinkProperty.BREATH_PACER_REAL_ERROR);
		layout.numbersBackground = new GameObject("Numbers Background").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		layout.numbersHRUnitsText = new GameObject("HR Units Text").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		layout.numbersPacerUnitsText = new GameObject("Pacer Units Text").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		layout.tabBGTex = new GameObject("Tab Background").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		layout.hrvSlider = HrvSliderPlaceholder("HRV Slider");
		return layout;
	}

	static LineGraph BottomLine(string name, ServerData.LinkProperty linkProp, ServerData.LinkProperty errorLinkProp)
	{
		var graph = new GameObject(name).AddComponent<LineGraph>();
		graph.linkProp = linkProp;
		graph.errorLinkProp = errorLinkProp;
		return graph;
	}

	static SliderGraph HrvSliderPlaceholder(string name)
	{
		var slider = new GameObject(name).AddComponent<SliderGraph>();
		slider.hrvBackground = slider.gameObject.AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		slider.hrvBar = new GameObject("HRV Bar").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		slider.hrvBar.texture = new Texture2D(256, 32);
		slider.hrvDot = new GameObject("HRV Dot").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		slider.hrvDot.texture = new Texture2D(32, 32);
		slider.hrvMin = new GameObject("HRV Min").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		slider.hrvMax = new GameObject("HRV Max").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		slider.hrvAverage = new GameObject("HRV Average").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		slider.hrvSessionTime = new GameObject("HRV Session Time").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		slider.sessionTimeRemain = new GameObject("Session Time Remain").AddComponent<TeldeTix.Compat.UnityEngine.GUIText>();
		slider.linkProp = ServerData.LinkProperty.HRV;
		return slider;
	}

	/// <summary>A coach scene: GraphLayout with PageNav, PulseAudio and AudioPlayer on one object, and the main background.</summary>
	static void CoachScene(bool singleSection)
	{
		GuiLayer();
		var layout = new GameObject("GraphLayout");
		GraphPlaceholders(layout.AddComponent<GraphLayout>());
		layout.AddComponent<PageNav>().SingleSectionMode = singleSection;
		layout.AddComponent<PulseAudio>();
		layout.AddComponent<AudioPlayer>();
		var background = new GameObject("Main Background");
		background.transform.parent = new GameObject("Texture Objects").transform;
		background.AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		// The spoon that the spoon-bending pages find by name and bend through its animation.
		var visibility = new GameObject("SpoonVisibility");
		visibility.transform.parent = new GameObject("Spoon Folder").transform;
		var spoon = new GameObject("Spoon", typeof(SpoonBending));
		spoon.transform.parent = visibility.transform;
		spoon.AddComponent<Animation>().clip = new AnimationClip { name = "Spoon Bend" };
		// The custom-workshop page's media: AVPro player and its video rect, the two web views, the music source.
		var media = new GameObject("MediaParent").transform;
		new GameObject("MediaPlayer", typeof(RenderHeads.Media.AVProVideo.MediaPlayer)).transform.parent = media;
		new GameObject("VideoTransform", typeof(RectTransform)).transform.parent = media;
		// The web views start hidden: the page that shows one hooks its script messages before it starts.
		foreach (var view in new[] { "WebViewTransform", "LeftWebViewTransform" })
		{
			var webView = new GameObject(view, typeof(RectTransform), typeof(Vuplex.WebView.CanvasWebViewPrefab));
			webView.transform.parent = media;
			webView.SetActive(false);
		}
		new GameObject("Music", typeof(AudioSource)).transform.parent = media;
	}

	/// <summary>The main camera with the GUILayer that draws the GUITexture and GUIText objects.</summary>
	static void GuiLayer()
	{
		new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.AddComponent<TeldeTix.Compat.UnityEngine.GUILayer>();
	}

	/// <summary>Blank placeholders for the graph fields a GraphLayoutBase scene wires in the inspector.</summary>
	static void GraphPlaceholders(GraphLayoutBase layout)
	{
		layout.graphBackground = new GameObject("Graph Background").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		layout.numbersBackground = new GameObject("Numbers Background").AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		var grid = new GameObject("Line Graph Grid");
		layout.graphGrid = grid.AddComponent<LineGraphGrid>();
		layout.graphHR = grid.AddComponent<LineGraph>();
		layout.graphPacer = grid.AddComponent<LineGraph>();
		layout.hrvSlider = HrvSliderPlaceholder("HRV Slider");
		layout.sclSlider = HrvSliderPlaceholder("SCL Slider");
	}

	/// <summary>The mouse game: a sprite that drifts away from the object following the mouse, under the main camera.</summary>
	static void MouseGameScene()
	{
		// A 2D scene: an orthographic view 10 units high; the avoider's kinematic body runs into the pointer and the walls (triggers).
		new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>().orthographic = true;
		var mouse = new GameObject("Mouse", typeof(BoxCollider2D));
		mouse.AddComponent<MiniGameAttachToMouse>();
		var avoid = new GameObject("Avoider", typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(Rigidbody2D)).AddComponent<MiniGameAvoid>();
		avoid.GetComponent<Rigidbody2D>().isKinematic = true;
		avoid.objectToAvoid = mouse.transform;
		avoid.timerText = new GameObject("Timer Text").AddComponent<UnityEngine.UI.Text>();
		avoid.historyText = new GameObject("History Text").AddComponent<UnityEngine.UI.Text>();
		avoid.hitSound = avoid.gameObject.AddComponent<AudioSource>();
		avoid.leftCollider = new GameObject("Left Wall").AddComponent<BoxCollider2D>();
		avoid.rightCollider = new GameObject("Right Wall").AddComponent<BoxCollider2D>();
		avoid.leftCollider.transform.position = new Vector3(-9, 0, 0);
		avoid.rightCollider.transform.position = new Vector3(9, 0, 0);
		avoid.leftCollider.isTrigger = avoid.rightCollider.isTrigger = mouse.GetComponent<BoxCollider2D>().isTrigger = true;
	}

	/// <summary>
	/// An environment scene: the main camera and the Feedback object with blank placeholders for
	/// the lights, engine sound, flares and particle emitters its inspector wires.
	/// </summary>
	static Feedback EnvironmentScene()
	{
		var camera = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.GetComponent<Camera>();
		var feedback = new GameObject("Feedback").AddComponent<Feedback>();
		feedback.camera = camera;
		feedback.engine = feedback.gameObject.AddComponent<AudioSource>();
		feedback.light1 = new GameObject("Light 1").AddComponent<Light>();
		feedback.flare1 = feedback.light1.gameObject.AddComponent<LensFlare>();
		feedback.playgroundParticles1 = new GameObject("Particle Playground System").AddComponent<ParticlePlayground.PlaygroundParticlesC>();
		return feedback;
	}
}
