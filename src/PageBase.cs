/*
 * Base for pages that draw a title, a scrolling text box, a main image with an optional caption,
 * and main text; subclasses supply their own layout and drawing. The constructor loads a feedback
 * channel named by the subclass (HRV by default) unless a Pioneer build is already showing the
 * alternative coach scene for a page that uses it. LayoutAll stores the outer rectangles and marks
 * layout as pending. The next PassOnGUI then runs LayoutGUI, which sets styles and rects, calls
 * the subclass LayoutPage, and finally fits the main image and moves the main text below it.
 * PassOnGUI then draws the shared parts and calls PassOnGUIPage.
 */
using System;
using UnityEngine;

/*
Supports layout for title, main image, main text and text box.
*/
public abstract class PageBase
{
	public PageBase( ) : this( "HRV" )
    {
    }

    protected PageBase(string feedbackName)
    {
        mainImageTextStyle.font = Calc.DefaultFontProvider.GetFont( 22 );
        mainImageTextStyle.normal.textColor = Color.white;
        mainImageTextStyle.clipping = TextClipping.Overflow;
        mainImageTextStyle.alignment = TextAnchor.UpperCenter;
        mainImageTextStyle.wordWrap = false;

        // A null or empty feedback name skips loading any channel.
        if ( string.IsNullOrEmpty( feedbackName ) == false )
        {
            var channelSet = new TeldeTix.FeedbackChannelHandleSet( new TeldeTix.FeedbackChannelHandle( feedbackName ) );

            var shouldLoadFeedbackChannelSet = true;
            // Loading is skipped only when all four conditions hold: a client exists, the build is
            // Pioneer, the loaded level is the alternative coach scene, and the user's coach page
            // uses that scene.
            if ( SVClient.instance != null
              && SVClient.instance.IsPioneerVersion
              && Application.loadedLevelName == TeldeTix.Project.Config.Current.AlternativeCoachScene
              && PageNav.PageUsesAlternativeCoachScene( (PageNav.Page)ActiveUser.instance.GetCoachPage( ) ) )
            {
                shouldLoadFeedbackChannelSet = false;
            }

            if ( shouldLoadFeedbackChannelSet )
            {
                SVClient.instance.LoadFeedbackChannelSet( channelSet );
            }
        }
    }


    /*
           * member data
           */
	protected readonly TeldeTix.UnityEngine.GUIStyle		qr				= new TeldeTix.UnityEngine.GUIStyle();
	protected Rect						titleRect				= new Rect( 0, 0, 0, 0 );
    protected Rect						mainContentRect			= new Rect(0, 0, 0, 0);
    protected Rect						textBoxRect				= new Rect( 0, 0, 0, 0 );


	/// <summary>
	/// GUI-space rects used for drawing, computed during layout from the input rects above.
	/// </summary>
	protected Rect									titleTextRect			= new Rect( 0, 0, 0, 0 );
	/// <summary>
	/// Text wrappers; each Displayed property asks its wrapper for the text to show at a given
	/// style and width.
	/// </summary>
	private RTLSupport.BidirectionalText			titleTextRaw			= new RTLSupport.BidirectionalText();

	protected readonly TeldeTix.UnityEngine.GUIStyle 					textBoxTextStyle		= new TeldeTix.UnityEngine.GUIStyle();
	protected Rect									textBoxTextRect			= new Rect( 0, 0, 0, 0 );
	private RTLSupport.BidirectionalText			textBoxTextRaw			= new RTLSupport.BidirectionalText();
	protected readonly TeldeTix.UnityEngine.GUIStyle 					mainTextStyle			= new TeldeTix.UnityEngine.GUIStyle();
	protected Rect									mainTextRect			= new Rect( 0, 0, 0, 0 );
	/// <summary>
	/// Size of the main text content; when the text scrolls, its width is 16 less than
	/// mainTextRect.
	/// </summary>
	protected Rect									mainTextScrollArea		= new Rect(0, 0, 0, 0);
	protected Vector2								mainTextScrollPosition	= Vector2.zero;
	protected Rect									mainImageRect			= new Rect( 0, 0, 0, 0 );
    private RTLSupport.BidirectionalText			mainTextRaw				= new RTLSupport.BidirectionalText();


	protected float									textMargin				= 0f;
	/// <summary>
	/// Scroll position of the text box, kept apart from the main text scroll position; ResetScroll
	/// puts it back at the top.
	/// </summary>
	private Vector2									scrollPosition			= new Vector2( 0, 0 );


