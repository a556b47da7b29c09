/*
 * Drives a multi-step breathing lesson as a state machine over the Section enum held in section:
 * an introduction, pursed lip, abdominal and paced technique sections, a timed practice, and a
 * chain of yes/no self-checks with review sections for "No" answers. NavNext and NavPrev handle
 * the nav buttons, PassOnGUIPage handles dialog answers, and PassUpdate runs the practice
 * countdown; each changes section and sets guiNeedsLayout, while LayoutPage calls SetSection to
 * fill in title, text, image, graphs and button states for the current section. prevSection
 * records which section led into the practice, so the matching check follows it. InitPage must run
 * first, since it fetches the breathing demo and creates the dialog and the Timer object that the
 * other methods use, and CleanupPage pauses the demo, stops the server session and destroys the
 * timer object.
 */
using UnityEngine;

public class PageBreathing : PageBase
{
	/// <summary>
	/// Steps of the lesson, parsed by name in the string constructor. Unknown marks a section that
	/// has not been chosen: InitPage turns it into Intro, it is the starting value of prevSection,
	/// and no case of SetSection handles it.
	/// </summary>
	protected enum Section 
	{ 
		Intro = 0,
		PursedLip,
		PursedLipDetail,
		Abdominal,
		AbdominalDetail,
		Paced,
		PacedDetail, 
		AbdominalCheck, 
		PursedLipCheck, 
		HyperventilationCheck,
		PacedCheckLoopA, 
		PacedCheckLoopB, 
		BreatheWithVideo, 
		Hyperventilation,
		BreathingTest,
		BreathingTestIntro,
		Unknown, 
	};

	private BreathingDemo breathingDemo;
	/// <summary>
	/// Captured from GraphLayoutImpl.instance when the page object is constructed, so that instance
	/// must already exist then; other methods read GraphLayoutImpl.instance.PageNav afresh.
	/// </summary>
	private PageNav pageNav = GraphLayoutImpl.instance.PageNav;
	/// <summary>
	/// True while the practice countdown is running. PassUpdate sets it when BreathingTest is first
	/// seen and clears it when the timer finishes; the review sections and NavPrev clear it when
	/// they stop the timer.
	/// </summary>
	private bool testing = false;
	/// <summary>
	/// The section that was current before the latest dialog answer or before entering
	/// BreathingTestIntro. After the practice it selects which check comes next (for example
	/// AbdominalDetail leads to AbdominalCheck), and review sections return to it on NavPrev.
	/// </summary>
	private Section prevSection;

	/// <summary>
	/// Practice length in seconds, scaled by SVClient.TIME_SCALE: a scale of 1 gives 120 seconds, a
	/// scale of 4 would give 30.
	/// </summary>
	private float testTime = 120f / SVClient.TIME_SCALE;

	/// <summary>
	/// Constructor function for the breathing pages. What information is included
	/// depends on the string passed to the constructor.
	/// </summary>
	public PageBreathing() :base()
	{
	}

	/// <summary>
	/// Selects the starting section by its enum name, for example "Paced". System.Enum.Parse is
	/// case-sensitive here and throws for a name not in Section or for null; InitPage keeps this
	/// choice because it only replaces Unknown.
	/// </summary>
	public PageBreathing(string _section)
	{
		section = (Section)System.Enum.Parse(typeof(Section), _section );
	}
	
	private string captionText;
	private Rect captionRect;
	private GUIStyle captionStyle;
	private Rect detailButtonRect;
	private float buttonSpacing;
	
	/// <summary>
	/// Yes/No dialog reused by every check section; SetSection re-initialises it with each
	/// question, and PassOnGUIPage polls it on each GUI pass for the answer.
	/// </summary>
	private DialogWindow questionDlg;

	/// <summary>
	/// How the page was opened; only the Intro case of SetSection reads it.
	/// </summary>
	private PageNav.InitBy init;


	/// <summary>
	/// Rectangle for the practice animation, recomputed in the BreathingTestIntro and BreathingTest
	/// cases before it is given to the demo there.
	/// </summary>
	private Rect animRect = new Rect(10,10,10,10);
	/// <summary>
	/// animPercentX and animPercentY are the width and height fractions of mainContentRect given to
	/// Calc.SizeRectInRect, with animRatio passed along when sizing the practice animation;
	/// animPercentY also sets the demo height in LayoutPage.
	/// </summary>
	private float animPercentY = 0.8f;
	private float animPercentX = 1f;
	private float animRatio = 1.26f;
	/// <summary>
	/// Guards AnimInit so the demo is initialised and started at most once per page object;
	/// CleanupPage pauses the demo only if this is set.
	/// </summary>
	private bool breathingInit = false;

