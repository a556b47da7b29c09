/*
 * Keeps one persistent Unity component that connects to a server on the local machine through the
 * shared SVClient, authenticates, and then reads incoming data on a background thread while the
 * main loop parses the packets. After OnGUI has drawn the splash screen once, DoUpdate calls
 * ConnectServer. ConnectServer runs Authenticate, which receives and parses packets on the main
 * thread until the client is authenticated with a complete working directory or is disconnected.
 * Only then does it start the receive thread. That thread and the main thread share
 * xmlPacketAssemblerLock, which both pass into the client's receive and parse calls, and the
 * workerThreadNeedsQuitting flag. OnGUI also draws the splash screen, a build date and a debug
 * panel for connecting and showing measurement values.
 */
using System;
using System.Threading;
using System.Globalization;
using UnityEngine;
using System.Reflection;
using TeldeTix.Biofeedback;

public class ServerConnect : MonoBehaviour {
	// Fields

	public static ServerConnect instance;

	/// <summary>
	/// Set from SVClient.instance on the first DoUpdate after the splash screen has been shown.
	/// </summary>
	public SVClient renreTor;

	
	/// <summary>
	/// Indexed by statIdx. The code here only sets statIdx to 0, 1 or 2.
	/// </summary>
	private string[] statusMessage =	{
											"Disconnected",
											"Connected",
											"Authenticated",
											"On",
											"Off"
										};

	public bool goToUserWhenConnected = true;

	public bool showUI = true;
	/// <summary>
	/// As set by ConnectServer: 0 means disconnected, 1 connected, and 2 authenticated.
	/// </summary>
	private short statIdx;
	private bool showSplashScreen = true;

	private Thread rcvDataThread;

	protected bool bResourcesAreLoaded;


	/// <summary>
	/// Passed to both SVClient.ReceiveData on the worker thread and ParseIncomingXMLPackets on the
	/// main thread, so both sides use one lock.
	/// </summary>
	private readonly object xmlPacketAssemblerLock = new object();
	/// <summary>
	/// Setting this to 1 asks the worker to stop. The worker reads it with Interlocked.Exchange,
	/// which also resets it to 0, so each request is used up once.
	/// </summary>
	private int workerThreadNeedsQuitting;

	private Texture LoadingImage;

	private bool splashScreenShown;
	private bool startedServerConnect;

	private Texture backgroundTexture;
	private GUIStyle buildDateStyle;

	private VersionNumber versionNumber;
	private int screenWidth;
	private int screenHeight;

	public const int StandardScreenWidth = 1920;
	public const int StandardScreenHeight = 1080;



	// Initialization and Destruction

	void Start () {
		// The debug UI stays hidden until DoUpdate sees that resources have loaded.
		this.showUI = false;
		this.LoadingImage = (Texture)Resources.Load ("gui/opening_screen_logo");
		if (this.versionNumber != null) {
			this.versionNumber.BaseHeight = 10;
			this.versionNumber.TargetLogo = this.LoadingImage;
			this.versionNumber.TargetLogoCoordX = 273;
			this.versionNumber.TargetLogoCoordY = 68;
			this.versionNumber.TextColor = new Color32(96,96,96,205);
			this.versionNumber.MinFontSize = 12;
		}
		this.backgroundTexture = (Texture)Resources.Load("gui/white");
		this.buildDateStyle = new GUIStyle();
		this.buildDateStyle.font = (Font)Resources.Load("Fonts/DIN 10");

		// On the Windows player, WindowMod is told to hold back window restoring. DoUpdate
		// releases it once resources are loaded and the client is connected.
		if (Application.platform == RuntimePlatform.WindowsPlayer && WindowMod.Instance != null) {
			WindowMod.Instance.WaitWindowRestoringOnStart(true);
		}
	}

