/*
 * A page with no layout or drawing of its own; callers use it to set the shared title, main text,
 * text box text and main image.
 */
using UnityEngine;
using TeldeTix.Project;

public class PageCoachEase
:	PageBase
{

	public override void PassOnGUIPage()
	{
   }

   public override void LayoutPage( )
   {
   }



    public void SetTitle( string _text )
    {
        titleText = _text;
    }

    public void SetMainText( string _text )
    {
		MainText = _text;
    }

	public void SetTextBoxText( string _text )
    {
		textBoxText = _text;
    }

    public Texture MainTexture
    {
        get { return mainImage; }
        set { if ( value != null ) mainImage = value; }
    }
	
}
