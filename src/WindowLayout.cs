/*
 * Scales the UI to the current screen against a reference resolution, 1024x768 by default.
 * OnFontScale takes the smaller of the width and height ratios as the font scale and derives
 * button spacing from it. OnWindowResize also fits the reference aspect ratio inside the screen
 * and keeps the leftover pixels as extra width or height. It then calls Caret.instance.LayoutAll
 * after every value has been stored.
 */
using UnityEngine;

public class WindowLayout {
	// caclulate the layout depends on screen size.

	private float fontScale = 1;
	private float ratio =1;
	private readonly float standardRatio;
	private readonly int standardScreenWidth;
	private readonly int standardScreenHeight;
	private int extraWidth=0;
	private int extraHeight=0;
	private int standardWidth;
	private int standardHeight;
	private float buttonSpacing=8;
	private const float scrollBarWidth=20;
	public static readonly WindowLayout Instance = new WindowLayout();
	/// <summary>
	/// The default reference is 1024x768, which gives a standard ratio of about 1.333.
	/// </summary>
	public WindowLayout():this(1024,768){
	}
	
	public WindowLayout(int standardScreenWidth,int standardScreenHeight){
		this.standardScreenWidth = standardScreenWidth;
		this.standardScreenHeight = standardScreenHeight;
		this.standardWidth = standardScreenWidth;
		this.standardHeight = standardScreenHeight;
		this.standardRatio =  (float)standardScreenWidth/(float)standardScreenHeight;
	}
	
	public void OnFontScale(int screenWidth,int screenHeight){
		var wf = screenWidth*1f/standardScreenWidth;
		var wh = screenHeight*1f/standardScreenHeight;
		// The smaller factor is used so that scaled content fits in both dimensions. For
		// 1920x1080, wf is 1.875 and wh is 1.40625, so fontScale is 1.40625 and buttonSpacing is
		// 11.25.
		if(wh<wf){
			this.fontScale = wh;
		}else{
			this.fontScale = wf;
		}
		buttonSpacing = 8*fontScale;
	}
	
	public void OnFontScale(){
		OnFontScale(Screen.width, Screen.height);
	}
	
	public float GetButtonSpacing(){
		return buttonSpacing;
	}
	
	public float GetFontScale(){
		return fontScale;
	}
	
	public void OnWindowResize(int screenWidth,int screenHeight){
		OnFontScale(screenWidth,screenHeight);
		extraWidth = 0;
		extraHeight = 0;
		this.standardWidth = screenWidth;
		this.standardHeight = screenHeight;
		ratio = standardWidth*1f/standardHeight;
		// A wider screen keeps the full height. For 1920x1080 (ratio 1.777), standardWidth is
		// floor(1080*1.333) = 1440 and extraWidth is 480. A taller screen trims the height
		// instead. An exact ratio match leaves both extras at zero.
		if(ratio> standardRatio) {
			standardWidth = Mathf.FloorToInt(screenHeight * standardRatio);
			extraWidth = screenWidth - standardWidth;
		}else if(ratio<standardRatio){
			standardHeight = Mathf.FloorToInt(screenWidth / standardRatio);
			extraHeight = screenHeight - standardHeight;
		}
		// Runs last so that the relayout reads the updated sizes.
		Caret.instance.LayoutAll();
	}
	
	public void OnWindowResize(){
		OnWindowResize(Screen.width,Screen.height);
	}
	
	public int GetStandardWidth(){
		return standardWidth;
	}
	
	public int GetStandardHeight(){
		return standardHeight;
	}
	
	public int GetExtraWidth(){
		return extraWidth;
	}
	
	public int GetExtraHeight(){
		return extraHeight;
	}
	
	public float GetRatio(){
		return ratio;
	}

	public static float GetScrollbarWidth()
	{
		return scrollBarWidth;
	}

}
