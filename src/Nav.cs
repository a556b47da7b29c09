/*
 * Tracks which app section is current, keeps a ten-entry history of earlier sections, and opens a
 * section in three steps: it sets frame rate and vsync, records the section, then loads its scene
 * or starts it through Game.Open. OpenSection calls SetCurrentSection, which pushes the outgoing
 * section into the history before replacing it, so GetLastSection returns the section shown before
 * the one just opened. Coach pages are tracked separately as a current and previous pair. All of
 * this state lives on the single static instance.
 */
using System;
using UnityEngine;

/*
Singleton Nav class
*/
public class Nav
{
	/// <summary>
	/// Count takes the value 15, the number of entries before it including Unknown.
	/// </summary>
	public enum Section
	{ 
		Unknown = 0,
		Connect,
		ChooseUser,
		Coach,
		MainMenu,
		MultiSessionReview,
		GraphTraining,
		EmotionDetection,
		SingleLevelCoach,
		ChooseGP8Frequency,
		LastSessionReview,
		StroopTest,
		MouseGame,
        LastSessionReviewBarGraphs,
        SenseOfSafety,
        Count,
	};


    /// <summary>
    /// Created once when the class is initialized; because the constructor is private, this is the
    /// only instance.
    /// </summary>
    public static readonly Nav instance = new Nav( );

	private Nav()
    {
		currentSection = Section.Unknown;
		sectionCoach = PageNav.Page.Unknown;
		prevSectionCoach = PageNav.Page.Unknown;
		
		// historySize is already 10 here because field initializers run before the constructor
		// body. Every slot starts as Unknown, so GetLastSection returns Unknown until the first
		// section change.
		sectionHistory = new Section[ historySize ];
		for ( int i = 0; i < historySize; i++ )
		{
			sectionHistory[ i ] = Section.Unknown;
		}
	}




	public Section GetCurrentSection( )
	{
		return currentSection;
	}


	/*
	/brief  Store the new section and keep the previous one in the history.
	*/
	public void SetCurrentSection( Section theSection )
	{
		Debug.Log( "Changing section from " + currentSection.ToString( ) + " to " + theSection.ToString( ) );

		// The outgoing section goes into the history first; on the very first call it is the
		// Unknown set by the constructor.
		AddToHistory( currentSection );
		currentSection = theSection;
	}


	private void AddToHistory( Section theSection )
	{
		// Moves each entry one slot toward the end and drops the oldest at index historySize-1, so
		// index 0 holds the most recent entry; for example [A,B,...] becomes [C,A,B,...] after
		// adding C.
		for ( int i = historySize-1; i > 0; i-- )
		{
			sectionHistory[ i ] = sectionHistory[ i-1 ];
		}
		sectionHistory[ 0 ] = theSection;
	}


	/// <summary>
	/// Returns the section that was current just before the latest SetCurrentSection call.
	/// </summary>
	public Section GetLastSection( )
	{
		return sectionHistory[ 0 ];
	}


    /// <summary>
    /// Opening the last section calls SetCurrentSection again, so the section being left becomes
    /// the new last section. Two calls in a row therefore return to the starting section, unless
    /// the main menu redirect below returns early.
    /// </summary>
    public void OpenLastSection( )
    {
        OpenSection( GetLastSection( ) );
    }