	/**
    * Path relative to resource directory
    **/
	public string audioFile = ""; 
	/// <summary>
	/// When set, layout places the shared audio player relative to the main image rect.
	/// </summary>
	public bool   playAudio = false;


	protected bool enabled = true;
    protected CoachAudioPlaylist.Item? audioPlaylistItem;
	protected bool canScrollMainText = false;
	protected Texture mainImage = null;
	/// <summary>
	/// Lets a page reserve main image space without a texture; the space then uses a 1:1 aspect
	/// ratio.
	/// </summary>
	protected bool calcMainImage = false;
	/// <summary>
	/// Distance between the main image and the top of the main content rect, as a fraction of the main content rect
	///  height. With 0 the main image starts at the top of the main content rect.
	/// </summary>
	protected float mainImageMarginYPercent = 0f;
	protected string suggestionDlgTitle = string.Empty;
	protected readonly TeldeTix.UnityEngine.GUIStyle mainImageTextStyle = new TeldeTix.UnityEngine.GUIStyle();
	private string mainImageText;
	private Rect mainImageTextRect;
    private Color? mainTextColor;
	protected bool textBoxShown = true;
	/// <summary>
	/// When set and the main text is non-empty, the text takes the image's top position and the
	/// image moves down.
	/// </summary>
	protected bool isMainTextAboveImage;

	/// <summary>
	/// Set by LayoutAll and by main text changes; PassOnGUI lays out once and then clears it.
	/// </summary>
	protected bool guiNeedsLayout = false;


    /*
    * member functions
    */
    public virtual void LayoutAll( Rect _textBoxRect, Rect _mainContentRect, Rect _titleRect, float _textMargin )
    {
		textBoxRect		= _textBoxRect;
        mainContentRect	= _mainContentRect;
        textMargin		= _textMargin;
		titleRect			= _titleRect;
		// The layout itself waits for the next PassOnGUI, so several calls in a row lead to only
		// one layout.
		guiNeedsLayout = true;
    }

    public abstract void LayoutPage( );

	private void LayoutGUIAll( )
	{
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont( 22 );
		textBoxTextStyle.wordWrap = true;
		textBoxTextStyle.normal.textColor = new Color( 0.247f, 0.247f, 0.247f, 1.0f );
		textBoxTextStyle.clipping = TextClipping.Overflow;
		textBoxTextStyle.alignment = textBoxTextRaw.GetAlignment( TextAnchor.UpperLeft );
		
		// Text box text fills the text box rect shrunk by the margin and converted to GUI
		// coordinates.
		textBoxTextRect =
			Calc.RectToGUI(
				Calc.ShrinkRect( textBoxRect, textMargin ) );
		

		mainTextStyle.font = Calc.DefaultFontProvider.GetFont( 22 );
		mainTextStyle.wordWrap = true;
        mainTextStyle.normal.textColor = MainTextColor;
		mainTextStyle.clipping = TextClipping.Overflow;
		
		mainTextRect =
			Calc.RectToGUI(
				Calc.ShrinkRect( mainContentRect, textMargin ) );
		// This main text rect is provisional; LayoutGUIPostPage recomputes it when there is a main
		// image.
		CalcMainTextScrollArea();
		
		
		qr.font = Calc.DefaultFontProvider.GetFont( 22 );
		qr.normal.textColor = MMComponentFactory.Instance.BaseColor;
		qr.clipping = TextClipping.Overflow;
		qr.alignment = titleTextRaw.GetAlignment( TextAnchor.UpperLeft );
		
		titleTextRect = new Rect( 0, 0, 0, 0 );
		// Centers one line of text vertically: the height of a sample with tall and descending
		// letters is subtracted from the title height and halved, so a 60-high title with 26-high
		// text gives an offset of 17.
		float ypos = (titleRect.height - qr.CalcSize( new GUIContent( "aqAQ" ) ).y) / 2.0f;
		titleTextRect =
			Calc.SizeRectInRect( 
				titleRect,
				1f, //x_scale
				1f, //y_scale
				Calc.Align.TopLeft,
				new Vector2( textMargin, ypos ),
				0f,
				true );
		
		// Keeps the title from running past the right screen edge; for example, xMax 1100 on a
		// 1024-wide screen removes 76 from the width.
		if ( titleTextRect.xMax > Screen.width )
		{
			titleTextRect.width -= (titleTextRect.xMax - Screen.width);
		}
		
		// When the title text is right-aligned, the rect is narrowed by one more margin.
		if ( qr.alignment == TextAnchor.UpperRight )
		{
			titleTextRect.width -= textMargin; //hack to avoid overlapping B/W
		}
	}

