/*
 * Draws an IMGUI prompt window with a text block and a column of RollButtons, and reports the
 * pressed button by returning its caller-supplied id from Render. Setters and the button methods
 * mark needsLayout. Render, called on every GUI pass, runs Layout after such a change or a screen
 * resize and then draws WindowFunc through GUI.Window. Layout sizes every button to the widest
 * one, matches the text width to that size, stacks Top-anchored buttons under the text and
 * Bottom-anchored ones up from the window's bottom edge, and centres the window.
 */
using System;
using TeldeTix.UnityEngine;
using UnityEngine;

public class PromptDialog
{
  public enum ButtonAnchor { Top, Bottom }

  /// <summary>
  /// One layout slot: button is null for a spacer, and Layout fills in rect.
  /// </summary>
  private struct ButtonData
  {
    public RollButton button;

    public ButtonAnchor anchor;

    public Rect rect;
  }

  protected static readonly float buttonRightOffset = 25f;

  protected static readonly float textAreaPercentWidth = 0.21f;

  protected static readonly float buttonVMargin = 5f;

  protected static readonly float buttonHMargin = 12f;

  protected static readonly float windowTitleHeight = 20f;

  /// <summary>
  /// Button width divided by this gives button height, so a button 144 px wide is 20 px tall.
  /// </summary>
  protected static readonly float buttonRatio = 7.2f;

  protected const int textFontSize = 16;

  protected TeldeTix.UnityEngine.GUIStyle windowStyle;

  protected Texture2D windowTexture;

  /// <summary>
  /// buttons and buttonsIDs are parallel arrays indexed by slot. Only the first actualButtonCount
  /// entries are live, and both arrays double together when full.
  /// </summary>
  private ButtonData[] buttons = new ButtonData[8];

  protected object[] buttonsIDs = new object[8];

  protected bool visible;

  protected string text = string.Empty;

  protected string title = string.Empty;

  protected int actualButtonCount;

  protected bool needsLayout = true;

  protected Rect windowRect = new Rect(0f, 0f, 0f, 0f);

  protected UnityEngine.GUIStyle textStyle = new UnityEngine.GUIStyle();

  protected int titleTextFontSize = 12;

  protected object lastResult;

  /// <summary>
  /// Screen size seen at the last relayout; it starts at 0, so the first visible Render lays out.
  /// </summary>
  protected int lastScreenWidth;

  protected int lastScreenHeight;

  protected Rect textRect = new Rect(0f, 0f, 0f, 0f);

  protected bool modal = true;

  protected Vector2 buttonSize = new Vector2(0f, 0f);

  protected int windowID = 2;

  protected int lastPressedButtonIndex = -1;

  protected int hoveredButtonIndex = -1;

  protected float maxButtonHeight;

  protected float minHeight;

  /// <summary>
  /// Raising the minimum above the current window height forces a relayout; lowering it takes
  /// effect only at the next layout caused by something else.
  /// </summary>
  public float MinimalHeight
  {
    get
    {
      return this.minHeight;
    }
    set
    {
      this.minHeight = value;
      if (this.minHeight > this.windowRect.height)
      {
        this.needsLayout = true;
      }
    }
  }

  private bool windowGUIEnabled = true;