	void Awake() {
		// Only one instance survives scene loads. A later copy destroys itself before it creates
		// any thread.
		if (instance != null) {
			Debug.Log("Destroying duplicate ServerConnect");
			Destroy(this);
			Destroy(this.gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad(this);
		// The thread is created here but not started. ReceiveData(true) starts it after a
		// successful authentication.
		this.rcvDataThread = new Thread(ReceiveDataRoutine);
	}

	private void OnApplicationQuit() {
		// If a QuitHandler reports that quitting is not allowed, the disconnect is skipped.
		if (Singleton<QuitHandler>.Instance != null && !Singleton<QuitHandler>.Instance.CanQuit) {
			return;
		}

		if (SVClient.ShutdownStage == SVClient.Shutdown.Stage.Termination) {
			this.DisconnectServer();
		}
	}
	
	private void ReceiveDataRoutine() {
		// The culture is fixed to en-US so that number formatting on this thread does not depend
		// on the machine's locale.
		Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", true);

		// The loop runs while no stop has been requested and the client is still connected.
		while ((Interlocked.Exchange(ref this.workerThreadNeedsQuitting, 0) == 0) && this.renreTor.IsConnected()) {
			if (this.renreTor.ReceiveData (this.xmlPacketAssemblerLock) == false) {
				// A failed receive is turned into a quit packet, posted under the same lock.
				this.renreTor.XMLPostQuitPacket (this.xmlPacketAssemblerLock);
			}
		}
	}

	private void ReceiveData(bool recv) {
		// A Thread can only be started from its Unstarted state. A call with recv false signals a
		// running worker and waits for it.
		if (recv && this.rcvDataThread != null && (this.rcvDataThread.ThreadState & ThreadState.Unstarted) != 0) {
			this.rcvDataThread.Start();
		} else if (this.rcvDataThread != null && this.rcvDataThread.IsAlive) {
			Interlocked.Exchange(ref this.workerThreadNeedsQuitting, 1);
			// The wait is capped at 1000 ms, so the thread may still be running when this returns.
			this.rcvDataThread.Join(1000);
		}
	}

	void FixedUpdate() {
		DoUpdate();
	}

	/// <summary>
	/// FixedUpdate stops running while Time.timeScale is 0, so Update takes over only then. At any
	/// other scale it returns early, so DoUpdate does not run twice.
	/// </summary>
	void Update () {
		if(Time.timeScale != 0) {
			return;
		}	
		DoUpdate();
	}
	void DoUpdate () {
		// The connect waits until OnGUI has drawn the splash at least once, so the splash is on
		// screen during the blocking connect and authenticate.
		if (!this.startedServerConnect && this.splashScreenShown == true) {
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", true);
			this.renreTor = SVClient.instance;
			if (this.renreTor.IsConnected() == false) {
				this.ConnectServer ();
				this.startedServerConnect = true;
			}
		}
		// The splash is hidden once a scene other than index 0 has loaded.
		if (this.showSplashScreen && Application.loadedLevel != 0) {
			this.showSplashScreen = false;
		}

		// This is a one-time switch: resources loading turns the debug UI on.
		if (this.bResourcesAreLoaded == false &&  TeldeTix.Resources.Loaded == true) {
			this.bResourcesAreLoaded = true;
			this.showUI = true;
		}
		
		if (this.bResourcesAreLoaded && this.renreTor.IsConnected()) {
			
			if (Application.platform == RuntimePlatform.WindowsPlayer && WindowMod.Instance != null) {
				// The window is released unless this is the AdvancedGraphing version and the
				// client has not set mAdvancedGraphing.
				if(TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.AdvancedGraphing || this.renreTor.mAdvancedGraphing){
					WindowMod.Instance.WaitWindowRestoringOnStart(false);
				}
			}
				
			// Packets gathered by the worker thread are parsed here on the main thread, under the
			// shared lock.
			this.renreTor.ParseIncomingXMLPackets(this.xmlPacketAssemblerLock);
		}
	}

	
	// Public Methods

	public bool IsConnected() {
		// True for the connected and authenticated states, 1 and 2.
		if(this.statIdx > 0) return true;
		return false;
	}

	void ConnectServer(){
		Debug.Log ("ConnectServer");
		// The connection goes to port 20204 on the loopback address. Authenticate runs only if
		// EstablishConnection succeeds.
		if(this.renreTor.EstablishConnection("127.0.0.1", 20204)){
			Authenticate();
		}
		// statIdx is set from the client's state after the attempt: 2 if authenticated, 1 if only
		// connected, 0 otherwise.
		if (this.renreTor.IsAuth()){
			this.statIdx = (short)(2);
		} else if (this.renreTor.IsConnected()){
			this.statIdx = (short)(1);
		} else {
			this.statIdx = (short)(0);
		}
	}

	void DisconnectServer(){
		if(SVClient.instance != null && SVClient.instance.IsConnected()){
			// The order matters: measurement data is turned off while the link is still up, then
			// the worker is stopped, and only then is the connection closed.
			this.renreTor.RequestMeasurementData(false);
		}
		this.ReceiveData(false);
		if(SVClient.instance != null && SVClient.instance.IsConnected()){
			this.renreTor.Close();
		}
		this.statIdx = (short)(0);
		
	}

	/// <summary>
	/// Draws fixed labels for five ServerData values, then the names and the current values of the
	/// non-spectral measurements in the client's registry, in separate columns.
	/// </summary>
	void ViewData(){
		GUI.BeginGroup(new Rect(20, 100, 400, 280));
		GUI.Box(new Rect (0,0,400,280), "Measurements");
		GUILayout.BeginArea (new Rect (20, 20, 400, 200));
		GUILayout.BeginHorizontal ();
		GUILayout.BeginVertical ();
		GUILayout.Label ("ECG: ");
		GUILayout.Label ("HEART_RATE: ");
		GUILayout.Label ("ABS_HEART_RATE: ");
		GUILayout.Label ("HRV: ");
		GUILayout.Label ("BREATH_PACER: ");
		GUILayout.EndVertical ();
		GUILayout.BeginVertical ();
		GUILayout.Label (ServerData.linkProperty[(int)ServerData.LinkProperty.ECG].ToString());
		GUILayout.Label (ServerData.linkProperty[(int)ServerData.LinkProperty.HEART_RATE].ToString());
		GUILayout.Label (ServerData.linkProperty[(int)ServerData.LinkProperty.ABS_HEART_RATE].ToString());
		GUILayout.Label (ServerData.linkProperty[(int)ServerData.LinkProperty.HRV].ToString());
		GUILayout.Label (ServerData.linkProperty[(int)ServerData.LinkProperty.BREATH_PACER].ToString());
		GUILayout.EndVertical ();
		GUILayout.BeginVertical();
		IMeasurementRegistry registry = this.renreTor;
		foreach (Measurement measurement in registry) {
			if (measurement.IsSpectral == false) {
				GUILayout.Label(measurement.Name);
			}
		}
		GUILayout.EndVertical();
		GUILayout.BeginVertical();
		foreach (Measurement measurement in registry) {
			TeldeTix.Data.IDataChannel dataChannel = this.renreTor.GenericDevice.GetDataChannel(measurement.Id);
			if (dataChannel != null && measurement.IsSpectral == false) {
				if (dataChannel.Value.IsSet) {
					GUILayout.Label(dataChannel.Value.Get(0.0f).ToString());
				}
			}
		}
		GUILayout.EndVertical();
		GUILayout.EndHorizontal ();
		GUILayout.EndArea ();
		GUI.EndGroup();
	}

	void Authenticate(){
		bool done = false;
		// This is a blocking loop on the main thread. It passes a null lock because the receive
		// thread has not started yet.
		while(done == false && renreTor.IsConnected()){
			if (renreTor.ReceiveData (null) == false) {
				renreTor.XMLPostQuitPacket (null);
			}
			// The inner loop keeps parsing while the call returns 1, and checks after each packet
			// whether authentication is finished or the link is gone.
			while (renreTor.ParseIncomingXMLPackets (1, null) == 1) {
				done = renreTor.IsConnected() == false || (renreTor.IsAuth () && renreTor.SVGetWorkingDirectory().IsComplete);
				if(done) break;
			}
		}
		// Resources are enabled and the worker thread is started only when the client is both
		// authenticated and has a complete working directory.
		if(renreTor.IsAuth()){
			if (renreTor.SVGetWorkingDirectory().IsComplete) {
				TeldeTix.Resources.Enabled = true;
				this.ReceiveData(true);
			}
		}
	}
	void OnGUI(){
		if(this.showSplashScreen){
			Vector2 sizeOfLoadingImage = new Vector2(this.LoadingImage.width, this.LoadingImage.height);

			// The logo is scaled up only when the screen is larger than 1920x1080 in both
			// dimensions, and it uses the smaller ratio. For 3840x1600 the ratios are 2.0 and
			// about 1.48, so the scale is 1.48.
			if (Screen.width > StandardScreenWidth && Screen.height > StandardScreenHeight) {
				Vector2 ratio = new Vector2(Screen.width / (float)StandardScreenWidth, Screen.height / (float)StandardScreenHeight);
				float scaleCoeff = Mathf.Min(ratio.x, ratio.y);

				sizeOfLoadingImage.x = Mathf.Round(sizeOfLoadingImage.x * scaleCoeff);
				sizeOfLoadingImage.y = Mathf.Round(sizeOfLoadingImage.y * scaleCoeff);
			}

			Rect loadingScreenRect;
			// A logo larger than the screen fills the whole screen from the origin. Otherwise it
			// is centred.
			if (sizeOfLoadingImage.x > Screen.width || sizeOfLoadingImage.y > Screen.height) {
				loadingScreenRect = new Rect { width = Screen.width, height = Screen.height };
			} else {
				loadingScreenRect = new Rect(Screen.width / 2 - sizeOfLoadingImage.x / 2, Screen.height / 2 - sizeOfLoadingImage.y / 2, sizeOfLoadingImage.x, sizeOfLoadingImage.y);
			}

			// The rect for versionNumber is updated only when the resolution changes.
			if (this.screenWidth != Screen.width || this.screenHeight != Screen.height) {
				this.screenWidth = Screen.width;
				this.screenHeight = Screen.height;
				
				if (this.versionNumber != null) {
					this.versionNumber.TargetLogoRect = loadingScreenRect;
				}
			}
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), this.backgroundTexture, ScaleMode.ScaleAndCrop, false);
			GUI.DrawTexture (loadingScreenRect, this.LoadingImage, ScaleMode.ScaleToFit, false);
			
			if (this.versionNumber != null){
				this.versionNumber.Render();
			}
			
			// This flag unblocks the first connection attempt in DoUpdate.
			this.splashScreenShown = true;
			GUI.color = new Color(0, 0, 0, 0.25f);
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			DateTime startDate = new DateTime (2000, 1, 1, 0, 0, 0); 
			// The build date comes from the assembly version: Build counts days and Revision times
			// two counts seconds, both after the start date. For example, Build 100 and Revision
			// 1800 give 100 days and 3600 seconds.
			TimeSpan timeToAdd = new TimeSpan (version.Build * 1, 0, 0, version.Revision * 2);
			DateTime buildDate = startDate.Add (timeToAdd);

			GUI.Label(new Rect(0, Screen.height - 14, 200, 30), "  Build Date: " + buildDate.ToShortDateString(), this.buildDateStyle); 
			GUI.color = new Color(1, 1, 1, 1);
		}
		// This check runs every frame. While connected, statIdx is set to 1 and the debug panel is
		// hidden. While disconnected, the worker is stopped and the client is closed.
		if (this.renreTor.IsConnected()) {
			this.statIdx = 1;
			if (this.showUI) {
				this.showUI = false;
			}
		} else {
			this.ReceiveData(false);
			this.renreTor.Close();
			this.statIdx = 0;
		}
		if(this.showUI){
			if(this.statIdx == 1) {
				if (GUI.Button(new Rect(20,40,80,20), "Disconnect")) {
					this.DisconnectServer();
				}
			} else {
				if (GUI.Button(new Rect(20,40,80,20), "Connect")) {
					this.ConnectServer();
				}

				// This opens the section the client has queued for after authentication, or user
				// selection if none is queued.
				if (GUI.Button (new Rect(120, 40, 160, 20), "Skip Server Connection")) {
					this.showUI = false;
					if (this.renreTor.sectionToOpenAfterAuthentification != Nav.Section.Unknown) {
						Nav.instance.OpenSection (this.renreTor.sectionToOpenAfterAuthentification);
					} else {
						Nav.instance.OpenSection(Nav.Section.ChooseUser);
                    }
                }

			}
			GUI.Label(new Rect(20,70,140,20), this.statusMessage[this.statIdx]);
			this.ViewData();
		}
	}
}