	private void CalcMainTextScrollArea()
	{
		if ( canScrollMainText )
		{
			// Measures the wrapped main text at the full rect width to decide whether it needs
			// scrolling.
			var text = mainTextRaw.GetTextToDisplay( mainTextStyle.Internal, mainTextRect.width );
			var height = mainTextStyle.CalcHeight( new GUIContent( text ), mainTextRect.width );

			// see if it Fits in the main text rectangle
			if ( height <= mainTextRect.height )
			{
				// The text fits, so scrolling resets and the content area is exactly as tall as
				// the text.
				mainTextScrollPosition		= Vector2.zero;
				mainTextScrollArea.width	= mainTextRect.width;
				mainTextScrollArea.height	= height;
			}
			else
			{
				mainTextScrollArea.width = mainTextRect.width - 16; // TextClipping.Overflow on android cuts off the last letters
				// MainTextDisplayed reads the scroll area width set on the previous line, so the
				// text is wrapped and measured again at the narrower width.
				mainTextScrollArea.height = mainTextStyle.CalcHeight( new GUIContent( MainTextDisplayed ), mainTextScrollArea.width );
			}
		}
		else
		{
			// Without scrolling, the content area equals the text rect, and MainTextDisplayed
			// wraps at the full rect width.
			mainTextScrollPosition     = Vector2.zero;
			mainTextScrollArea.size    = mainTextRect.size;
		}
	}

	public void LayoutGUIPostPage( )
	{
		if ( mainImage != null || calcMainImage )
		{
			// These hold the raw width and height, and only their ratio is used; an 800x600
			// texture gives 1.333, and no texture gives 1.
			float image_ar = 1.0f;
			float widthOverHeight = 1.0f;
			if ( mainImage != null )
			{
				image_ar		= mainImage.width;
				widthOverHeight = mainImage.height;
			}
				
			// The image gets up to the full width and 80% of the content height at that aspect
			// ratio, centered at the top and moved down by the margin percent rounded to whole
			// pixels.
			mainImageRect = Calc.SizeRectInRect(
				mainContentRect,
				1.0f, //x_scale
				0.8f, //y_scale
				Calc.Align.TopCenter,
				new Vector2( 0.0f, Mathf.Round( mainImageMarginYPercent * mainContentRect.height ) ), //position
				image_ar / widthOverHeight,
				false );
			// Main text gets the content area below the image, shrunk by the margin; the image
			// rect is converted to GUI space only afterward, so both rects passed to
			// ShrinkRectToFitBelow are in the same space.
			mainTextRect =
				Calc.RectToGUI(
					Calc.ShrinkRect(
						Calc.ShrinkRectToFitBelow( mainContentRect, mainImageRect ),
						textMargin ) );
			mainImageRect = Calc.RectToGUI( mainImageRect );

			if ( isMainTextAboveImage && string.IsNullOrEmpty( MainText ) == false )
			{
				mainTextRect.y = mainImageRect.y;
				// Example: image y 100, content height 500 and image height 300 move the image to
				// y 295.
				mainImageRect.y = mainImageRect.y + mainContentRect.height - mainImageRect.height - 5;
			}
				
			// The scroll area is recomputed because the main text rect has just changed.
			CalcMainTextScrollArea();
			mainImageTextRect		= mainImageRect;
			// The caption rect is the image rect with one line height removed from the top.
			mainImageTextRect.y		+= mainImageTextStyle.lineHeight;
			mainImageTextRect.height = mainImageTextRect.height - mainImageTextStyle.lineHeight;
			
			if ( playAudio )
			{
				PageNav.audioPlayer.BuildStandardLocation( mainImageRect );
			}
		}
	}

	public void LayoutGUI( )
	{
		LayoutGUIAll( );
		LayoutPage( );
		LayoutGUIPostPage( );
	}

	public virtual void InitPage( GraphLayoutImpl graphLayout, PageNav.InitBy initBy )
	{
	}
	
	public virtual bool Enabled
	{
        get
        {
            return enabled;
        }
		set
		{
			enabled = value;
		}
    }   
	
	public virtual bool IsComplete
	{
		get{ return false; }
		private set{}
	}   

	public virtual bool NavNext( ) { return false; }
	
	public virtual bool NavPrev( ) { return false; }	

	public string SuggestionDlgTitle
	{
		get { return suggestionDlgTitle; }
		private set { }
	}
	
	public virtual void CleanupPage( )
	{
	}
	
	public abstract void PassOnGUIPage( );

	
	
	
	public void ResetScroll( )
    {
        scrollPosition = new Vector2( 0, 0 );
    }
	
	
	