  public PromptDialog()
  {
    this.textStyle.clipping = TextClipping.Overflow;
    this.textStyle.font = Calc.DefaultFontProvider.GetFont(textFontSize).Resource;
    this.textStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f);
    this.textStyle.alignment = TextAnchor.MiddleLeft;
    this.textStyle.wordWrap = true;
  }

  public Color TextColor
  {
    get
    {
      return this.textStyle.normal.textColor;
    }
    set
    {
      this.textStyle.normal.textColor = value;
    }
  }

  public Rect Rect
  {
    get
    {
      return this.windowRect;
    }
    set
    {
      this.windowRect = value;
      this.needsLayout = true;
    }
  }

  public virtual bool Visible
  {
    get
    {
      return visible;
    }
    // Only a change from hidden to visible clears the previous result and pressed index, so a
    // result lasts until the dialog is shown again.
    set
    {
      if (!visible && value)
      {
        lastResult = null;
        lastPressedButtonIndex = -1;
      }
      visible = value;
    }
  }

  public string Title
  {
    get
    {
      return title;
    }
    set
    {
      title = value;
      needsLayout = true;
    }
  }

  public string Text
  {
    get
    {
      return text;
    }
    set
    {
      text = value;
      needsLayout = true;
    }
  }

  public bool Modal
  {
    get
    {
      return modal;
    }
    set
    {
      modal = value;
    }
  }

  public float MaxButtonHeight
  {
    get
    {
      return maxButtonHeight;
    }
    set
    {
      maxButtonHeight = value;
    }
  }

  /// <summary>
  /// Keeps buttonSize as a running maximum so it is usable before the first layout, and Layout
  /// later recomputes it from all buttons. Width is the text width plus the Caret left offset plus
  /// 25, and height is width / 7.2, capped by MaxButtonHeight when that is positive.
  /// </summary>
  public void AddButton(string title, object id, ButtonAnchor anchor = ButtonAnchor.Top)
  {
    if (actualButtonCount == buttons.Length)
    {
      Array.Resize(ref buttons, buttons.Length * 2);
      Array.Resize(ref buttonsIDs, buttonsIDs.Length * 2);
    }
    buttons[actualButtonCount] = new ButtonData
    {
      button = new RollButton(RollButton.Type.Default, title),
      anchor = anchor,
    };
    buttonsIDs[actualButtonCount] = id;
    buttons[actualButtonCount].button.Build();
    float num = buttons[actualButtonCount].button.Style.CalcSize(new GUIContent(title)).x;
    float num2 = num + Caret.instance.GetTextLeft(num) + buttonRightOffset;
    if (num2 > buttonSize.x)
    {
      buttonSize.x = num2;
      buttonSize.y = num2 / buttonRatio;
      if (maxButtonHeight > 0f && buttonSize.y > maxButtonHeight)
      {
        buttonSize.y = maxButtonHeight;
      }
    }
    actualButtonCount++;
    needsLayout = true;
  }

  /// <summary>
  /// In Layout a spacer takes a slot and a button's height but draws nothing, and its buttonsIDs
  /// entry is not written.
  /// </summary>
  public void AddButtonSpacer(ButtonAnchor anchor = ButtonAnchor.Top)
  {
    if (actualButtonCount == buttons.Length)
    {
      Array.Resize(ref buttons, buttons.Length * 2);
      Array.Resize(ref buttonsIDs, buttonsIDs.Length * 2);
    }
    buttons[actualButtonCount] = new ButtonData
    {
      anchor = anchor,
    };
    actualButtonCount++;
    needsLayout = true;
  }

  /// <summary>
  /// Only the count is reset. Old entries stay in the arrays until later AddButton or
  /// AddButtonSpacer calls overwrite them.
  /// </summary>
  public void RemoveAllButtons()
  {
    actualButtonCount = 0;
    buttonSize.x = 0f;
    buttonSize.y = 0f;
    needsLayout = true;
  }

  public virtual object Render()
  {
    if (visible)
    {
      int num = Screen.width - lastScreenWidth;
      int num2 = Screen.height - lastScreenHeight;
      // A change of one pixel either way is ignored. A larger change in either dimension forces a
      // relayout, which also recentres the window.
      if (num < -1 || num > 1)
      {
        needsLayout = true;
        lastScreenWidth = Screen.width;
      }
      if (num2 < -1 || num2 > 1)
      {
        needsLayout = true;
        lastScreenHeight = Screen.height;
      }
      if (needsLayout)
      {
        Layout();
        needsLayout = false;
      }
      // GUI.enabled as it was before this dialog is saved for WindowFunc, which draws the window's
      // controls with it rather than with the value the modal step below leaves.
      windowGUIEnabled = GUI.enabled;
      windowRect = GUI.Window(windowID, windowRect, WindowFunc, title, windowStyle.Internal);
      // When modal, GUI drawn after this call in the same pass is disabled, and the caller's later
      // GUI code inherits that state.
      GUI.enabled = !modal;
    }
    return lastResult;
  }

  public object LastResult
  {
    get
    {
      return lastResult;
    }
  }

  protected virtual void Layout()
  {
    // The style is rebuilt from the skin's window style on every layout, so the 17 px steps below
    // never add up across calls.
    windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window");
    windowStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("window"));
    windowStyle.font = Calc.DefaultFontProvider.GetFont(titleTextFontSize);
    windowStyle.normal.textColor = new Color(1f, 1f, 1f);
    windowStyle.onNormal.textColor = new Color(1f, 1f, 1f);
    windowStyle.onHover.textColor = new Color(1f, 1f, 1f);
    if (!string.IsNullOrEmpty(title))
    {
      Vector2 vector = windowStyle.CalcSize(new GUIContent(title));
      vector.y -= windowStyle.padding.top + windowStyle.padding.bottom;
      // A title taller than the texture height minus 10 px switches to the x2 texture and then to
      // the x3 texture. Each step moves the content up and grows the top border and padding by 17
      // px.
      if (vector.y > (float)(windowTexture.height - 10))
      {
        windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x2");
        windowStyle.contentOffset = new Vector2(windowStyle.contentOffset.x, windowStyle.contentOffset.y - 17f);
        windowStyle.border.top += 17;
        windowStyle.padding.top += 17;
        if (vector.y > (float)(windowTexture.height - 10))
        {
          windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x3");
          windowStyle.contentOffset = new Vector2(windowStyle.contentOffset.x, windowStyle.contentOffset.y - 17f);
          windowStyle.border.top += 17;
          windowStyle.padding.top += 17;
        }
      }
    }
    windowStyle.normal.background = windowTexture;
    windowStyle.normal.background = windowTexture;
    windowStyle.onNormal.background = windowTexture;
    windowStyle.onHover.background = windowTexture;
    textStyle.font = Calc.DefaultFontProvider.GetFont(textFontSize).Resource;
    // The title area height grows with screen height above FontProvider.TargetHeight, never falls
    // below 20 px, and is at least the content offset's shift.
    float num = Mathf.Max(1f, Screen.height / FontProvider.TargetHeight);
    float num2 = windowTitleHeight * num;
    if (windowStyle != null)
    {
      num2 = Mathf.Max(num2, Mathf.Abs(windowStyle.contentOffset.y));
    }
    // Text first wraps within 21% of the screen width, for example 403.2 px on a 1920 px screen,
    // before it is matched to the button width.
    textRect.width = (float)Screen.width * textAreaPercentWidth;
    buttonSize = new Vector2(0f, 0f);
    float num3 = 0f;
    float num4 = 0f;
    for (int i = 0; i < actualButtonCount; i++)
    {
      if (buttons[i].button != null)
      {
        num3 = buttons[i].button.Style.CalcSize(new GUIContent(buttons[i].button.text)).x;
        num4 = num3 + Caret.instance.GetTextLeft(num3) + buttonRightOffset;
        if (num4 > buttonSize.x)
        {
          buttonSize.x = num4;
          buttonSize.y = num4 / buttonRatio;
          if (maxButtonHeight > 0f && buttonSize.y > maxButtonHeight)
          {
            buttonSize.y = maxButtonHeight;
          }
        }
      }
    }
    Vector2 vector2 = buttonSize;
    if (text != string.Empty)
    {
      int rows;
      Vector2 vector3 = Calc.CalcSize(text, textStyle, textRect.width, out rows);
      // Single-row text shrinks to its measured width. Text and buttons are then made equally
      // wide: wrapped text is measured again when it widens, and button height follows the ratio
      // when the buttons widen.
      if (rows == 1)
      {
        textRect.width = vector3.x;
      }
      if (textRect.width < vector2.x)
      {
        textRect.width = vector2.x;
        if (rows > 1)
        {
          vector3 = Calc.CalcSize(text, textStyle, textRect.width, out rows);
        }
      }
      else if (textRect.width > vector2.x)
      {
        vector2.x = textRect.width;
        vector2.y = vector2.x / buttonRatio;
      }
      num2 += buttonVMargin;
      textRect.x = buttonHMargin;
      textRect.y = num2;
      textRect.height = vector3.y;
      num2 += vector3.y + buttonVMargin;
    }
    // Top buttons stack downward with 5 px gaps. Bottom buttons only reserve height here in num5
    // and are placed once the window height is known.
    num2 += buttonVMargin;
    float num5 = 0f;
    for (int j = 0; j < actualButtonCount; j++)
    {
      switch (buttons[j].anchor)
      {
        case ButtonAnchor.Top:
          buttons[j].rect.x = buttonHMargin;
          buttons[j].rect.y = num2;
          buttons[j].rect.width = vector2.x;
          buttons[j].rect.height = vector2.y;
          if (buttons[j].button != null)
          {
            buttons[j].button.rect = buttons[j].rect;
            buttons[j].button.Build();
          }
          num2 += vector2.y + buttonVMargin;
          break;
        case ButtonAnchor.Bottom:
          num5 += vector2.y + buttonVMargin;
          break;
      }
    }
    num2 += buttonVMargin + num5;
    windowRect.width = buttonHMargin * 2f + vector2.x;
    // MinimalHeight applies only when positive, and any extra height ends up between the Top and
    // Bottom groups.
    windowRect.height = ((minHeight > 0f) ? Mathf.Max(minHeight, num2) : num2);
    if (num5 > 0f)
    {
      num2 = windowRect.height - buttonVMargin;
      // Walking backwards from the bottom edge puts the last added Bottom button lowest, so the
      // Bottom group keeps its added order from top to bottom.
      for (int num6 = actualButtonCount - 1; num6 >= 0; num6--)
      {
        switch (buttons[num6].anchor)
        {
          case ButtonAnchor.Top:
            continue;
        }
        num2 -= vector2.y + buttonVMargin;
        buttons[num6].rect.x = buttonHMargin;
        buttons[num6].rect.y = num2;
        buttons[num6].rect.width = vector2.x;
        buttons[num6].rect.height = vector2.y;
        if (buttons[num6].button != null)
        {
          buttons[num6].button.rect = buttons[num6].rect;
          buttons[num6].button.Build();
        }
      }
    }
    windowRect.x = ((float)Screen.width - windowRect.width) / 2f;
    windowRect.y = ((float)Screen.height - windowRect.height) / 2f;
  }

  protected virtual void OnPostButtonDraw(int buttonIndex)
  {
  }

  protected virtual void OnWindowPreRender()
  {
  }

  protected virtual void OnWindowPostRender()
  {
  }

  /// <summary>
  /// Hover is recorded before drawing so OnWindowPreRender and OnPostButtonDraw can read it, and
  /// where hovered buttons overlap the highest index wins.
  /// </summary>
  protected void WindowFunc(int id)
  {
    bool enabled = GUI.enabled;
    GUI.enabled = windowGUIEnabled;
    hoveredButtonIndex = -1;
    for (int i = 0; i < actualButtonCount; i++)
    {
      if (buttons[i].button != null && buttons[i].button.Over())
      {
        hoveredButtonIndex = i;
      }
    }
    OnWindowPreRender();
    GUI.Label(textRect, text, textStyle);
    for (int j = 0; j < actualButtonCount; j++)
    {
      // A click stores the slot's id and index, and Render returns that id until Visible is next
      // set from false to true.
      if (buttons[j].button != null && buttons[j].button.GUIButton())
      {
        lastResult = buttonsIDs[j];
        lastPressedButtonIndex = j;
      }
      OnPostButtonDraw(j);
    }
    OnWindowPostRender();
    GUI.enabled = enabled;
    // Only the title strip drags the window: it is padding.top high, or 20 px before the first
    // layout.
    GUI.DragWindow(new Rect(0f, 0f, 10000f, (windowStyle != null) ? windowStyle.padding.top : 20f));
  }

  /// <summary>
  /// Updates the label and grows buttonSize as AddButton does; the full resize happens at the next
  /// layout.
  /// </summary>
  public void SetButtonTitle(int index, string title)
  {
    if (index >= 0 && index < buttons.Length)
    {
      if (buttons[index].button == null)
      {
        Debug.LogError("Button is null");
        return;
      }
      buttons[index].button.text = title;
      float num = buttons[index].button.Style.CalcSize(new GUIContent(title)).x;
      float num2 = num + Caret.instance.GetTextLeft(num) + buttonRightOffset;
      if (num2 > buttonSize.x)
      {
        buttonSize.x = num2;
        buttonSize.y = num2 / buttonRatio;
        if (maxButtonHeight > 0f && buttonSize.y > maxButtonHeight)
        {
          buttonSize.y = maxButtonHeight;
        }
      }
      needsLayout = true;
    }
  }

  /// <summary>
  /// An index outside the live buttons gives an empty rect instead of throwing.
  /// </summary>
  protected Rect GetButtonRect(int index)
  {
    if (index < 0 || index >= actualButtonCount)
    {
      return new Rect(0f, 0f, 0f, 0f);
    }
    return buttons[index].rect;
  }
}
