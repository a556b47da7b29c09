/*
 * Keeps the state of the one selected user in a single static instance and mirrors it to the
 * SVServer through SVClient.instance, falling back to Unity PlayerPrefs when no user name is set.
 * Most setters compare with the stored value, store the new one, and send a message only when
 * SVClient is connected. The server-side handlers write back with sending turned off, so their
 * changes are not echoed. User flags travel as a packed "name=value|name=value" string that is
 * parsed into two parallel lists, persisted under the "UserFlags" pref, and used to derive the
 * breath pacer mode and units. The constructor calls Reset, which restores those flags from
 * PlayerPrefs, so pacer wishes derived there reach the server only if it is already connected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using TeldeTix;
using TeldeTix.Project;

using UnityEngine;

using TeldeTix.Biofeedback.Extensions;

/// <summary>
/// Class for storing and managing the state by current user.
/// The major portion of this code deals with recording and managing this user state on the SVServer side.
/// A small portion of it deals with remembering certain shared user state in Unity (i.e.when user=="")
/// </summary>
/// <remarks>
/// Design Note:
///		The class attempts to centralize all 2D/Unity logic for storing and controlling the
///		1) Current SVServer user name
///		2) Current SVServer user state (via messages to and from the SVServer)
///		so this file contains all necessary code to do these two different functions.
///	</remarks>
#pragma warning disable 660,661
public class ActiveUser {
	/// <summary>
	/// Private, so the static instance below is the only object; this constructor is the only place
	/// the two server handlers are attached, and it attaches them only if SVClient.instance already
	/// exists when this type is first used.
	/// </summary>
	ActiveUser()
	{
		Debug.Log("New ActiveUser instance");
		// Reset restores user flags from PlayerPrefs, so flag-derived state is ready before the
		// handlers below are attached.
		Reset();
		
		if (SVClient.instance != null)
		{
			SVClient.instance.CurrentUserCurrentDifficultyLevelChanged += OnCurrentUserCurrentDifficultyLevelChanged;
			SVClient.instance.UserDifficultyLevelChanged += OnUserDifficultyLevelChanged;
		}
	}

	/// <summary>
	/// Later user switches call Reset on this same object rather than creating a new one.
	/// </summary>
	public static ActiveUser instance = new ActiveUser();
	
	
/////////////////////////////////////////
// Coach Page Related
/////////////////////////////////////////
	
	public enum CoachPageTypeEnum
	{
		Coach,
		Video,
		EaseCoach
	}
	
    public ActiveUser.CoachPageTypeEnum CoachPageType
    { 
        get 
		{ 
			return coachPageType;
		}
    
		set
		{
			coachPageType = value;
		}
    } 
    
	/// <summary>
	/// Neither Reset nor ResetOther touches coachPageType, coachPage or
	/// useAlternativeCoachSceneOnce, so these carry over when the user changes.
	/// </summary>
	ActiveUser.CoachPageTypeEnum coachPageType = ActiveUser.CoachPageTypeEnum.Coach;
	
     
  
	bool	completedCoach		= false;
	int		coachPage			= 0;
	/// <summary>
	/// This class only stores the value and never clears it after reading; code that consumes the
	/// "once" must reset it through the property.
	/// </summary>
	bool	useAlternativeCoachSceneOnce	= false;
	
	public bool UseAlternativeCoachSceneOnce
	{
		get
		{
			return ( useAlternativeCoachSceneOnce );
		}
		
		set
		{
			useAlternativeCoachSceneOnce = value;
		}
	}
	
///////////////////////////////////////
// User Properties
///////////////////////////////////////

	public struct Action
	{
		/// <summary>
		/// Holds a pending pair of callbacks of which at most one runs, and only once, since each
		/// call clears both.
		/// </summary>
		public System.Action ToExecute { get; set; }
		public System.Action ToCancel { get; set; }
		
		public void Execute()
		{
			// Both callbacks are cleared before invoking, so a repeated Execute or Cancel does
			// nothing, and a callback that assigns a new NextAction is not wiped afterwards.
			// Because NextAction is a field, calling through it clears the field itself.
			var toExecute = ToExecute;
			ToExecute = null;
			ToCancel = null;
			if(toExecute != null)
				toExecute();
		}
		
		public void Cancel()
		{
			// Mirror of Execute: the cancel callback runs and the execute callback is dropped.
			var toCancel= ToCancel;
			ToExecute = null;
			ToCancel = null;
			if(toCancel != null)
				toCancel();
		}
	}
	
	
	bool		recordedBaseline;
	bool		directedByServer;
	bool		mainMenu;
	bool		pacerPassed;

	/// <summary>
	/// recordingSession, pacerPassed and spoonTryCount are not touched by Reset, so they survive a
	/// change of user.
	/// </summary>
	bool		recordingSession;

	int			spoonTryCount		= 0;

	/// <summary>
	/// '\0' and -1 are the unset markers that IsPsychTestCompleted tests.
	/// </summary>
	char		sex					= '\0';
	int			age					= -1;
	uint		level				= 1;
	uint		points				= 0;

    
    /// <summary>
    /// Used as a stack whose top is the last element.
    /// </summary>
    IList<string> graphingScreens    = new List<string>();
	
	/// <summary>
	/// Changed only by SetSecondsPerBreath and the OptimalBreathTime setter; Reset does not restore
	/// the 10-second start value.
	/// </summary>
	float				breathTime 				= 10.0f;
	/// <summary>
	/// ResetOther replaces this with an empty Action without running Cancel, so pending callbacks
	/// are silently dropped.
	/// </summary>
	public Action		NextAction;
	/// <summary>
	/// Last value passed to BreathingDemo.Init; starting at 0, the first connected call with any
	/// non-zero time initialises the demo.
	/// </summary>
	float				lastSecondsPerBreath	= 0;
	/// <summary>
	/// Per-user copy of display properties, filled by SetProperties and SetUserSpecificProperty,
	/// and cleared by ResetOther.
	/// </summary>
	Dictionary< string, string > properties		= new Dictionary<string, string>();
	public int						hyperventAttempt		= 0;
	public ArrayList 				breathSessionInfoArray	= new ArrayList();
	
	public bool						isBreathSessonInfoRecevied = false;
	string 							name = "";
	
	string 							feedback;
	bool							dataLoaded;
	
	
	
	///////////////////////////////
	// NEW USER FLAGS CODE
	///////////////////////////////
	
	IList<string>				userFlagStrings	= new List<string>();
	/// <summary>
	/// Parallel to userFlagStrings: index i holds the value of the flag named at index i, and both
	/// lists are always added to and cleared together.
	/// </summary>
	IList<int>					userFlagInts	= new List<int>();
	/// <summary>
	/// Same flags in "name=value|name=value" form; SetUserFlag writes it to the PlayerPrefs key
	/// "UserFlags" and Reset reads it back.
	/// </summary>
	string						packedUserFlags = string.Empty;
	
	
	//////////////////////////////
	// NEW Breath Pacer Code
	/////////////////////////////



	void ResetOther()
	{
		// Runs at the end of Reset and clears the coach flag, the baseline flag, the
		// breath-session data, demographics, level and points, the graphing stack, the pending
		// action and the properties.
		completedCoach		= false;
		recordedBaseline   		= TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.Ease; // default for Ease because we won't do a baseline
		directedByServer   		= false;
		mainMenu	    		= false;
		// A new list is assigned rather than cleared, so any reference to the old list held
		// elsewhere keeps its contents.
		breathSessionInfoArray	= new ArrayList();
		isBreathSessonInfoRecevied = false;

		sex = '\0';
		age = -1;
		level = 1;
		points = 0;
        graphingScreens.Clear();
		NextAction			= new Action();
		properties.Clear();
		Debug.Log("ActiveUser.Reset()");
	}
	
	// Set the user's information to default values
	public void Reset()
	{
		// Clearing name first makes GetIsUserSelected false for the rest of the reset.
		feedback			= null;
		name 				= "";
		// new DifficultyLevel() has no index and is not Standard, so it is invalid until a level
		// is set; CurrentDifficultyLevelChanged is not raised here.
		difficultyLevel 	= new DifficultyLevel();
		// lastPropagatedBreathPacerUnits is not reset, so the next announcement fires only if the
		// units differ from the last ones announced.
		isBreathsPerMinute	= 0;

		
		userFlagStrings.Clear();
		userFlagInts.Clear();
		
		wantsAdaptiveBreathPacer 	= false;
		wantsCustomBreathPacer		= false;
		optimalSecondsPerBreath 	= null;
		customBreathPacerIn 		= 2.5f;
		customBreathPacerHoldIn 	= 1.0f;
		customBreathPacerOut 		= 4.5f;
		customBreathPacerHoldOut 	= 2.0f;
		
		// Flags are restored from local PlayerPrefs on every reset, after the pacer defaults
		// above, so the pacer wishes come from the flags and SetUserFlags sends the reset timings.
		packedUserFlags = PlayerPrefs.GetString("UserFlags", string.Empty);
		// Passes false, so BreathPacerUnitsChange is not raised during a reset; with no stored
		// pref the lists stay empty and both pacer wishes stay false.
		if(!string.IsNullOrEmpty(packedUserFlags))
			SetUserFlags(packedUserFlags, false);
		
		
		ResetOther();
	}
	
	public string Feedback 
	{ 
		get 
		{ 
			return feedback; 
		}
		set 
		{
			// feedbackNeedsRefreshing forces one send of an unchanged value and is cleared on
			// entry. A send happens only for non-empty feedback, a role other than
			// AuxiliaryDisplay and a selected user; with non-empty feedback this setter reads
			// SVClient.instance, so that instance must exist.
			if(feedbackNeedsRefreshing || feedback != value)
			{
				feedbackNeedsRefreshing = false;
				feedback = value;
				if(!string.IsNullOrEmpty(feedback) && 
				   SVClient.instance.Role != SVClient.ClientRole.AuxiliaryDisplay && 
				   !string.IsNullOrEmpty(name))
				{
					SVClient.instance.SendActiveUserFeedbackSelection();
				}
					
			}
		}
	}
	
	public string Name 
	{ 
		get 
		{ 
			return name; 
		} 
		set
		{
			// Mapping null to "" keeps name non-null everywhere, which GetIsUserSelected and
			// GetUserStatus rely on; an unchanged name skips the relayout.
			if(value == null)
				value = "";
			if(value == name)
				return;
			name = value;
			// Only the main menu is laid out again; properties, flags and difficulty stay those of
			// the previous name until they are replaced.
			OnNameSet();
		}
	}

	public bool DataLoaded
	{ 
		get 
		{ 
			return dataLoaded; 
		} 
		set
		{
			// Only an actual change asks MainMenuLayout to lay out again.
			if(value == dataLoaded)
				return;
			dataLoaded = value;
			OnDataLoaded();
		}
	}
		
	void OnNameSet()
	{
		Debug.Log("_name: " + name);
		if( MainMenuLayout.instance != null )
		{
			MainMenuLayout.instance.LayoutAll();
		}
	}
	
	void OnDataLoaded()
	{
		if( MainMenuLayout.instance != null )
		{
			MainMenuLayout.instance.SetNeedsLayout();
		}
	}
	
	public void SetProperties (Dictionary< string, string > newProperties)
	{
		// Copies the dictionary so later edits by the caller do not leak in; a null argument makes
		// the Dictionary constructor throw.
		properties = new Dictionary< string, string >(newProperties);
	}
	
	public bool GetIsUserSelected()
	{
		if(name == "")
			return false;
		else
			return true;
	}
	
	public void SetCompletedCoach(bool _completedCoach)
	{
		completedCoach = _completedCoach;
		// The graph layout is redone on every call, even when the value is unchanged.
		if(GraphLayoutBase.instance != null)
		{
			GraphLayoutBase.instance.LayoutAll();
		}
	}
		
	
	public bool IsCompletedCoach()
	{
		return completedCoach;
	}
	
	public void GetCompletedCoachFromServer()
	{
		// Only sends a request; completedCoach itself changes only through SetCompletedCoach.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			SVClient.instance.SVRequestCoachCompleted();
		}
	}
	
	public bool IsBaselineRecorded()
	{
		return recordedBaseline;
	}
	
	public void SetBaselineRecorded( bool _recordedBaseline )
	{
		// In Ease the request is ignored and the true value set by ResetOther stays, so
		// IsBaselineRecorded remains true.
		if(Config.CurrentVersion.Value != TeldeTix.Project.Version.Ease) // We're not going to do a baseline
		{
			recordedBaseline = _recordedBaseline;
		}
	}
	
	public void SetDirectedByServer( bool _directedByServer )
	{
		directedByServer = _directedByServer;
	}
	
	public bool IsDirectedByServer()
	{
		return directedByServer;
	}
	
	public void SetDirectedFromMMenu( bool _mainMenu )
	{
		mainMenu = _mainMenu;
	}
	
	public bool IsDirectedFromMMenu()
	{
		return mainMenu;
	}
	
	public void SetRecordingBaseline(bool _recordingBaseline)
	{
		// Baseline and spoon bending share the one recordingSession flag; IsRecordingBaseline and
		// IsRecordingSpoonBending tell them apart only by the server's current session type name.
		SetRecordingSession(_recordingBaseline);
		Debug.Log( "Recording BaseLine: " + _recordingBaseline.ToString() );
	}
	
	public bool IsRecordingBaseline()
	{
		// Gives false while disconnected even if recording is set; the subtype must be exactly
		// empty.
		return IsSessionRecording("BaseLine", "");
	}
	
	public void SetRecordingSpoonBending(bool recording)
	{
		SetRecordingSession(recording);
	}
	
	public bool IsRecordingSpoonBending()
	{
		return IsSessionRecording("SpoonBending", "");
	}
	
	public void SetCoachPage(int _coachPage)
	{
		coachPage = _coachPage;
	}
	
	public void SetCoachPage(string _coachPage)
	{
		try
		{
			// Enum.Parse here is case-sensitive and also accepts numeric text such as "3". An
			// unknown name, or null (ArgumentNullException derives from ArgumentException), is
			// logged and leaves coachPage unchanged.
			PageNav.Page page = (PageNav.Page)Enum.Parse(typeof(PageNav.Page), _coachPage);
			coachPage = Convert.ToInt32(page);
		}
		catch (ArgumentException e)
		{
			Debug.Log(e.Message);
		}
	}
	
	public int GetCoachPage()
	{
		return coachPage;
	}
	
	public override string ToString()
	{
		// Reports only the coach flag.
		return "completed coach: " + completedCoach.ToString();
	}
	
	public void FromString( string theString )
	{
	}
	
	
	///////////////////////////////////////////////////////////////////////////////////////
	// BREATH INFO
	///////////////////////////////////////////////////////////////////////////////////////
	   
	public void SetSecondsPerBreath( float secondsPerBreath )
	{
		
		// Stored unconditionally, so GetSecondsPerBreath returns it even when the demo is not
		// updated.
		breathTime = secondsPerBreath;
		
		// lastSecondsPerBreath advances only inside this block, so a time set while disconnected
		// is applied on a later call with the same value. Example: last is 0 and 8 is set while
		// disconnected, so last stays 0; setting 8 again once connected calls Init(8) and sets
		// last to 8; a third call with 8 does nothing.
		if(breathTime != lastSecondsPerBreath &&
	   		(SVClient.instance != null && SVClient.instance.IsConnected()) && 
			!SVClient.instance.mAdvancedGraphing)
		{	
			if(BreathingDemo.instance != null)
			{
				BreathingDemo.instance.Init( breathTime );
			}
			
			lastSecondsPerBreath = breathTime;
		}
	}
	
	public float GetSecondsPerBreath( )
	{
		return breathTime;
	}
	
	public void RequestBreathRateInfo()
	{
		// Builds twelve semicolon-separated values from 7.5 to 15; string.Format uses the current
		// culture's decimal mark. The string is sent only when connected.
		string str = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}",
					7.5, 8.5, 8.57, 9.23, 10, 10.91, 11, 12, 13, 13.33, 14, 15 );
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			SVClient.instance.SVRequestBreathSessionsInfo(str);
		}
	}
	
	public bool IsBreathRateInfoReceived()
	{
		// Read-and-clear: returns true once for each time the public flag is set, then false until
		// something sets it again.
		bool temp = isBreathSessonInfoRecevied;
		isBreathSessonInfoRecevied = false;
		return temp;
	}
	
	public void SetRecordingSession(bool recording)
	{
		recordingSession = recording;
	}
	
	public bool IsSessionRecording()
	{
		return recordingSession;
	}
	
	public bool IsSessionRecording(string sessionType, string sessionSubType)
	{
		// recordingSession is tested first, so no server calls are made when not recording.
		return ( recordingSession && 
		  		(SVClient.instance != null && SVClient.instance.IsConnected()) &&
		 		sessionType == SVClient.instance.GetCurrentSessionTypeName() &&
				sessionSubType == SVClient.instance.GetCurrentSessionSubTypeName() &&
				recordingSession );
	}

	
	
	public struct BreathSessionInfo
	{
		public float 	hrv;
		public float	hrlfpabs;
		public float	hrrange;
		public float	hrhighestpeak;
		public float	secondsPerBreath;		
	}
	
	public bool SetSex( char _sex )
	{
		// Only these four letters are accepted and stored in the case given; anything else returns
		// false and leaves sex unchanged.
		if( _sex != 'm' && _sex != 'M' && _sex != 'f' && _sex != 'F' )
		{
			return false;
		}	
		sex = _sex;
		Debug.Log( sex );
		return true;
		
	}

	public char GetSex()
	{
		return sex;
	}
	
	public void SetAge( int _age )
	{
		age = _age;
	}
	
	public int GetAge()
	{
		return age;
	}
	
	public bool IsPsychTestCompleted()
	{
		// Either answer counts as completed, so age 0 with sex unset gives true; only age -1
		// together with '\0' gives false.
		return ( age >= 0 || sex != '\0' );
	}
	
	public void IncSpoonBendingTryCounter()
	{
		++spoonTryCount;
	}
	
	public int GetSpoonBendingTryCounter()
	{
		return( spoonTryCount );
	}
	
	public bool IsPacerPassed()
	{
		return pacerPassed;
	}
	
	public void SetPacerPassed( bool passed )
	{
		pacerPassed = passed;
	}

	public uint GetLevel()
	{
		return level;
	}

	public void SetLevel( uint _level )
	{
		level = _level;
	}

	public uint GetPoints()
	{
		return points;
	}

	public void SetPoints( uint _points )
	{
		points = _points;
	}
	
	public string GetRank()
	{
		string rank;
		// Levels 0 to 5 are Novice, 6 to 15 Intermediate, and 16 and up Advanced.
		if( level <= 5 )
		{
			rank = "Novice";
		}
		else if( level <= 15 )
		{
			rank = "Intermediate";
		}
		else
		{
			rank = "Advanced";
		}
		
		return rank;
	}
	
	public string GetUserStatus()
	{
		string status = "";
		// With no user the result is "". Example: level 7 and 120 points give "<name>  -  Level 7
		// (Intermediate) - 120 points", with two spaces on each side of the first dash.
		if( name != "" )
		{
			status = string.Format("{0}  -  Level {1} ({2}) - {3} points", NameToDisplay, level, GetRank(), points);
		}
		
		return status;
	}

    /// <summary>
    /// Encode a string according to CSV conventions.
    /// </summary>
    private static string Stringize( string str, params char[] specialChars )
    {
        if( str == null )
        {
            return null;
        }
        // An empty string becomes two quote characters, so an empty field stays distinct from a
        // missing one when split by Parse.
        if( str.Length == 0 )
        {
            return "\"\"";
        }

        // Scans until the first double quote or special character; the inner break leaves only the
        // j loop, hence the second check.
        bool needsQuotes = false;

        for( int i = 0; i < str.Length; ++i )
        {
            if( str[i] == '"' )
            {
                needsQuotes = true;
                break;
            }

            for( int j = 0; j < specialChars.Length; ++j )
            {
                if( specialChars[j] == str[i] )
                {
                    needsQuotes = true;
                    break;
                }
            }
            if( needsQuotes )
            {
                break;
            }
        }

        if( !needsQuotes )
        {
            return str;
        }

        // Wraps the text in quotes and doubles each inner quote. Example: a;b with ';' becomes
        // "a;b", and He said "hi" becomes "He said ""hi""".
        var sb = new System.Text.StringBuilder();
        sb.Append( '"' );
        for( int i = 0; i < str.Length; ++i )
        {
            if( str[i] == '"' )
            {
                sb.Append( '"' );
            }
            sb.Append( str[i] );
        }
        sb.Append( '"' );
        return sb.ToString();
    }

    /// <summary>
    /// Decode a string according to CSV conventions.
    /// </summary>
    private static string Unstringize( string str, params char[] specialChars )
    {
        if( str == null )
        {
            return null;
        }
        // Exactly two quote characters decode to the empty string, the inverse of Stringize's
        // empty case.
        if( str.Length == 2 && str[0] == str[1] && str[0] == '"' )
        {
            return "";
        }

        bool needsQuotes = false;

        for( int i = 0; i < str.Length; ++i )
        {
            if( str[i] == '"' )
            {
                needsQuotes = true;
                break;
            }

            for( int j = 0; j < specialChars.Length; ++j )
            {
                if( specialChars[j] == str[i] )
                {
                    needsQuotes = true;
                    break;
                }
            }
            if( needsQuotes )
            {
                break;
            }
        }

        // Text without any quote or special character is returned unchanged, as Stringize would
        // have written it.
        if( !needsQuotes )
        {
            return str;
        }

        // Otherwise the text must start and end with a quote; Parse relies on this throw to detect
        // a quoted field whose closing quote has not been reached yet.
        if( str.Length < 2 || str[0] != '"' || str[str.Length - 1] != '"' )
        {
            throw new ArgumentException();
        }

        var sb = new System.Text.StringBuilder();
        int quotes = 0;
        // Walks between the outer quotes, counting each run of quotes. When a non-quote follows a
        // run, the run must be even: half of it becomes literal quotes, and --i revisits that
        // character with the count reset so it is appended. Example: ""hi"" inside yields one
        // quote, then hi, then one quote.
        for( int i = 1; i < str.Length - 1; ++i )
        {
            if( str[i] == '"' )
            {
                ++quotes;
                continue;
            }

            if( quotes == 0 )
            {
                sb.Append( str[i] );
            }
            else
            {
                int literalQuotes = quotes / 2; // dump pairs as real quotes but fully consume '"' and separator
                if( literalQuotes * 2 != quotes ) // oops, not balanced
                {
                    throw new ArgumentException();
                }

                sb.Append( '"', literalQuotes );
                quotes = 0;
                --i; // leftover is a separator or control character
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Encode a list of strings in CSV format with the specified separator.
    /// </summary>
    public static string Serialize( IEnumerable<string> strings, char separator )
    {
        // Puts the separator only between items and encodes each one with the separator as the
        // special character; empty input gives "". Example: a and b;c with ';' give a;"b;c".
        var sb = new StringBuilder();

        foreach( string str in strings )
        {
            if( str == null )
            {
                // A null item throws before anything is returned.
                throw new NullReferenceException();
            }
            if( sb.Length > 0 )
            {
                sb.Append( separator );
            }
            sb.Append( Stringize( str, separator ) );
        }

        return sb.ToString();
    }

    /// <summary>
    /// Split a string (if applicable) into a list by the specified separator and decode the strings in CSV format.
    /// </summary>
    public static IList<string> Parse( string dataString, char separator )
    {
        // dataString must not be null, since its Length is read.
        var list = new List<string>();
        var sb = new StringBuilder();

        for( int i = 0; i < dataString.Length; ++i )
        {
            if( dataString[i] == separator )
            {
                // An empty field, from a leading separator or two separators in a row, throws out
                // of Parse; Serialize never produces one, because empty items are written as two
                // quotes.
                if( sb.Length == 0 )
                {
                    throw new ArgumentException();
                }

                // If the text so far is not yet a complete field, Unstringize throws and the
                // separator is kept as literal text. Example: x;"a;b";y gives x, then at the
                // second ';' the text "a is rejected and the ';' is appended, then "a;b" decodes
                // to a;b, and the last field is y.
                try
                {
                    list.Add( Unstringize( sb.ToString(), separator ) );
                    sb.Length = 0;
                    continue;
                }
                catch( ArgumentException )
                {
                    // fall through to literal input
                }
            }
            sb.Append( dataString[i] );
        }
        // The last field is decoded here; an unterminated quoted field throws out of Parse.
        if( sb.Length > 0 )
        {
            list.Add( Unstringize( sb.ToString(), separator ) );
        }

        return list;
    }

    public void ParseGraphingScreens( string dataString )
    {
        // Cleared before the checks, so empty input throws with the stack already empty, and a
        // parse error is swallowed, leaving it empty.
        graphingScreens.Clear();
        if( string.IsNullOrEmpty( dataString ) )
        {
            throw new ArgumentException();
        }

        try
        {
            // Replaces the list object rather than filling the old one.
            graphingScreens = Parse( dataString, ';' );
        }
        catch( ArgumentException )
        {
        }
    }

    void PushGraphingScreen( string graphingScreen )
    {
        if( string.IsNullOrEmpty( graphingScreen ) )
        {
            // Null or empty names are rejected; after a push the server receives the whole stack,
            // serialized.
            throw new ArgumentException();
        }

        graphingScreens.Add( graphingScreen );
        if( SVClient.instance != null && SVClient.instance.IsConnected() )
        {
            SVClient.instance.SVSendLastGraphingScreen( Serialize( graphingScreens, ';' ) );
        }
    }

    string PopGraphingScreen()
    {
        // Returns null on an empty stack; otherwise the server receives the remaining stack after
        // the removal.
        if( !HasMoreGraphingScreens )
        {
            return null;
        }

        string graphingScreen = graphingScreens[graphingScreens.Count - 1];
        graphingScreens.RemoveAt( graphingScreens.Count - 1 );
        if( SVClient.instance != null && SVClient.instance.IsConnected() )
        {
            SVClient.instance.SVSendLastGraphingScreen( Serialize( graphingScreens, ';' ) );
        }
        return graphingScreen;
    }

    public string GraphingScreen
    {
        get
        {
            // Peeks at the top without removing it, and gives null when the stack is empty.
            if( !HasMoreGraphingScreens )
            {
                return null;
            }

            return graphingScreens[graphingScreens.Count - 1];
        }

        set
        {
            if( !string.IsNullOrEmpty( value ) )
            {
                // Setting collapses the stack to one top-level entry, reusing slot 0 when there is
                // exactly one; null or empty clears it.
                if( graphingScreens.Count != 1 )
                {
                    graphingScreens.Clear();
                    graphingScreens.Add( value ); // top level value
                }
                else
                {
                    graphingScreens[0] = value;
                }
            }
            else
            {
                graphingScreens.Clear();
            }

            if( SVClient.instance != null && SVClient.instance.IsConnected() )
            {
                // Sends the value itself rather than Serialize of the stack, and "" when cleared.
                SVClient.instance.SVSendLastGraphingScreen( value ?? "" );
            }
        }
    }

    bool HasMoreGraphingScreens
    {
        get
        {
            return graphingScreens.Count > 0;
        }
    }

    public float MinSecondsPerBreath
    {
        get
        {
            float val = 7.5f;
            // Clinical versions lower the minimum to 4.5; without an SVClient it is 7.5. The
            // private setters ignore assignments.
            if( SVClient.instance != null && SVClient.instance.IsClinicalVersion )
            {
                val = 4.5f;
            }
            return val;
        }
        
        private set
        { }
    }

    public float MaxSecondsPerBreath
    {
        get
        {
            return 15f;
        }
        
        private set
        { }
    }
    
    void SetUserSpecificProperty( string propName, string propValue )
    {
        string prevValue;
        // A missing key compares as empty, so storing "" for an absent key neither stores nor
        // sends.
        if( !properties.TryGetValue( propName, out prevValue ) )
        {
            prevValue = string.Empty;
        }
        if( prevValue != propValue ) {
	        properties[propName] = propValue;
	        // A change made while disconnected is kept only locally; nothing here resends it
	        // later.
	        if( SVClient.instance != null && SVClient.instance.IsConnected() )
	        {
	            SVClient.instance.SVSetUserDisplayProperty( name, propName, propValue );
	        }
	    }
    }

    public void SetProperty( string propName, string propValue )
    {
        // With a selected user the value goes to the per-user dictionary and the server, otherwise
        // to PlayerPrefs. Numbers are stored with ToString in the current culture, and the getters
        // parse them back with TryParse in the current culture.
        if( GetIsUserSelected() )
        {
            SetUserSpecificProperty( propName, propValue );
        }
        else
        {
            PlayerPrefs.SetString( propName, propValue );
        }
    }

    public void SetProperty( string propName, float propValue )
    {
        if( GetIsUserSelected() )
        {
            SetUserSpecificProperty( propName, propValue.ToString() );
        }
        else
        {
            PlayerPrefs.SetFloat( propName, propValue );
        }
    }

    public void SetProperty( string propName, int propValue )
    {
        if( GetIsUserSelected() )
        {
            SetUserSpecificProperty( propName, propValue.ToString() );
        }
        else
        {
            PlayerPrefs.SetInt( propName, propValue );
        }
    }

    bool GetUserSpecificProperty( string propName, ref string propValue )
    {
        string val;
        // On a miss propValue is left untouched, so callers preload their default.
        bool found = properties.TryGetValue( propName, out val );
        if( found )
        {
            propValue = val;
        }

        return found;
    }

    bool GetUserSpecificProperty( string propName, ref float propValue )
    {
        string val = string.Empty;
        bool found = GetUserSpecificProperty( propName, ref val );
        if( found )
        {
            found = false;
            // An empty or unparseable stored string counts as not found and leaves propValue as it
            // was.
            if( !string.IsNullOrEmpty( val ) )
            {
                float floatVal;
                found = Single.TryParse( val, out floatVal );
                if( found )
                {
                    propValue = floatVal;
                }
            }
        }

        return found;
    }

    bool GetUserSpecificProperty( string propName, ref int propValue )
    {
        string val = string.Empty;
        bool found = GetUserSpecificProperty( propName, ref val );
        if( found )
        {
            found = false;
            if( !string.IsNullOrEmpty( val ) )
            {
                int intVal;
                found = Int32.TryParse( val, out intVal );
                if( found )
                {
                    propValue = intVal;
                }
            }
        }

        return found;
    }

    public bool GetProperty( string propName, ref string propValue )
    {
        bool found = false;
        // There is no fallback between the stores: while a user is selected, values saved only in
        // PlayerPrefs are not visible here.
        if( GetIsUserSelected() )
        {
            found = GetUserSpecificProperty( propName, ref propValue );
        }
        else
        {
            found = GetPlayerPrefs( propName, ref propValue );
        }

        return found;
    }

    public bool GetProperty( string propName, ref float propValue )
    {
        bool found = false;
        if( GetIsUserSelected() )
        {
            found = GetUserSpecificProperty( propName, ref propValue );
        }
        else
        {
            found = GetPlayerPrefs( propName, ref propValue );
        }

        return found;
    }

    public bool GetProperty( string propName, ref int propValue )
    {
        bool found = false;
        if( GetIsUserSelected() )
        {
            found = GetUserSpecificProperty( propName, ref propValue );
        }
        else
        {
            found = GetPlayerPrefs( propName, ref propValue );
        }

        return found;
    }

    public void SetSharedProperty( string propName, string propValue )
    {
        // PlayerPrefs is written in every case; SaveSharedProperties flushes it to disk.
        if( GetIsUserSelected() )
        {
            SetUserSpecificProperty( propName, propValue );
        }
        PlayerPrefs.SetString( propName, propValue );
    }

    public void SetSharedProperty( string propName, float propValue )
    {
        if( GetIsUserSelected() )
        {
            SetUserSpecificProperty( propName, propValue.ToString() );
        }
        PlayerPrefs.SetFloat( propName, propValue );
    }

    public void SetSharedProperty( string propName, int propValue )
    {
        if( GetIsUserSelected() )
        {
            SetUserSpecificProperty( propName, propValue.ToString() );
        }
        PlayerPrefs.SetInt( propName, propValue );
    }

    public bool GetSharedProperty( string propName, ref string propValue )
    {
        bool found = false;
        // The per-user value wins; otherwise PlayerPrefs is used. Example: a user with no entry
        // and a pref of 0.8 gives 0.8.
        if( GetIsUserSelected() )
        {
            found = GetUserSpecificProperty( propName, ref propValue );
        }
        if( !found )
        {
            found = GetPlayerPrefs( propName, ref propValue );
        }

        return found;
    }

    public bool GetSharedProperty( string propName, ref float propValue )
    {
        bool found = false;
        if( GetIsUserSelected() )
        {
            found = GetUserSpecificProperty( propName, ref propValue );
        }
        if( !found )
        {
            found = GetPlayerPrefs( propName, ref propValue );
        }

        return found;
    }

    public bool GetSharedProperty( string propName, ref int propValue )
    {
        bool found = false;
        if( GetIsUserSelected() )
        {
            found = GetUserSpecificProperty( propName, ref propValue );
        }
        if( !found )
        {
            found = GetPlayerPrefs( propName, ref propValue );
        }

        return found;
    }

    static bool GetPlayerPrefs( string prefName, ref int prefValue )
    {
        // PlayerPrefs returns the given default for a missing key, so reading with 0 and then with
        // 1 tells a stored 0 from absence. A stored 0 reads 0 both times and is found; a missing
        // key reads 0 and then 1 and is not found; a stored 5 is found on the first read.
        bool found = true;
        int val = PlayerPrefs.GetInt( prefName, 0 );
        if( val == 0 )
        {
            val = PlayerPrefs.GetInt( prefName, 1 );
            found = val != 1;
        }

        if( found )
        {
            prefValue = val;
        }

        return found;
    }

    static bool GetPlayerPrefs( string prefName, ref float prefValue )
    {
        bool found = true;
        float val = PlayerPrefs.GetFloat( prefName, 0 );
        // Same two-read check; a second read of exactly 1 means the key is missing, and any stored
        // value near 0 comes back below 1.
        if( Mathf.Approximately( val, 0 ) )
        {
            val = PlayerPrefs.GetFloat( prefName, 1 );
            found = val < 1;
        }

        if( found )
        {
            prefValue = val;
        }

        return found;
    }

    static bool GetPlayerPrefs( string prefName, ref string prefValue )
    {
        bool found = true;
        string val = PlayerPrefs.GetString( prefName, String.Empty );
        // A missing key returns "test" on the second read and is not found; a stored empty string
        // returns "" and is found.
        if( val == String.Empty )
        {
            val = PlayerPrefs.GetString( prefName, "test" );
            found = val != "test";
        }

        if( found )
        {
            prefValue = val;
        }

        return found;
    }

    public void SaveSharedProperties()
    {
        PlayerPrefs.Save();
    }
    
    
    
	
	
	public string NameToDisplay { get { return RTLSupport.FixTextDirection( Name ); } }
	
	
	
	
	/////////////////////////////////////////////////////////
	// NEW USER FLAGS CODE
	/////////////////////////////////////////////////////////
	
	public void SetUserFlags(string flags)
	{
		// External callers may raise BreathPacerUnitsChange, unlike the reset path.
		SetUserFlags(flags, true);
	}

	void SetUserFlags(string flags, bool externalCaller)
	{
		// flags must not be null, because Split is called on it; the lists are rebuilt from
		// scratch and packedUserFlags keeps the raw text as given.
		userFlagStrings.Clear();
		userFlagInts.Clear();
		
		packedUserFlags = flags;
		
		Debug.Log("User Flags: " + flags);
		
		string[] flagsArray = flags.Split('|');
		
		foreach(string flag in flagsArray)
		{
			string[] nameValue = flag.Split('=');
			// Entries without exactly one '=' or with a non-integer value are dropped. Example:
			// BreathsPerMinute=1|UsesCustomBreathPacer=1|x=abc keeps two flags. A duplicated name
			// is kept twice, and GetUserFlag returns the first.
			if(nameValue.Length == 2)
			{
				int nameValueInt;
				if(int.TryParse(nameValue[1], out nameValueInt))
				{
					Debug.Log("User Flag: " + nameValue[0] + "=" + nameValue[1]);
					
					userFlagStrings.Add(nameValue[0]);
					userFlagInts.Add(nameValueInt);
				}
			}
			
		}
		
		// A missing flag yields -1, which IsBreathsPerMinute treats as seconds.
		isBreathsPerMinute = GetUserFlag("BreathsPerMinute");
		
		wantsCustomBreathPacer = GetUserFlag("UsesCustomBreathPacer") > 0;
		// Gating happens only when connected; while disconnected the raw wishes are kept and
		// nothing is sent.
		if( SVClient.instance != null && SVClient.instance.IsConnected() )
		{
			// Non-Pioneer versions force the custom pacer off before CustomBehaviourAllowed is
			// set.
			if( wantsCustomBreathPacer && ! SVClient.instance.IsPioneerVersion )
			{
				wantsCustomBreathPacer = false;
			}
			SVClient.instance.CustomBehaviourAllowed = wantsCustomBreathPacer;
			
			if( wantsCustomBreathPacer )
			{
				SVClient.instance.SendCustomBreathPacerInTime( customBreathPacerIn, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
				SVClient.instance.SendCustomBreathPacerHoldInTime( customBreathPacerHoldIn, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
				SVClient.instance.SendCustomBreathPacerOutTime( customBreathPacerOut, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
				SVClient.instance.SendCustomBreathPacerHoldOutTime( customBreathPacerHoldOut, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
			}
		}
		
		// The custom pacer takes precedence: with both flags at 1, only the custom pacer is
		// wanted.
		wantsAdaptiveBreathPacer = ( ! wantsCustomBreathPacer ) && ( GetUserFlag("UsesAdaptiveBreathPacer") > 0 );
		if( SVClient.instance != null && SVClient.instance.IsConnected() )
		{
			// Non-clinical versions fall back to seconds per breath.
			if( IsBreathsPerMinute && ! SVClient.instance.IsClinicalVersion )
			{
				isBreathsPerMinute = 0;
			}
			if( wantsAdaptiveBreathPacer && ! SVClient.instance.IsPioneerVersion )
			{
				wantsAdaptiveBreathPacer = false;
			}
			
			SVClient.instance.AdaptiveBehaviourAllowed = wantsAdaptiveBreathPacer;
			// With neither special pacer and a known optimum, a fixed pacer at the optimal time
			// with 0.1 hold-in and hold-out is applied.
			if( ( ! wantsAdaptiveBreathPacer ) && ( ! wantsCustomBreathPacer ) && optimalSecondsPerBreath != null )
			{
				SVClient.instance.SetBreathTime( (float)optimalSecondsPerBreath, false );
				SVClient.instance.SVSetBreathHoldInPercent( 0.1f );
				SVClient.instance.SVSetBreathHoldOutPercent( 0.1f );
				
			}
		}
		
		if (externalCaller)
		{
			// The event fires only when the units differ from the last announced ones.
			if (!lastPropagatedBreathPacerUnits.HasValue 
					|| lastPropagatedBreathPacerUnits.Value != isBreathsPerMinute)
			{
				lastPropagatedBreathPacerUnits = isBreathsPerMinute;
	
			    if (BreathPacerUnitsChange != null)
			    {
			        BreathPacerUnitsChange();
			    }
			}
		}
	}
	
	///////////////////
	// BREATH RATE / UNITS
	///////////////////
	
	
	public string SecondsPerBreathLabel
	{
		get
		{
			// Only exactly 1 means breaths per minute; 0 and -1 mean seconds.
			if( isBreathsPerMinute == 1 )
			{
				return "breaths per minute";
			}
			else
			{
				return "seconds per breath";
			}
		}
	}
	
	
	// Try to convert to BPM
	
	public float GetBPMIfNeeded( float spb )
	{
		// Non-positive input skips the division. Example: 8 seconds per breath becomes 60/8 = 7.5
		// before Calc.RoundToPoint5; in seconds mode only the rounding applies.
		if( isBreathsPerMinute == 1 && spb > 0 )
		{
			spb = 60 / spb;
		}
		spb = Calc.RoundToPoint5( spb );
		
		return spb;
	}
	
	public float GetBPMRoundedInSPBIfNeeded( float spb )
	{
		// Converts to breaths per minute, rounds, then converts back and keeps hundredths, giving
		// the seconds value that matches the rounded rate. Example: if 60/8.57 rounds to 7, the
		// result is 60/7 ≈ 8.571, kept as 8.57.
		if(isBreathsPerMinute == 1 && spb > 0)
			spb = 60 / spb;
		spb = Calc.RoundToPoint5(spb);
		if(isBreathsPerMinute == 1 && spb > 0)
			spb = 60 / spb;
		spb = Calc.RoundHundredths(spb);
		return spb;
	}
	
	public string GetBPMStringIfNeeded(float spb)
	{
		// Breaths-per-minute mode shows the converted and rounded rate; seconds mode formats the
		// raw value to one decimal, so 8.57 shows as "8.6".
		if(isBreathsPerMinute == 1)
			return string.Format("{0:0.0}", GetBPMIfNeeded(spb));
		return string.Format("{0:0.0}", spb);
	}
	
	/// <summary>
	/// Raised by the IsBreathsPerMinute setter, by external SetUserFlags and by ReceiveUserFlag,
	/// each time only when the units differ from lastPropagatedBreathPacerUnits.
	/// </summary>
	public event System.Action BreathPacerUnitsChange;
	
	
	// whether BPM is turned on
	
	public bool IsBreathsPerMinute
	{ 
		get 
		{ 
			return isBreathsPerMinute == 1; 
		} 
		
		set
		{
			if(IsBreathsPerMinute != value)
			{
				isBreathsPerMinute = value ? 1 : 0;
				Debug.Log("setting isBreathsPerMinute: " + isBreathsPerMinute.ToString());
				// SetUserFlag persists the flag and, for a named user on a connected server, sends
				// it.
				SetUserFlag("BreathsPerMinute", isBreathsPerMinute);
				
			}
			
			// Runs even when the value is unchanged, so the first assignment announces the units
			// once.
			if (!lastPropagatedBreathPacerUnits.HasValue 
					|| lastPropagatedBreathPacerUnits.Value != isBreathsPerMinute)
			{
				lastPropagatedBreathPacerUnits = isBreathsPerMinute;
	
			    if (BreathPacerUnitsChange != null)
			    {
			        BreathPacerUnitsChange();
			    }
			
			}
		}
	}
	
	/// <summary>
	/// 1 means breaths per minute; flags may also leave 0, -1 or another value here.
	/// </summary>
	int isBreathsPerMinute = 0;
	
	/// <summary>
	/// Null until the first announcement, so that first one always fires.
	/// </summary>
	int? lastPropagatedBreathPacerUnits;

	
	// Get User Flag Value
	public int GetUserFlag(string flag)
	{
		// Linear search returning the first match; -1 means missing, so a flag stored as -1 cannot
		// be told apart from an absent one.
		for(int i = 0; i < userFlagStrings.Count; i++)
		{
			if(userFlagStrings[i] == flag)
				return userFlagInts[i];
		}
		return -1;
	}
	
	public void SetUserFlag(string flag, int flagValue)
	{
		SetUserFlag(flag, flagValue, true);
	}


	void SetUserFlag(string flag, int flagValue, bool externalCaller)
	{
		bool found = false;
	
		for(int i = 0; i < userFlagStrings.Count; i++)
		{
			if(userFlagStrings[i] == flag)
			{
				// Updates only the first entry with this name.
				userFlagInts[i] = flagValue;
				found = true;
				break;
			}
		}
		
		// A new flag is appended to the packed string; changing an existing flag rebuilds it from
		// the lists, which also drops any raw entries that SetUserFlags skipped. Example: "A=1"
		// plus B=0 gives "A=1|B=0"; then A=2 gives "A=2|B=0".
		if(!found)
		{
			
			userFlagStrings.Add(flag);
			userFlagInts.Add(flagValue);
			
			if(!string.IsNullOrEmpty(packedUserFlags))
			{
				packedUserFlags += "|";
			}
			
			packedUserFlags += flag + "=" + flagValue.ToString();
		}
		else
		{
			packedUserFlags = string.Empty;
			for(int i = 0; i < userFlagStrings.Count; i++)
			{
				if(!string.IsNullOrEmpty(packedUserFlags))
				{
					packedUserFlags += "|";
				}
				
				packedUserFlags += userFlagStrings[i].ToString() + "=" + userFlagInts[i].ToString();
			}
		}
		
		// Written on every call; PlayerPrefs.Save is not called here.
		PlayerPrefs.SetString("UserFlags", packedUserFlags);
		
		// Server-originated changes pass false, so they are not sent back.
		if(externalCaller)
		{
			if(!string.IsNullOrEmpty(Name))
			{
				if(SVClient.instance != null && SVClient.instance.IsConnected())
				{
					Debug.Log("Setting User Flag in Server: " + flag + "=" + flagValue.ToString());
					SVClient.instance.SVSetUserFlag(Name, flag, flagValue);
				}
			}
		}
	}
	
	public void ReceiveUserFlag (String userName, String flagName, String flagValue)
	{
		// Flags for any other user, compared by exact name, are ignored.
		if(userName != Name)
		{ 
			return;
		}
		
		int flagValueInt;
		// A non-integer value is logged and changes nothing.
		if(!int.TryParse(flagValue, out flagValueInt))
		{
			Debug.LogError("Flag " + flagName + ": value " + flagValue + " is not valid");
			return;
		}
		
		// Stored and persisted without an echo to the server. Only BreathsPerMinute updates
		// derived state here; pacer flags received this way do not change wantsAdaptiveBreathPacer
		// or wantsCustomBreathPacer.
		SetUserFlag(flagName, flagValueInt, false);
		
		if(flagName == "BreathsPerMinute")
		{
			// The raw value is used, without the clinical-version check that SetUserFlags applies.
			isBreathsPerMinute = flagValueInt;
	
			if (!lastPropagatedBreathPacerUnits.HasValue 
					|| lastPropagatedBreathPacerUnits.Value != isBreathsPerMinute)
			{
				lastPropagatedBreathPacerUnits = isBreathsPerMinute;
	
			    if (BreathPacerUnitsChange != null)
			    {
			        BreathPacerUnitsChange();
			    }
			}
		}
	}
	
	public bool WantsAdaptiveBreathPacer
	{
		get
		{
			return ( wantsAdaptiveBreathPacer );
		}
		
		set
		{
			if( wantsAdaptiveBreathPacer == value )
			{
				return;
			}
			
			wantsAdaptiveBreathPacer = value;
			// Mutual exclusion goes through the property, so the custom flag is persisted and
			// custom behaviour is switched off on the server. The custom setter with false does
			// not touch the adaptive pacer, so there is no loop.
			if( wantsAdaptiveBreathPacer )
			{
				WantsCustomBreathPacer = false;
			}
			
			SetUserFlag("UsesAdaptiveBreathPacer", wantsAdaptiveBreathPacer ? 1 : 0);
			
			ApplyAdaptiveBreathPacer();
		}
	}
	
	void ApplyAdaptiveBreathPacer()
	{
		// Does nothing while disconnected; otherwise it enables or disables adaptive behaviour
		// and, with neither pacer wanted and a known optimum, applies a fixed pacer with 0.1
		// holds.
		if( SVClient.instance != null && SVClient.instance.IsConnected() )
		{
			SVClient.instance.AdaptiveBehaviourAllowed = wantsAdaptiveBreathPacer;
			if( ( ! wantsAdaptiveBreathPacer ) && ( ! wantsCustomBreathPacer ) && optimalSecondsPerBreath != null )
			{
				SVClient.instance.SetBreathTime( (float)optimalSecondsPerBreath, false );
				SVClient.instance.SVSetBreathHoldInPercent( 0.1f );
				SVClient.instance.SVSetBreathHoldOutPercent( 0.1f );
			}
		}
	}
	
	public void UseRegularPacerTemporarily( float? breathTime = null, bool force = false)
	{
		if( SVClient.instance != null && SVClient.instance.IsConnected() )
		{
			// The parameter breathTime hides the field of the same name, so the stored breath time
			// is not changed. The wish fields are left alone so that UsePreferredPacer can restore
			// them. Nothing happens unless a behaviour is currently allowed or force is set.
			bool needsAdaptiveReset = force || SVClient.instance.AdaptiveBehaviourAllowed;
			bool needsCustomReset = force || SVClient.instance.CustomBehaviourAllowed;
			
			if( needsAdaptiveReset || needsCustomReset )
			{
				SVClient.instance.AdaptiveBehaviourAllowed = false;
				SVClient.instance.CustomBehaviourAllowed = false;
				
				// A null time falls back to the optimum; if both are null, only the behaviours are
				// switched off.
				if( breathTime == null )
				{
					breathTime = optimalSecondsPerBreath;
				}
				if( breathTime != null )
				{
					SVClient.instance.SetBreathTime( (float)breathTime, false );
					SVClient.instance.SVSetBreathHoldInPercent( 0.1f );
					SVClient.instance.SVSetBreathHoldOutPercent( 0.1f );
				}
			}
		}
	}
	
	public void UsePreferredPacer()
	{
		// Re-applies a wanted pacer only when its server flag is currently off. With neither wish,
		// the regular pacer is used, which without force acts only if a behaviour is still
		// allowed.
		if( wantsAdaptiveBreathPacer )
		{
			if( SVClient.instance != null && SVClient.instance.IsConnected() &&
			   	( ! SVClient.instance.AdaptiveBehaviourAllowed ) )
			{
				ApplyAdaptiveBreathPacer();
			}
		}
		else if( wantsCustomBreathPacer )
		{
			if( SVClient.instance != null && SVClient.instance.IsConnected() &&
			   	( ! SVClient.instance.CustomBehaviourAllowed ) )
			{
				ApplyCustomBreathPacer();
			}
		}
		else
		{
			UseRegularPacerTemporarily();
		}
	}
	
	public bool IsOptimalBreathRateFound
	{
		get
		{
			return ( optimalSecondsPerBreath != null );
		}
	}
	
	public float? OptimalBreathTime
	{
		get
		{
			return optimalSecondsPerBreath;
		}
		
		set
		{
			// GetValueOrDefault gives 0 for null, so both null and 0 clear the optimum. Example:
			// assigning 0 makes IsOptimalBreathRateFound false.
			if( value.GetValueOrDefault() == 0 )
			{
				optimalSecondsPerBreath = null;
			}
			else
			{
				optimalSecondsPerBreath = value;
			}
			// A non-zero optimum is copied into breathTime without SetSecondsPerBreath, so
			// BreathingDemo is not reinitialised and nothing is sent.
			OnOptimalBreathTimeSet();
		}
	}
	
	void OnOptimalBreathTimeSet()
	{
		if( optimalSecondsPerBreath != null )
		{
			breathTime = (float)optimalSecondsPerBreath;
		}
	}
	
	
	bool wantsAdaptiveBreathPacer = false;
	float? optimalSecondsPerBreath = null;
	
	
	bool wantsCustomBreathPacer = false;
		
	
	public bool WantsCustomBreathPacer
	{
		get
		{
			return ( wantsCustomBreathPacer );
		}
		
		set
		{
			if( wantsCustomBreathPacer == value )
			{
				return;
			}
			
			wantsCustomBreathPacer = value;
			// Enabling the custom pacer switches off the adaptive one through its property, which
			// persists that flag and applies the change.
			if( wantsCustomBreathPacer )
			{
				WantsAdaptiveBreathPacer = false;
			}
			
			if( SVClient.instance != null && SVClient.instance.IsConnected() )
			{
				// Connected non-Pioneer versions revert the wish to false before SetUserFlag
				// below, so the stored flag holds the effective value; while disconnected the
				// request is stored as given.
				if( wantsCustomBreathPacer && ! SVClient.instance.IsPioneerVersion )
				{
					wantsCustomBreathPacer = false;
				}
				ApplyCustomBreathPacer();
			}
			
			SetUserFlag("UsesCustomBreathPacer", wantsCustomBreathPacer ? 1 : 0);
		}
	}
	
	void ApplyCustomBreathPacer()
	{
		if( SVClient.instance != null && SVClient.instance.IsConnected() )
		{
			// When on, all four timings are sent with ApplyToPacer; when off, a fixed optimal
			// pacer is applied unless the adaptive pacer is wanted.
			SVClient.instance.CustomBehaviourAllowed = wantsCustomBreathPacer;
			
			if( wantsCustomBreathPacer )
			{
				SVClient.instance.SendCustomBreathPacerInTime( customBreathPacerIn, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
				SVClient.instance.SendCustomBreathPacerHoldInTime( customBreathPacerHoldIn, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
				SVClient.instance.SendCustomBreathPacerOutTime( customBreathPacerOut, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
				SVClient.instance.SendCustomBreathPacerHoldOutTime( customBreathPacerHoldOut, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
			}
			else
			{
				if( ! wantsAdaptiveBreathPacer && optimalSecondsPerBreath != null )
				{
					SVClient.instance.SetBreathTime( (float)optimalSecondsPerBreath, false );
					SVClient.instance.SVSetBreathHoldInPercent( 0.1f );
					SVClient.instance.SVSetBreathHoldOutPercent( 0.1f );
				}
			}
		}
	}
	
	
	/// <summary>
	/// Defaults 2.5, 1.0, 4.5 and 2.0 are restored by Reset before the flags are read.
	/// </summary>
	float customBreathPacerIn = 2.5f;
	
	public float CustomBreathPacerIn
	{
		get
		{
			return ( customBreathPacerIn );
		}
		
		set
		{
			// An exact float compare; assigning the same value sends nothing.
			if( customBreathPacerIn == value )
			{
				return;
			}
			customBreathPacerIn = value;
			if( SVClient.instance != null && SVClient.instance.IsConnected() )
			{
				// When connected, UserPreference is always sent; ApplyToPacer is added only while
				// the custom pacer is wanted, so edits made while it is inactive are sent with
				// UserPreference alone.
				var command = SVClient.CustomBreathPacerCommandFlag.UserPreference;
				if( wantsCustomBreathPacer )
				{
					command |= SVClient.CustomBreathPacerCommandFlag.ApplyToPacer;
				}
				SVClient.instance.SendCustomBreathPacerInTime( customBreathPacerIn, command );
			}
		}
	}
	
	float customBreathPacerHoldIn = 1.0f;
	
	public float CustomBreathPacerHoldIn
	{
		get
		{
			return ( customBreathPacerHoldIn );
		}
		
		set
		{
			if( customBreathPacerHoldIn == value )
			{
				return;
			}
			
			customBreathPacerHoldIn = value;
			if( SVClient.instance != null && SVClient.instance.IsConnected() )
			{
				var command = SVClient.CustomBreathPacerCommandFlag.UserPreference;
				if( wantsCustomBreathPacer )
				{
					command |= SVClient.CustomBreathPacerCommandFlag.ApplyToPacer;
				}
				SVClient.instance.SendCustomBreathPacerHoldInTime( customBreathPacerHoldIn, command );
			}
		}
	}
	
	float customBreathPacerOut = 4.5f;
	
	public float CustomBreathPacerOut
	{
		get
		{
			return ( customBreathPacerOut );
		}
		
		set
		{
			if( customBreathPacerOut == value )
			{
				return;
			}
			
			customBreathPacerOut = value;
			if( SVClient.instance != null && SVClient.instance.IsConnected() )
			{
				var command = SVClient.CustomBreathPacerCommandFlag.UserPreference;
				if( wantsCustomBreathPacer )
				{
					command |= SVClient.CustomBreathPacerCommandFlag.ApplyToPacer;
				}
				SVClient.instance.SendCustomBreathPacerOutTime( customBreathPacerOut, command );
			}
		}
	}
	
	float customBreathPacerHoldOut = 2.0f;
	
	public float CustomBreathPacerHoldOut
	{
		get
		{
			return ( customBreathPacerHoldOut );
		}
		
		set
		{
			if( customBreathPacerHoldOut == value )
			{
				return;
			}
			
			customBreathPacerHoldOut = value;
			if( SVClient.instance != null && SVClient.instance.IsConnected() )
			{
				var command = SVClient.CustomBreathPacerCommandFlag.UserPreference;
				if( wantsCustomBreathPacer )
				{
					command |= SVClient.CustomBreathPacerCommandFlag.ApplyToPacer;
				}
				SVClient.instance.SendCustomBreathPacerHoldOutTime( customBreathPacerHoldOut, command );
			}
		}
	}
	
	public void SetAttributes (IDictionary<string, string> attributes)
	{
		// Null is ignored. Each of the four keys is handled independently: a missing or
		// unparseable value, parsed in the current culture, leaves the current timing. There is no
		// equality check and no UserPreference flag, and timings are sent only while connected
		// with the custom pacer wanted.
		if (attributes == null)
		{
			return;
		}
        
		SVClient server = ((SVClient.instance != null) && SVClient.instance.IsConnected()) ? SVClient.instance : null;

		string stringValue;
		float floatValue;

		if ((attributes.TryGetValue("CustomBreathPacerInTime", out stringValue)) && (float.TryParse(stringValue, out floatValue)))
		{
			customBreathPacerIn = floatValue;
			if( server != null && wantsCustomBreathPacer )
			{
				server.SendCustomBreathPacerInTime( customBreathPacerIn, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
			}
		}

		if ((attributes.TryGetValue("CustomBreathPacerHoldInTime", out stringValue)) && (float.TryParse(stringValue, out floatValue)))
		{
			customBreathPacerHoldIn = floatValue;
			if( server != null && wantsCustomBreathPacer )
			{
				server.SendCustomBreathPacerHoldInTime( customBreathPacerHoldIn, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
			}
		}

		if ((attributes.TryGetValue("CustomBreathPacerOutTime", out stringValue)) && (float.TryParse(stringValue, out floatValue)))
		{
			customBreathPacerOut = floatValue;
			if( server != null && wantsCustomBreathPacer )
			{
				server.SendCustomBreathPacerOutTime( customBreathPacerOut, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
			}
		}

		if ((attributes.TryGetValue("CustomBreathPacerHoldOutTime", out stringValue)) && (float.TryParse(stringValue, out floatValue)))
		{
			customBreathPacerHoldOut = floatValue;
			if( server != null && wantsCustomBreathPacer )
			{
				server.SendCustomBreathPacerHoldOutTime( customBreathPacerHoldOut, SVClient.CustomBreathPacerCommandFlag.ApplyToPacer );
			}
		}
	}
    
    /// <summary>
    /// One-shot flag that forces the next Feedback assignment to send even when unchanged.
    /// </summary>
    bool feedbackNeedsRefreshing = false;
    
    /// <summary>
    /// One-shot flag that forces the next two-argument SetCurrentDifficultyLevel call to apply and
    /// raise the event even when the level is unchanged.
    /// </summary>
    bool difficultyLevelNeedsRefreshing = false;
	
	#region Difficulty Level
	
	/// <summary>
	/// Refers to an entry of SVClient.instance.DifficultyLevels either by index or as the Standard
	/// marker, resolved at each use against the server's StandardDifficultyLevel.
	/// default(DifficultyLevel) has no index, is not Standard, and so is invalid.
	/// </summary>
	public struct DifficultyLevel : IEquatable<DifficultyLevel>
	{
		private readonly int? value;
		private readonly bool isStandard;
		
		public static implicit operator DifficultyLevel(int param)
		{
			// No range check is made here; IsValid reports an out-of-range index.
			return new DifficultyLevel(param);
		}

		public static implicit operator DifficultyLevel(string name)
		{
			// Matches the server names exactly and case-sensitively, taking the first match; an
			// unknown name or a missing list gives the invalid default.
			if (SVClient.instance == null || SVClient.instance.DifficultyLevels == null)
				return new DifficultyLevel();

			for(int i = 0;i<SVClient.instance.DifficultyLevels.Length;i++)
				if (SVClient.instance.DifficultyLevels[i] == name)
					return new DifficultyLevel(i);

			return new DifficultyLevel();
		}
		
		public int? Number
		{
			get
			{
				// Standard is resolved on every read, so a change on the server is seen; an
				// invalid Standard returns its null value.
				if(isStandard && IsValid)
					return SVClient.instance.StandardDifficultyLevel;
				return value;
			}
		}
		
		private DifficultyLevel(int? value, bool isStandard = false)
		{
			this.value = value;
			this.isStandard = isStandard;
		}

		public static int Count
		{
			get
			{
				if (SVClient.instance == null || SVClient.instance.DifficultyLevels == null)
					return 0;
				return SVClient.instance.DifficultyLevels.Length;
			}
		}
		
		public bool IsValid
		{
			get
			{
				if(isStandard)
				{
					if(SVClient.instance != null)
						return SVClient.instance.StandardDifficultyLevel.HasValue;
					return false;
				}
				// Valid only from 0 to Count - 1; with no list Count is 0, so every index is
				// invalid.
				return value.HasValue && value.Value >= 0 && value.Value < Count;
			}
		}
		
		public static DifficultyLevel Standard
		{
			get
			{
				return new DifficultyLevel(null, true);
			}
		}

		public override bool Equals(object obj) 
		{
			if (obj == null) 
				return false;

			if (! (obj is DifficultyLevel)) 
				return false; 

			var other = (DifficultyLevel)obj;
			return Equals(other);
		}
		
		public bool Equals(DifficultyLevel other)
		{
			// Two Standard markers are equal even if the server has none; Standard equals an index
			// only when it matches the current server standard; two values without an index are
			// equal. Example: with StandardDifficultyLevel 2, Standard == 2 is true and Standard
			// == 3 is false.
			if(isStandard)
			{
				if (other.isStandard)
					return true;
				else if(other.value.HasValue)
				{
					if(SVClient.instance != null)
						if (SVClient.instance.StandardDifficultyLevel.HasValue)
							return other.value.Value == SVClient.instance.StandardDifficultyLevel.Value;
					return false;
				}
				return false;
			}
			else if(other.isStandard)
			{
				if(value.HasValue)
				{
					if(SVClient.instance != null)
						if (SVClient.instance.StandardDifficultyLevel.HasValue)
							return value.Value == SVClient.instance.StandardDifficultyLevel.Value;
					return false;
				}
				return false;
			}
			else if((other.value.HasValue) != value.HasValue)
				return false;
			else if (!value.HasValue)
				return true;
			return value.Value == other.value.Value;
		}

		public override int GetHashCode()
		{
			// Hashes the index, so Standard and the default both hash as 0.
			return value.GetValueOrDefault().GetHashCode();
		}

		public static bool operator == (DifficultyLevel first, DifficultyLevel second) 
		{
			return first.Equals(second);
		}

		public static bool operator != (DifficultyLevel first, DifficultyLevel second) 
		{
			return !first.Equals(second);
		}

		public string Name
		{
			get
			{
				// Null for an invalid level; otherwise the server's name for the index or for the
				// current standard.
				if (!IsValid)
					return null;
				if (isStandard)
					return SVClient.instance.DifficultyLevels[SVClient.instance.StandardDifficultyLevel.Value];
				return SVClient.instance.DifficultyLevels[value.Value];
			}
		}
	}
    
    static public IEnumerable<DifficultyLevel> DifficultyLevels
    {
	    get
	    {
		    // Lazy iterator evaluated at enumeration, yielding each index through the implicit int
		    // conversion; it is empty when the server has no list.
		    if (SVClient.instance == null || SVClient.instance.DifficultyLevels == null)
			    yield break;

		    for(int i = 0;i<SVClient.instance.DifficultyLevels.Length;i++)
			    yield return i;
	    }
    }
	
	DifficultyLevel difficultyLevel;
	
	/// <summary>
	/// Raised after every accepted change, whether it came from a user assignment or from the
	/// server.
	/// </summary>
	public event System.Action CurrentDifficultyLevelChanged;
    
    #region Accessors
    
    public static bool IsCoherence(DifficultyLevel difficultyLevel)
    {
        // A device named "HM" gives true whatever the level. With "HMD", the level's name must
        // contain "coherence", ignoring case, and an invalid level gives false. With neither
        // device the result is false.
        if(SVClient.instance == null)
            return false;
        if(SVClient.instance.DeviceExists("HM"))
            return true;
        if(SVClient.instance.DeviceExists("HMD"))
        {
            var name = difficultyLevel.Name;
            if(string.IsNullOrEmpty(name))
                return false;
            return name.IndexOf("coherence", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return false;
    }
	
	public bool IsUsingCoherence()
	{
		return IsCoherence(CurrentDifficultyLevel);
	}

	public DifficultyLevel CurrentDifficultyLevel
	{
		get
		{
			return difficultyLevel;
		}
		
		set
		{
			// User assignments are sent to the server.
			SetCurrentDifficultyLevel(value, true);
		}
	}

	void SetCurrentDifficultyLevel(DifficultyLevel newDifficultyLevel, bool send)
	{
		// Consumes the one-shot refresh flag, which is cleared even when nothing is sent.
		SetCurrentDifficultyLevel(newDifficultyLevel, send, difficultyLevelNeedsRefreshing);
		difficultyLevelNeedsRefreshing = false;
	}
	
	void SetCurrentDifficultyLevel(DifficultyLevel newDifficultyLevel, bool send, bool force)
	{
		// Uses DifficultyLevel.Equals, so switching between Standard and the same explicit index
		// counts as no change and is skipped unless forced.
		if (!force && difficultyLevel == newDifficultyLevel)
			return;
		difficultyLevel = newDifficultyLevel;
		if(send)
		{
			// Sending needs a connection, a named user and a number; Standard sends its resolved
			// index. An invalid level sends nothing, but the field is still updated and the event
			// still raised.
			if (SVClient.instance != null && SVClient.instance.IsConnected() && !string.IsNullOrEmpty(Name))
			{
				if(difficultyLevel.Number != null)
					SVClient.instance.SVSetDifficultyLevel(difficultyLevel.Number.Value, true);
			}
		}
		
		if (CurrentDifficultyLevelChanged != null)
			CurrentDifficultyLevelChanged();
	}

	
	void OnCurrentUserCurrentDifficultyLevelChanged()
	{
		// Server-driven, so it passes send false to avoid an echo. It is ignored with no user, and
		// a missing server level becomes the invalid default. It reads SVClient.instance directly,
		// which existed when the handler was attached.
		if (string.IsNullOrEmpty(Name))
			return;
		if(!SVClient.instance.CurrentDifficultyLevel.HasValue)
		{
			SetCurrentDifficultyLevel(new DifficultyLevel(), false);
			return;
		}
		SetCurrentDifficultyLevel(SVClient.instance.CurrentDifficultyLevel.Value, false);
	}
	
	void OnUserDifficultyLevelChanged(string userName)
	{
		// Also filtered by user name; it reads the server's CurrentDifficultyLevel rather than a
		// value carried with the event.
		if (string.IsNullOrEmpty(Name))
			return;
		if (Name != userName)
			return;
		if(!SVClient.instance.CurrentDifficultyLevel.HasValue)
		{
			SetCurrentDifficultyLevel(new DifficultyLevel(), false);
			return;
		}
		
		SetCurrentDifficultyLevel(SVClient.instance.CurrentDifficultyLevel.Value, false);
	}
	
    #endregion
	#endregion
	
}
#pragma warning restore 660,661