	/// <summary>
	/// Draw order is text box, image, caption, main text, title, then the page's own content, so
	/// later items are drawn over earlier ones.
	/// </summary>
	public void PassOnGUI( )
    {
		if ( guiNeedsLayout )
		{
			LayoutGUI( );
			guiNeedsLayout = false;
		}


		if ( textBoxShown )
		{
			RenderTextBox();
		}
        
		if ( mainImage != null )
        {
			GUI.DrawTexture( mainImageRect, mainImage );
		}

		
		if ( string.IsNullOrEmpty(mainImageText) == false )
			GUI.Label( mainImageTextRect, mainImageText, mainImageTextStyle.Internal );
		
		
		if ( MainTextDisplayed != "" )
        {
			// A scroll view is opened only when scrolling is allowed and the measured text is
			// taller than its rect.
			if ( canScrollMainText && mainTextScrollArea.height > mainTextRect.height )
			{
                mainTextScrollPosition = GUI.BeginScrollView( mainTextRect, mainTextScrollPosition, mainTextScrollArea );
				GUI.Label( mainTextScrollArea, MainTextDisplayed, mainTextStyle.Internal );
                GUI.EndScrollView( );
			}
			else
			{
	            GUI.Label( mainTextRect, MainTextDisplayed, mainTextStyle.Internal );
			}
        }

		if ( titleTextDisplayed != "" )
		{
			GUI.Label( titleTextRect, titleTextDisplayed, qr.Internal );
		}

		PassOnGUIPage( );
   }



	protected string titleText
	{
		get { return titleTextRaw.Text; }
		set
		{
			// Null is stored as an empty string, and text equal to the stored value is not
			// assigned again.
			if ( titleTextRaw.Text != ( value ?? "" ) )
			{
				titleTextRaw.Text = value ?? "";
			}
		}
	}

	protected string titleTextDisplayed
	{
		get { return titleTextRaw.GetTextToDisplay( qr.Internal, titleTextRect.width ); }
	}
	


	protected string textBoxText
	{
		get { return textBoxTextRaw.Text; }
		set
		{
			if ( textBoxTextRaw.Text != ( value ?? "" ) )
			{
				textBoxTextRaw.Text = value ?? "";
				// Non-empty text gets a trailing newline, so the stored value differs from the
				// input; setting the same text again rewrites it with the same result.
				if ( 0 != textBoxTextRaw.Text.Length )
					textBoxTextRaw.Text += "\n";
			}
		}
	}

	protected string textBoxTextDisplayed
	{
		get { return textBoxTextRaw.GetTextToDisplay( textBoxTextStyle.Internal, textBoxTextRect.width ); }
	}

	
	private void RenderTextBox( )
	{
		GUILayout.BeginArea( textBoxTextRect );
		// Layout mode inside the fixed text box rect lets the text box scroll on its own when its
		// label grows taller than the area.
		scrollPosition = GUILayout.BeginScrollView( scrollPosition );
		GUILayout.Label( textBoxTextDisplayed, textBoxTextStyle.Internal );
		GUILayout.EndScrollView( );
		GUILayout.EndArea( );
	}
	
	
	
	
	
	
	protected string MainText
	{
		get { return mainTextRaw.Text; }
		set
		{
			if ( mainTextRaw.Text != ( value ?? "" ) )
			{
				mainTextRaw.Text = value ?? "";
				// Unlike the title and text box setters, a main text change starts a full relayout
				// on the next PassOnGUI, because the scroll area depends on the text height.
				guiNeedsLayout = true;
			}
		}
	}

	public string MainImageText
	{
		get { return mainImageText; }
		set { mainImageText = value; }
	}
	
	protected string MainTextDisplayed
	{
		// Wraps at the scroll area width, which is 16 narrower than the rect when the text
		// scrolls.
		get { return mainTextRaw.GetTextToDisplay( mainTextStyle.Internal, mainTextScrollArea.width ); }
	}

    protected Color MainTextColor
    {
        get
        {
            // With no color set, the shared base color is used.
            if ( mainTextColor == null )
            {
                return MMComponentFactory.Instance.BaseColor;
            }
            else
            {
                return mainTextColor.Value;
            }
        }

        set
        {
            mainTextColor = value;
        }
    }

	public System.Nullable<CoachAudioPlaylist.Item> AudioPlaylistItem
	{
		get { return audioPlaylistItem; }
	}

	public virtual bool UserInputCaptured
	{
		get
		{
			return false;
		}
	}

	public virtual void PassUpdate( )
	{
		
	}

    public virtual void PostOnGUI( )
    {
    }
}