	/// <summary>
	/// Subtype sent with the Techniques session type when InitPage starts a server session.
	/// </summary>
	protected string sessionSubtype = "Breathing";
	private Section section = Section.Unknown;

	
	/// <summary>
	/// Handles setting up the layout for all breathing graphs and pages
	/// </summary>
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
	{
		breathingDemo = BreathingDemo.Instance();
		init = initBy;
		pGraphLayout = graphLayout;
		
		// Only an unset section is replaced, so a section chosen through the string constructor
		// survives initialisation.
		if(section == Section.Unknown) {
			section = Section.Intro;
		}

		prevSection = Section.Unknown;

		// A fresh dialog for each initialisation; the check sections call Init on it before
		// showing it.
		questionDlg = new DialogWindow();
		
		calcMainImage = true;

		// Starts a server session and marks the user as recording only when a client exists and is
		// connected; CleanupPage uses the same test to stop it.
		if (SVClient.instance != null && SVClient.instance.IsConnected()){
			SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, sessionSubtype);
			SVClient.instance.SVSessionStart();
			ActiveUser.instance.SetRecordingSession(true);
		}

		// Unity components need a GameObject, so the Timer gets its own here; every timer call in
		// this page depends on it, and CleanupPage destroys the object.
		go = new GameObject("Timer");
		go.AddComponent<Timer>();
		timer = go.GetComponent<Timer>();
	}
	
	/// <summary>
	/// Initialises the demo with the user's current seconds per breath and starts playback, once
	/// only; a later change to the breath rate is not applied here again while this page object
	/// lives.
	/// </summary>
	private void AnimInit() {
		if(!breathingInit) {
			breathingDemo.Init(ActiveUser.instance.GetSecondsPerBreath());
			breathingDemo.Play();
			
			breathingInit = true;
		}
	}

	/// <summary>
	/// Lays out the shared navigation and the demo, then lets SetSection apply the current
	/// section's content.
	/// </summary>
	public override void LayoutPage()
	{
		GraphLayoutImpl.instance.PageNav.LayoutAll(textBoxRect, mainContentRect, titleRect, textMargin);
		
		buttonSpacing = WindowLayout.Instance.GetButtonSpacing();
		// Rect is a struct, so this keeps a copy of the next button's position taken right after
		// LayoutAll; sections that shift the next button compute its new x from this copy.
		detailButtonRect = GraphLayoutImpl.instance.PageNav.nextButtonRect;

		// The demo is sized with a width fraction of 1.0 and a height fraction of animPercentY
		// (0.8) of mainContentRect, aligned top-centre using the demo's original proportions, then
		// converted to GUI coordinates.
		Rect breathingDemoRect = Calc.RectToGUI(Calc.SizeRectInRect(mainContentRect, 1.0f, animPercentY, Calc.Align.TopCenter, new Vector2(0, 0),
				breathingDemo.GetOriginalProportions()));
		breathingDemo.SetRect(breathingDemoRect);
		
		// Default title; most sections replace it in SetSection.
		titleText = "Use your breath to smooth your heart rate";
		MainText = "";
		
		
		SetSection();
	}

	/// <summary>
	/// Applies one section's screen: both nav buttons start active and the demo starts in
	/// background rendering, then the matching case overrides text, font, image, graph visibility
	/// and buttons. A section with no case, such as Unknown, keeps only these defaults, and every
	/// call ends by requesting a GUI relayout.
	/// </summary>
	private void SetSection() {
		
		Debug.Log("Open breathing section: " + section);
		
		pageNav.prevButton.active = true;
		pageNav.nextButton.active = true;

		breathingDemo.SetBackgroundRender(true);

		switch(section) {
		case Section.Intro:
			mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_8027005_X");
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			textBoxText = "Breathing is an automatic process we usually don't pay attention to.\n\nWithout trying too hard or changing your natural breathing too much, let's explore a few breathing techniques that will have a smoothing effect on your heart rate.\n\nWhen learning new ways of breathing, many people try too hard to immediately breathe exactly as demonstrated, making their breathing forced and uncomfortable. Instead, you get better results if you let go, melt into the chair, and tune your regular breathing to become peaceful and calm.";

			if(init == PageNav.InitBy.Prev) {
				pageNav.prevButton.active = true;
				pageNav.nextButton.active = true;
			}

			// The hyperventilation attempt counter starts over whenever the intro is shown.
			ActiveUser.instance.hyperventAttempt = 0;

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(false);
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);		
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
			}
			break;
		
		case Section.PursedLip:
			mainImage = TeldeTix.Resources.Load<Texture>("images/pursedLips");
			titleText = "Pursed lip breathing";
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			textBoxText = "Pursed Lip Breathing\n\nBreathe gently without trying too hard. Use your natural rhythms while pursing your lips as if you are blowing out a candle when you exhale.\n\nRelax your lips and breathe gently. Pursing your lips as you breathe out activates a part of your nervous system that lowers your heart rate and helps you relax.\n\nWatch your heart rate graph as you breathe through pursed lips for a few moments.";
			// Moves the next button one button width plus spacing left of its laid-out position;
			// for example x 800, width 100 and spacing 10 give x 690.
			GraphLayoutImpl.instance.PageNav.nextButtonRect.x = detailButtonRect.x - detailButtonRect.width - buttonSpacing;

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(false);
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);		
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
			}
			break;

		case Section.PursedLipDetail:
			mainImage = TeldeTix.Resources.Load<Texture>("images/pursedLips");
			titleText = "Pursed lip breathing review";
			textBoxText = "Since you weren't breathing out as if you were blowing a candle, let's learn more about pursed lip breathing, then try the breathing practice again.\n\nPractice pursed lip breathing right now by imagining that you are blowing out a candle as you gently exhale.\n\nRepeat this cycle for several breaths.\n\nPursed lip breathing sends a signal to the body to relax and is a great way to quickly lower your heart rate and your respiratory rate, turning on your body's relaxation response.\n\nIn addition to helping you relax it causes the tiny air sacs deep in your lungs to more fully expand. This allows more oxygen to enter your bloodstream, thereby improving physical performance.\n\nPursed-lip breathing has long been used in medicine to ease respiratory distress.\n\nClick next to repeat the breathing practice, this time with your focus on pursed lip breathing.";
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			
			// Review sections disable Previous, stop the practice timer, clear testing and pass -1
			// as the remaining session time, so no countdown carries into the next practice.
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = true;
			
			timer.Stop();
			testing = false;

			GraphLayoutImpl.instance.SetSessionTimeRemain(-1);

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
			}
			break;
			
		case Section.Abdominal:
			mainImage = null;
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			titleText = "Abdominal breathing";
			textBoxText = "Abdominal Breathing\n\nPlace your hand over your belly button and watch your hand rise slightly (move away from your body) as you breathe in.\n\nIn the animation to the right, notice how the person's belly expands each time he inhales and contracts each time he exhales.\n\nNow practice abdominal breathing at your own speed for a few moments, without breathing too deeply or trying too hard.\n\nHas the " + TeldeTix.Project.Config.Current.SmoothnessWording + " slider moved at all?";
			GraphLayoutImpl.instance.PageNav.nextButtonRect.x = detailButtonRect.x - detailButtonRect.width - buttonSpacing;
			// The abdominal and paced sections and their reviews show the demo in the foreground;
			// AnimInit starts it the first time one of them is reached.
			AnimInit();
			breathingDemo.SetBackgroundRender(false);

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(false);
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);		
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
			}
			break;
			
		case Section.AbdominalDetail:
			mainImage = null;
			titleText = "Abdominal breathing review";
			textBoxText = "Since you were not satisfied with how much your belly is moving out, lets learn more about abdominal breathing then try again.\n\nPut your attention in the area of your lower abdomen, just below your belly button.\n\nGently let your abdomen relax.\n\nLet your belly round out slightly as you breathe in.\n\nNotice as the tension eases in your upper torso.\n\nNow, with attention at your lower abdomen, let your belly gently pull in as you breathe out.\n\nImagine that your breath is entering and exiting from the area below your belly button.\n\nRepeat the cycle and feel your breath drop low.\n\nClick next to repeat the breathing practice, this time with your focus on abdominal breathing.";
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

			pageNav.prevButton.active = false;
			pageNav.nextButton.active = true;
			
			timer.Stop();
			testing = false;

			GraphLayoutImpl.instance.SetSessionTimeRemain(-1);

			AnimInit();
			breathingDemo.SetBackgroundRender(false);
			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
			}
			break;
			
		case Section.Paced:
			mainImage = null;
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			titleText = "Paced breathing";
			textBoxText = "Paced Breathing\n\nIn the animation to the right, notice how slowly the person is breathing.\n\nHe is adjusting his breathing to the pacer you will now see at the bottom of the screen.\n\nThe pacer is there to help you pace your breathing.\n\nThis style of breathing can help you relax.\n\nThe pacer is easy to use:\nBreathe in when the pacer rises and breathe out as it goes down.\n\nSee if you can use the pacer to breathe at this pace, while still breathing in a calming way.\n\nThe number to the left of the pacer shows the pacer speed.";

			GraphLayoutImpl.instance.PageNav.nextButtonRect.x = detailButtonRect.x - detailButtonRect.width - buttonSpacing;
			AnimInit();
			breathingDemo.SetBackgroundRender(false);

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
				// Paced shows every graph except the heart-rate line and number.
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, false);
				pGraphLayout.ShowElement(GraphLayoutBase.Graph.HRNumber, false);
			}
			break;
		
		case Section.PacedDetail:
			mainImage = null;
			titleText = "Paced breathing detail";
			textBoxText = "More About Paced Breathing\n\nWhen your breath comes with shallow inhalation and rapid exhalation, the rapid respiratory rate sends an alarm signal to the body. The body enters a state of \"fight or flight\", causing stress chemicals to be released into the bloodstream.\n\nWhen you allow the breath to relax, slow, and deepen, you signal to the body that all is well and the \"threat level\" is low.\n\nPacing your breathing, or setting up a deliberate rhythm to the inhale and the exhale, takes your mind off whatever situation you're in and allows you to change your focus to your breath.\n\nInhale slowly, counting to 3; then pause; then exhale slowly, counting to 3. On the next breath, count to 3 for the inhale, but slow your exhale down even more - count to 4. Continue this cycle, slowing down a bit each time.\n\nTry to breathe at a rhythm of 4 for the inhale, and 6 for the exhale.\n\nAllowing a longer exhale than inhale creates a beneficial cascade of physiological changes that include lower blood pressure and lower levels of stress hormones.";
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

			pageNav.prevButton.active = false;
			pageNav.nextButton.active = true;
			
			timer.Stop();
			testing = false;

			GraphLayoutImpl.instance.SetSessionTimeRemain(-1);

			AnimInit();
			breathingDemo.SetBackgroundRender(false);
			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
			}
			break;
			
		case Section.Hyperventilation:
		
			titleText = "Breathing too deeply";
			mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_3463832_XS");
			textBoxText = "If you are feeling light headed, you are probably breathing too deeply or with too much effort.\n\nWhen people are learning to control their breathing they sometimes \"overbreathe,\" or hyperventilate, which actually reduces blood flow to the brain." 
			+ "\n\nExhaling too much carbon dioxide by breathing too quickly or too much can cause symptoms such as light-headedness and shortness of breath.\n\nTo stop these unpleasant feelings, refocus and allow your breath to flow in and out in a relaxed, effortless manner."
			+ "\n\nTry to match your breath rate to the breath pacer at the bottom of the screen without taking really deep breaths. Let your body ease into each breath without effort.";
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = true;
			

			timer.Stop();
			testing = false;

			GraphLayoutImpl.instance.SetSessionTimeRemain(-1);

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
			}
			break;
			
		case Section.BreathingTestIntro:
			mainImage = null;

			MainText = "";
			titleText = "Breathing practice";

			// The practice sections resize the demo with animPercentX, animPercentY and animRatio,
			// replacing the rectangle LayoutPage gave it.
			animRect = Calc.SizeRectInRect(mainContentRect, animPercentX, animPercentY, Calc.Align.TopCenter, new Vector2(0, 0), animRatio, true);			
			breathingDemo.SetRect(animRect);

			AnimInit();

			textBoxText = "In the next exercise you will breathe along with a breathing animation for two minutes, using pursed lip, abdominal and paced breathing all together.\n\nWhile you are practicing this breathing, relax into your chair and think of something positive or that you appreciate to smoothe your heart rate.\n\nBreathe gently and try to combine a natural, relaxed breathing with these techniques.\n\nThere will be a timer above the " + TeldeTix.Project.Config.Current.SmoothnessWording + " slider.\n\nPress next to begin the breathing practice.";


			// In the introduction to the practice the demo renders in the background; in
			// BreathingTest itself it renders in the foreground.
			breathingDemo.SetBackgroundRender(true);
			
			pageNav.nextButton.active = true;
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			pageNav.prevButton.active = true;

			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
			}
			break;
		
		// Entering this section does not start the countdown; PassUpdate sees BreathingTest with
		// testing false and starts the timer.
		case Section.BreathingTest:
			mainImage = null;
			
			MainText = "";
			titleText = "Breathing practice";
			
			animRect = Calc.SizeRectInRect(mainContentRect, animPercentX, animPercentY, Calc.Align.TopCenter, new Vector2(0, 0), animRatio, true);			
			breathingDemo.SetRect(animRect);
			
			AnimInit();
			
			textBoxText = "Breathe along with the animation for two minutes, using pursed lip, abdominal and paced breathing all together.\n\nWhile you are practicing this style of breathing, relax into your chair and think of something positive or that you appreciate to smoothe your heart rate.\n\nBegin to relax and breathe gently and naturally when you use these breathing techniques.\n\nThere is a timer above the " + TeldeTix.Project.Config.Current.SmoothnessWording + " slider.";
			
			
			breathingDemo.SetBackgroundRender(false);
			
			pageNav.nextButton.active = true;
			textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
			pageNav.prevButton.active = true;
			if(pGraphLayout) {
				pGraphLayout.ShowAllElements(true);
			}
			break;
				
		case Section.AbdominalCheck:
			mainImage = null;
			string questionString = "Are you satisfied with how much your belly is moving out each time you breathe in?";
			// Each check section shows its Yes/No question and disables both nav buttons, so only
			// a dialog answer handled in PassOnGUIPage moves on.
			questionDlg.Init(mainContentRect, "Breathing", questionString, true, DialogWindow.Type.YesNo);
			questionDlg.Build();
			questionDlg.ShowWindow(true);
			
			textBoxText = "Let's see how you're doing.";
			
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = false;
			
			MainText = "";
			break;
			
		case Section.PursedLipCheck:
			mainImage = null;
			
			string questionString2 = "Are you breathing out as if you were blowing out a candle (pursed lip breathing)?";
			questionDlg.Init(mainContentRect, "Breathing", questionString2, true, DialogWindow.Type.YesNo);
			questionDlg.Build();
			questionDlg.ShowWindow(true);
			
			textBoxText = "Let's see how you're doing.";
			
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = false;
			
			MainText = "";
			break;
			
		case Section.HyperventilationCheck:
			mainImage = null;
			
			string questionString3 = "Are you feeling even a little light headed?";
			questionDlg.Init(mainContentRect, "Breathing", questionString3, true, DialogWindow.Type.YesNo);
			questionDlg.Build();
			questionDlg.ShowWindow(true);
			
			textBoxText = "Let's see how you're doing.";
			
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = false;
			
			MainText = "";
			break;
		
		case Section.PacedCheckLoopA:
			mainImage = null;
			
			string questionString4 = "Can you breathe this slowly comfortably?";
			questionDlg.Init(mainContentRect, "Breathing", questionString4, true, DialogWindow.Type.YesNo);
			questionDlg.Build();
			questionDlg.ShowWindow(true);
			
			textBoxText = "Let's see how you're doing.";
			
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = false;
			
			MainText = "";
			break;
					
		case Section.PacedCheckLoopB:
			Debug.Log("setting up paced check loop b");			
			
			mainImage = null;
			
			// Without a client the non-clinical question is used, which adds the six-minute
			// duration.
			bool isClinicalVersion = false;
			if (SVClient.instance != null)
			{
				isClinicalVersion = SVClient.instance.IsClinicalVersion;
			}
			
			string questionString5;
			if (isClinicalVersion)
			{
				questionString5 = "Would you feel comfortable breathing slower? If so you can press 'Yes' to determine what breathing rate creates the smoothest heart rate changes for you. This is important for all " + TeldeTix.Project.Config.Current.ProductName + " exercises and games.";
			}
			else
			{
				questionString5 = "Would you feel comfortable breathing slower? If so you can press 'Yes' to determine what breathing rate creates the smoothest heart rate changes for you. This takes 6 minutes altogether and is important for all " + TeldeTix.Project.Config.Current.ProductName + " exercises and games.";
			}
				
			questionDlg.Init(mainContentRect, "Breathing", questionString5, true, DialogWindow.Type.YesNo);
			questionDlg.Build();
			questionDlg.ShowWindow(true);
			
			textBoxText = "Let's see how you're doing.";
			
			pageNav.prevButton.active = false;
			pageNav.nextButton.active = false;
			
			MainText = "";
			break;
			
		// Only the text changes here; NavNext refuses to leave this section.
		case Section.BreatheWithVideo:
			mainImage = null;
			textBoxText = "Try breathing along with this animation for 4 complete breaths.";
			break;
		}
		guiNeedsLayout = true;
	}

	/// <summary>
	/// Runs on each GUI pass: relayout if requested, draw the demo, then act on a dialog answer.
	/// Yes moves AbdominalCheck to PursedLipCheck to HyperventilationCheck to Hyperventilation; No
	/// sends the first two checks to their review sections and HyperventilationCheck to
	/// PacedCheckLoopA, while the two paced checks hand off to another page or the server.
	/// prevSection is set to the answered check before the switch.
	/// </summary>
	public override void PassOnGUIPage()
	{
		
		if(guiNeedsLayout) {
			LayoutGUI();
			guiNeedsLayout = false;
		}
		
		breathingDemo.Render();
		
		DialogWindow.ButtonType button = questionDlg.GUIWindow();
		
		if (button == DialogWindow.ButtonType.Yes)
		{
			guiNeedsLayout = true;
			prevSection = section;

			switch(section) {
			case Section.AbdominalCheck:
				section = Section.PursedLipCheck;
				break;
				
			case Section.PursedLipCheck:
				section = Section.HyperventilationCheck;
				break;
			
			case Section.HyperventilationCheck:
				section =  Section.Hyperventilation;
				break;
				
			case Section.PacedCheckLoopA:
				if (ActiveUser.instance != null) {
					// Under server direction the server picks what follows, so section stays
					// PacedCheckLoopA and no relayout is requested; otherwise, or with no active
					// user, the second paced question follows.
					if (ActiveUser.instance.IsDirectedByServer() && SVClient.instance != null && SVClient.instance.IsConnected()) {
						Debug.Log("pcla requests next section");
						SVClient.instance.SVRequestNextSection();
						guiNeedsLayout = false;
					} else {
						Debug.Log("display paced check loop b");
						section = Section.PacedCheckLoopB;
					}
				} else {
					Debug.Log("pcla setting paced check loop b due to not having an active user");
					section = Section.PacedCheckLoopB;
				}
				break;
				
			case Section.PacedCheckLoopB:
				// Yes to breathing slower sets coach page 25 and opens the Pacer page; section is
				// unchanged, so no relayout is requested.
				ActiveUser.instance.SetCoachPage(25);
				GraphLayoutImpl.instance.PageNav.Open(PageNav.Page.Pacer, PageNav.InitBy.Unknown);
				guiNeedsLayout = false;
				break;

			}
		}
		else if(button == DialogWindow.ButtonType.No)
		{
			guiNeedsLayout = true;
			prevSection = section;

			switch(section) {
			case Section.AbdominalCheck:
				section = Section.AbdominalDetail;
				break;
				
			case Section.PursedLipCheck:
				section = Section.PursedLipDetail;
				break;
				
			case Section.HyperventilationCheck:
				section = Section.PacedCheckLoopA;
				break;

			case Section.PacedCheckLoopA:
				// No to the first paced question opens the SlowBreathing page.
				GraphLayoutImpl.instance.PageNav.Open(PageNav.Page.SlowBreathing, PageNav.InitBy.Next);
				break;
			
			case Section.PacedCheckLoopB:
				// If no optimal breath rate has been found yet, the current seconds per breath is
				// stored as the optimal time and, when connected, sent to the server.
				if(!ActiveUser.instance.IsOptimalBreathRateFound) {
					ActiveUser.instance.OptimalBreathTime = ActiveUser.instance.GetSecondsPerBreath();	
					if(SVClient.instance != null && SVClient.instance.IsConnected()) {
						SVClient.instance.SetBreathTime(ActiveUser.instance.GetSecondsPerBreath(), true);
					}
				}
			
				
				// Then the route onward: a server-directed user asks the server for the next
				// section, a user who came from the main menu has that flag cleared and the
				// MainMenu scene loaded, and anyone else gets coach page 23 and the SpoonBending
				// page.
				if (ActiveUser.instance.IsDirectedByServer()) {
					if (SVClient.instance != null && SVClient.instance.IsConnected()) {
						SVClient.instance.SVRequestNextSection();
					}
				} else if (ActiveUser.instance.IsDirectedFromMMenu()) {
					ActiveUser.instance.SetDirectedFromMMenu(false);			
					Application.LoadLevel("MainMenu");
				} else {
					ActiveUser.instance.SetCoachPage(23);
					GraphLayoutImpl.instance.PageNav.Open(PageNav.Page.SpoonBending, PageNav.InitBy.Unknown);
				}
				guiNeedsLayout = false;
				break;
			}
		}
		
	}
	
	/// <summary>
	/// Countdown component created in InitPage; pGraphLayout may be null, so SetSection checks it
	/// before changing graph visibility.
	/// </summary>
	Timer timer;
	protected GameObject go;
	protected GraphLayoutImpl pGraphLayout;
	
	/// <summary>
	/// Runs every update. The first update in BreathingTest starts a testTime countdown; while it
	/// runs, the remaining seconds go to the session display, and when it ends the section becomes
	/// the check chosen by prevSection. For example, after a first practice reached from Paced the
	/// default case gives AbdominalCheck, while a practice reached from PursedLipDetail gives
	/// PursedLipCheck.
	/// </summary>
	public override void PassUpdate()
	{
		if (section == Section.BreathingTest && !testing) {
			testing = true;
			
			timer.Init(testTime);
			
			timer.Go();
		}
		
		if (testing) {

			GraphLayoutImpl.instance.SetSessionTimeRemain(timer.GetSecondsRemain());

			if (timer.IsFinished()) {
				Debug.Log("timer is finished; prevSection: " + prevSection);
				switch (prevSection) {
				case Section.AbdominalDetail:
					section = Section.AbdominalCheck;
					break;
					
				case Section.PursedLipDetail:
					section = Section.PursedLipCheck;
					break;

				case Section.Hyperventilation:
					section = Section.HyperventilationCheck;
					break;

				default:
					section = Section.AbdominalCheck;
					break;
				}
				guiNeedsLayout = true;
				testing = false;
			}
		}
	}
	
	/// <summary>
	/// Handles Next and returns true when it acted, which also requests a relayout; false tells the
	/// caller Next was refused. The forward path is Intro, PursedLip, Abdominal, Paced,
	/// BreathingTestIntro, BreathingTest; entering BreathingTestIntro records the section left in
	/// prevSection for PassUpdate and the BreathingTest case.
	/// </summary>
	public override bool NavNext() 
	{
		switch (section) {
			case Section.Intro:
				section = Section.PursedLip;
				break;

			case Section.PursedLip:
				section = Section.Abdominal;
				break;

			case Section.PursedLipDetail:
				// When the previous coach section was MuscleRelaxation the server is asked for the
				// next section instead; section is unchanged but true is still returned.
				if (Nav.instance.GetPrevCoachSection() == PageNav.Page.MuscleRelaxation) {
					SVClient.instance.SVRequestNextSection();
				} else {
					prevSection = section;
					section = Section.BreathingTestIntro;
				}
				break;
						
			case Section.Abdominal:
				section = Section.Paced;
				break;
				
			case Section.AbdominalDetail:
				prevSection = section;
				section = Section.BreathingTestIntro;
				break;
				
			case Section.Paced:
				prevSection = section;
				section = Section.BreathingTestIntro;
				break;
				
			case Section.PacedDetail:
				section = prevSection;
				break;
				
			case Section.AbdominalCheck:
				section = Section.PursedLipCheck;
				break;
				
			case Section.PursedLipCheck:
				section = Section.HyperventilationCheck;
				break;
				
			case Section.BreathingTestIntro:
				section = Section.BreathingTest;
				break;
				
			case Section.BreathingTest:
				Debug.Log("prevSection: " + prevSection);
				// Chooses the check for the section that led into the practice; any other
				// prevSection leaves section at BreathingTest.
				switch(prevSection) {
				
				
				case Section.AbdominalDetail:
					section = Section.AbdominalCheck;
					break;
				
				case Section.PursedLipDetail:
					section = Section.PursedLipCheck;
					break;

				
				case Section.Hyperventilation:
					section = Section.HyperventilationCheck;
					break;
				
				
				case Section.Paced:
					section = Section.AbdominalCheck;
					break;
				}
				
				// If the countdown is still running it is jumped to its end, and AbdominalCheck
				// overrides the choice above.
				if (testing) {
					Debug.Log("Ending Timer");
					timer.JumpToEnd();
					section = Section.AbdominalCheck;
				}
				Debug.Log("testing: " + testing);
				break;
				
			case Section.HyperventilationCheck:
				section = Section.PacedCheckLoopA;
				break;

			case Section.Hyperventilation:
				prevSection = section;
				section = Section.BreathingTestIntro;
				break;
			
			case Section.PacedCheckLoopA:
				// do not progress past this page
				return false;
			
			
			case Section.BreatheWithVideo:
				// do not progress past this page
				return false;

			default:
				return false;
		}

		guiNeedsLayout = true;
		return true;
	}
	
	/// <summary>
	/// Handles Previous with the same true/false result as NavNext. Intro, AbdominalCheck and any
	/// section without a case refuse; review sections, Hyperventilation and BreatheWithVideo return
	/// to prevSection; the two practice sections stop the countdown and go back to Paced.
	/// </summary>
	public override bool NavPrev()
	{
		switch (section) {
			case Section.Intro:
				return false;

			case Section.PursedLip:
				section = Section.Intro;
				break;
				
			case Section.PursedLipDetail:
				section = prevSection;
				break;
				
			case Section.Abdominal:
				section = Section.PursedLip;
				break;
				
			case Section.AbdominalDetail:
				section = prevSection;
				break;
				
			case Section.Paced:
				section = Section.Abdominal;
				break;
				
			case Section.PacedDetail:
				section = prevSection;
				break;
				
			case Section.BreathingTest:
				// Stopping the timer and clearing testing keeps PassUpdate from moving on to a
				// check after the user has left the practice.
				timer.Stop();
				testing = false;
				GraphLayoutImpl.instance.SetSessionTimeRemain(-1);

				section = Section.Paced;
				break;
				
			case Section.BreathingTestIntro:
				timer.Stop();
				testing = false;
				GraphLayoutImpl.instance.SetSessionTimeRemain(-1);

				section = Section.Paced;
				break;

			case Section.AbdominalCheck:
				return false;
				
			case Section.PursedLipCheck:
				section = Section.AbdominalCheck;
				break;
				
			case Section.PacedCheckLoopA:
				section = Section.PursedLipCheck;
				break;
				
			case Section.HyperventilationCheck:
				section = Section.PacedCheckLoopA;
				break;
				
			case Section.Hyperventilation:
				section = prevSection;
				break;

			case Section.BreatheWithVideo:
				section = prevSection;
				break;
				

			default:
				return false;
		}
		
		guiNeedsLayout = true;
		return true;
	}

	/// <summary>
	/// Releases what InitPage and AnimInit set up: the demo is paused only if it was started, the
	/// server session is stopped when connected, and the Timer GameObject is destroyed.
	/// </summary>
	public override void CleanupPage()
	{
		base.CleanupPage();
		
		if(breathingInit) {
			breathingDemo.Pause();
		}

		if(SVClient.instance != null && SVClient.instance.IsConnected()) {
				SVClient.instance.SVSessionStop();
				ActiveUser.instance.SetRecordingSession(false);
		}

		Object.Destroy(go);
	}

	/// <summary>
	/// Pauses or resumes the practice countdown only when the enabled state really changes while a
	/// countdown is running and unfinished. For example, during practice setting false pauses the
	/// timer, setting false again does nothing, and setting true resumes it.
	/// </summary>
	public override bool Enabled {
		get {
			return base.Enabled;
		}
		set {
			bool wasEnabled = base.Enabled;
			base.Enabled = value;
			if((base.Enabled != wasEnabled) && (testing && !timer.IsFinished())) {
				if(!base.Enabled) {
					timer.Pause();
				} else {
					timer.Resume();
				}
			}
		}
	}
}