	/*
	Just load the scene
	*/
	public void OpenSection( Section theSection )
	{

        // Frame pacing is set before anything else: GraphTraining with advanced graphing caps at
        // 15 fps with vsync off, plain GraphTraining syncs on every second vertical blank, and all
        // other sections use vsync 1.
        switch ( theSection )
        {
			case Section.GraphTraining:
				if ( SVClient.instance && SVClient.instance.mAdvancedGraphing )
				{
					Application.targetFrameRate = 15;
					QualitySettings.vSyncCount = 0;
				}
				else
					QualitySettings.vSyncCount = 2;
				break;
			default:
                if ( QualitySettings.vSyncCount != 1 )
                    QualitySettings.vSyncCount = 1;
                break;
        }

        // When the main menu is requested while the sense-of-safety menu is pending, a successful
        // workshop open replaces the main menu, and the current section and history stay
        // unchanged.
        if ( theSection == Section.MainMenu && PageSenseOfSafety.NeedOpenSenseOfSafetyMenu )
        {
            if ( CustomWorkshops.OpenSenseOfSafetyWorkshop( ) )
            {
                return;
            }
        }

        // Recorded before any scene loads, so the history also changes for sections such as
        // Unknown or Count that fall to default and load nothing.
        SetCurrentSection( theSection );

        switch ( theSection )
        {
        case Section.Connect:
            Application.LoadLevel( "Connect" );
            break;

        // ChooseUser, MultiSessionReview, MainMenu, ChooseGP8Frequency and both review sections
        // all load the same MainMenu scene.
        case Section.ChooseUser:
            Application.LoadLevel( "MainMenu" );
            break;

        case Section.Coach:
            // In Ease builds a connected client is told which coach scene is starting before the
            // game opens.
            if ( TeldeTix.Project.Config.CurrentVersion == TeldeTix.Project.Version.Ease && SVClient.instance != null && SVClient.instance.IsConnected( ) )
            {
                SVClient.instance.SVSendCoachStatus( TeldeTix.Project.Config.Current.CoachScene );
            }
            // Coach and GraphTraining start through Game.Open with a runnable struct instead of
            // loading their scene directly.
            Game.Open( new Game.Parameters<Game.IRunnable>( ) { Data = new CoachGame( ), SecondaryScreenAutoOpeningDisabled = true } );
            break;

        case Section.MultiSessionReview:
            Application.LoadLevel( "MainMenu" );
            break;

        case Section.MainMenu:
            Application.LoadLevel( "MainMenu" );
            break;

        case Section.GraphTraining:
            if ( TeldeTix.Project.Config.CurrentVersion == TeldeTix.Project.Version.Ease && SVClient.instance != null && SVClient.instance.IsConnected( ) )
            {
                SVClient.instance.SVSendCoachStatus( "GraphTraining" );
            }
            // The microphone prompt is turned off when advanced graphing is on, and two-person
            // mode is allowed for this section.
            Game.Open( new Game.Parameters<Game.IRunnable>( ) { Data = new GraphTraining(), SecondaryScreenAutoOpeningDisabled = true, MicrophoneAudioPromptDisabled = SVClient.instance.mAdvancedGraphing, TwoPersonModeSupported = true } );
            break;

        case Section.EmotionDetection:
            Application.LoadLevel( "Emotion" );
            break;

        case Section.SingleLevelCoach:
            Application.LoadLevel( "SingleLevelCoach" );
            break;

        case Section.ChooseGP8Frequency:
            Application.LoadLevel( "MainMenu" );
            break;

        case Section.LastSessionReview:
        case Section.LastSessionReviewBarGraphs:
            Application.LoadLevel( "MainMenu" );
            break;

        case Section.StroopTest:
            Application.LoadLevel( "StroopTest" );
            break;

        case Section.MouseGame:
            Application.LoadLevel( "Coordinate" );
            break;
        case Section.SenseOfSafety:
            Application.LoadLevel( "SenseOfSafety" );
            break;
        default:
            break;
        }
    }

    /// <summary>
    /// Runnable that Game.Open starts for the Coach section; CanRun is always true.
    /// </summary>
    struct CoachGame : Game.IRunnable
    {
        public bool CanRun
        {
            get
            {
                return true;
            }
        }

        public void Run( )
        {
            if ( SVClient.instance != null && SVClient.instance.IsConnected( ) )
            {
                // Tells a connected client to ignore zero seconds at the start of the session.
                SVClient.instance.SendIgnoreFirstXSecondsOfSession( 0.0f );
            }

            // The flag is cleared before loading, so the alternative scene is used for one run
            // only; an empty alternative scene name falls back to the regular coach scene.
            if ( ActiveUser.instance.UseAlternativeCoachSceneOnce )
            {
                ActiveUser.instance.UseAlternativeCoachSceneOnce = false;
                if ( string.IsNullOrEmpty( TeldeTix.Project.Config.Current.AlternativeCoachScene ) == false )
                {
                    Application.LoadLevel( TeldeTix.Project.Config.Current.AlternativeCoachScene );
                }
                else
                {
                    Application.LoadLevel( TeldeTix.Project.Config.Current.CoachScene );
                }
            }
            else
            {
                Application.LoadLevel( TeldeTix.Project.Config.Current.CoachScene );
            }
        }

        public override string ToString()
        {
            return "Coach";
        }
    }

    /// <summary>
    /// Runnable for GraphTraining that only loads the GraphTraining scene; CanRun is always true.
    /// </summary>
    struct GraphTraining : Game.IRunnable
    {
        public bool CanRun
        {
            get
            {
                return true;
            }
        }

        public void Run( )
        {
            Application.LoadLevel( "GraphTraining" );
        }

        public override string ToString()
        {
            return "GraphTraining";
        }
    }

    /// <summary>
    /// Moves the current coach page into the previous slot, so only one step of coach page history
    /// is kept.
    /// </summary>
    public void StoreCurrentCoachSection( PageNav.Page thePage )
	{
		prevSectionCoach = sectionCoach;
		sectionCoach = thePage;
	}

    public PageNav.Page GetPrevCoachSection( )
	{
		return prevSectionCoach;
	}

	public PageNav.Page GetCurrentCoachSection( )
	{
		return sectionCoach;
	}

	// Data
	private Section		currentSection;
	private Section[ ]	sectionHistory;
	private PageNav.Page		sectionCoach;
	private PageNav.Page		prevSectionCoach;
	/// <summary>
	/// The constructor sizes sectionHistory from this value, and AddToHistory loops over the same
	/// count, so the two must match.
	/// </summary>
	private int			historySize = 10;
	
}
