using TeldeTix.UnityEngine;
using UnityEngine;
using Resources = TeldeTix.Resources;

/// <summary>
/// A navigation bar for multi-session review pages.
/// </summary>
public class MMReviewNavigationBar : MMHorizontalNavBar
{
	/// <summary>
	/// The # of dummy buttons prepended to buttons. "dummy" buttons are defined as buttons that
	/// do not have any image, text, or function. They are simple empty pushbuttons that have not
	/// actions. They are here to simplify later modifications to this nav bar.
	/// </summary>
	protected const int dummyButtonCount = 5;

	/// <summary>
	/// If true, user may always save a screenshot. Otherwise, only users with screenshot priviliges may save screenshots.
	/// </summary>
	public bool AlwaysAllowSaveScreenshot;

	public new enum ButtonEnum
	{
		SaveScreenshot,
		Back,
		Count
	}

	/// <summary>
	/// These titles follow the dummy buttons, so their index in the bar is the ButtonEnum value
	/// plus 5.
	/// </summary>
	protected static readonly string[] buttonTitles = new string[2] { "save & print", "back" };

	private static readonly string saveButtonTitle = "save";

	protected MMReviewNavigationBar.ButtonEnum lastClickedButton = ButtonEnum.Count;

	protected static string[] GetButtonTitles()
	{
		string[] array = buttonTitles;
		// The hard-coded 5 here and below must stay equal to dummyButtonCount; ButtonEnum values
		// are offset by it.
		array = new string[buttonTitles.Length + 5];
		for (int i = 0; i < array.Length; i++)
		{
			if (i < 5)
			{
				array[i] = "dummy";
			}
			else
			{
				array[i] = buttonTitles[i - 5];
			}
		}
		return array;
	}

	/// <summary>
	/// The most recently clicked button, of type MMReviewNavigationBar.ButtonEnum.
	/// </summary>
	public ButtonEnum LastClickedButton => lastClickedButton;

	public MMReviewNavigationBar()
		: base(GetButtonTitles(), true)
	{
		// Dummy buttons are hidden; real buttons get 20-point text.
		for (int i = 0; i < buttons.Count; i++)
		{
			if (i < 5)
			{
				buttons[i].Visible = false;
			}
			else
			{
				buttons[i].FontSize = 20;
			}
		}
		// Index 5 is the first real button, SaveScreenshot.
		PushButton pushButton = buttons[5];
		pushButton.Icon = Resources.Load<Texture>("gui/save_screenshot");
		pushButton.IconHover = pushButton.Icon;
	}

	protected override void OnButtonClicked(int buttonIndex)
	{
		// A click on a dummy button would give a negative enum value; they are hidden, so no case
		// matches.
		lastClickedButton = (ButtonEnum)(buttonIndex - 5);
		switch (lastClickedButton)
		{
		case ButtonEnum.Back:
			break;
		case ButtonEnum.SaveScreenshot:
			if (AlwaysAllowSaveScreenshot || ScreenCapture.IsPrintingSupported)
			{
				ScreenCapture.Instance.Save();
			}
			break;
		}
	}

	protected override void PassOnGUI()
	{
		PushButton pushButton = buttons[5];
		// The save button appears only if allowed; its title says "save & print" only when
		// printing is supported.
		bool flag = AlwaysAllowSaveScreenshot || ScreenCapture.IsPrintingSupported;
		if (pushButton.Visible != flag)
		{
			pushButton.Visible = flag;
			needsLayout = true;
		}
		if (flag)
		{
			string title = ((!ScreenCapture.IsPrintingSupported) ? saveButtonTitle : buttonTitles[0]);
			if (pushButton.Title != title)
			{
				pushButton.Title = title;
				needsLayout = true;
			}
		}
		base.PassOnGUI();
	}
}
