/*
 * Draws a demo's on-screen interface with Unity's immediate-mode GUI. The pieces are a bottom bar
 * of effect buttons taken from whichever child button bar is current, an info box describing the
 * control under the mouse, an FPS readout, a watermark label, fading text messages, and an
 * interrupt button shown while the player avatar is warming up an effect. Awake collects the child
 * bars, and Start finds the avatar if it was left unassigned and sorts the bars by name. Update
 * handles keyboard shortcuts and gathers frame timing, while OnGUI runs once per GUI event. Hover
 * state is reset and detected only on Repaint events, so the info box reflects the hover found in
 * an earlier Repaint; key presses and clicks both end in OnButton.
 */
using UnityEngine;
using System;


[AddComponentMenu("")]
public class DemoInterfaceManagerRMFX : MonoBehaviour
{
    /// <summary>
    /// When left empty in the inspector, ResolvePlayerAvatar tries to fill it; while it stays null
    /// the interrupt button is never drawn.
    /// </summary>
    public EffectResponderImplantRMFX	playerAvatar;

    /// <summary>
    /// Filled in Awake from this object's children and sorted by name in Start. The key handling,
    /// the bar drawing and both page methods all index it with currentBar, so they expect at least
    /// one bar.
    /// </summary>
    private DemoButtonBarRMFX[]			buttonBars;
        /// <summary>
        /// Index into buttonBars; the page methods wrap it in both directions.
        /// </summary>
        private int							currentBar = 0;

            public Texture				helpTexture;
            public TextAsset			helpDescription;
            public Texture				interruptTexture;
            public Texture				previousBarTexture;
            public Texture				nextBarTexture;
            public Texture2D			infoBoxBackgroundTexture;
            public Texture2D			buttonBackgroundTexture;
            public Font					messageFont;
            private Rect				infoBoxRect;
            private GUIStyle			infoBoxStyle;
            private GUIStyle			infoBoxTextAreaStyle;
            /// <summary>
            /// Reused on every GUI pass to measure the info box text height for the current width.
            /// </summary>
            private GUIContent			infoBoxTextAreaStyleContent = new GUIContent();
            /// <summary>
            /// Set only at the end of a Repaint event, from whether anything was hovered. It also
            /// sets the bar's GUI alpha: 1.0 while hovering, 0.5 otherwise.
            /// </summary>
            private bool				showInfoBox = false;
            /// <summary>
            /// Rebuilt only when the hovered control changes; an empty string suppresses the box.
            /// </summary>
            private string				infoBoxText = "";
            private Rect				buttonBarRect;
            private GUIStyle			barStyle;
            private GUIStyle			buttonStyle;
            private GUIStyle			arrowStyle;
            private GUIStyle			barLabelStyle;
            private GUIStyle			messageStyle;
            /// <summary>
            /// The control found under the mouse during the current Repaint; NONE when nothing is
            /// hovered.
            /// </summary>
            private ButtonID			rollover_what;
            /// <summary>
            /// The hover target the current infoBoxText was built for, compared against
            /// rollover_what to avoid rebuilding the text on every event.
            /// </summary>
            private ButtonID			last_rollover_what;

    /// <summary>
    /// One slot per display message index 0 to 2, refreshed during Layout events and drawn in every
    /// event.
    /// </summary>
    private string[]					messages = new string[3];
    private float[]						messageFades = new float[3];

    /// <summary>
    /// The FPS readout is recomputed once more than this many real seconds have passed.
    /// </summary>
    private float						fpsInterval = 0.5f;
    private float						fpsElapsed = 0.0f;
    private string						framesPerSecond = "0.00";
    private int							frameCount = 0;
    /// <summary>
    /// Sums Time.timeScale / unscaledDeltaTime per frame, so the shown figure is the average frame
    /// rate scaled by time scale. At a steady 60 fps with scale 0.5, each frame adds about 30 and
    /// the label reads "FPS: 30.00"; while paused it reads 0.
    /// </summary>
    private float						accumTime = 0.0f;
    /// <summary>
    /// The 'T' key steps through this list. Starting from index 0, presses give 0, 0.5, 0, then 1
    /// again.
    /// </summary>
    private float[]						timeScales = {1.0f, 0.0f, 0.5f, 0.0f};
    private int							timeIndex = 0;
    /// <summary>
    /// Captured on the first Update; F11 returns to this size when leaving full screen.
    /// </summary>
    private int							startingWidth = 0;
    private int							startingHeight = 0;
    private bool						resolutionSaved = false;


    /// <summary>
    /// BUTTON_1 to BUTTON_8 have the values 1 to 8, so an action index i is stored as
    /// (ButtonID)(i+1) and recovered as value minus 1.
    /// </summary>
    private enum ButtonID
    {
        NONE = 0,
        BUTTON_1,
        BUTTON_2,
        BUTTON_3,
        BUTTON_4,
        BUTTON_5,
        BUTTON_6,
        BUTTON_7,
        BUTTON_8,
        HELP,
        BAR_LABEL,
        UP_ARROW,
        DOWN_ARROW
    }


    void Awake()
    {
        // Also includes a DemoButtonBarRMFX on this object itself, if there is one.
        buttonBars = GetComponentsInChildren<DemoButtonBarRMFX>();

        // Wraps currentBar into the range of bars that were found.
        currentBar = currentBar % buttonBars.Length;
    }

    // Start() is called after all Awake()'s and before the first Update()
    void Start()
    {
        // Only looks the avatar up when the inspector left playerAvatar empty.
        ResolvePlayerAvatar();

        // Sorting by object name makes the bar order, and PageUp/PageDown cycling, follow names
        // rather than hierarchy order.
        Array.Sort(buttonBars, CompareObjectsByName);
    }

    // Update() is called when ever a frame is rendered
    void Update()
    {
        // Records the screen size only once, on the first frame.
        if (!resolutionSaved)
        {
            startingWidth = Screen.width;
            startingHeight = Screen.height;
            resolutionSaved = true;
        }


        // Escape hands shutdown to SVClient.ShutDown.
        if (Input.GetKeyDown("escape"))
        {
            SVClient.ShutDown();
        }

        // The shortcut checks form one else-if chain, so at most one of them acts per frame, in
        // the order h, t, F11, PageUp, PageDown, then the digits.
        if (Input.anyKeyDown)
        {
            if (Input.GetKeyDown("h"))
            {
                RMFXCore.ToggleGUIGraphicsVisibility();
            }
            else
            if (Input.GetKeyDown("t"))
            {
                // Wraps the index past the end of timeScales back to 0.
                timeIndex = (timeIndex+1) % timeScales.Length;

                Time.timeScale = timeScales[timeIndex];

                RMFXCore.DisplayTextMessage("Time.timeScale = " + Time.timeScale.ToString());
            }
            else
            if (Input.GetKeyDown(KeyCode.F11))
            {
                if (Screen.fullScreen)
                {
                    // Leaving full screen restores the windowed size saved on the first frame.
                    Screen.SetResolution(startingWidth, startingHeight, false);
                }
                else
                {
                    Resolution[] res = Screen.resolutions;

                    // The last entry of Screen.resolutions is used as the full-screen size.
                    Screen.SetResolution(res[res.Length-1].width, res[res.Length-1].height, true);
                }
            }
            else
            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                GoToPreviousBarPage();
            }
            else
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                GoToNextBarPage();
            }
            else
            {
                // Digit keys 1 to 9 map to action indices 0 to 8. The loop is capped by both the
                // bar's action count and nine keys, and only the first pressed digit fires.
                for (int i = 0; i < buttonBars[currentBar].actions.Length && i < 9; ++i)
                {
                    if (Input.GetKeyDown(KeyCode.Alpha1+i))
                    {
                        OnButton(i);

                        break;
                    }
                }
            }
        }

        fpsElapsed += Time.unscaledDeltaTime;
        // Example: at 50 fps real time and scale 1, each frame adds 1 / 0.02 = 50.
        accumTime += Time.timeScale / Time.unscaledDeltaTime;
        ++frameCount;
        if (fpsElapsed > fpsInterval)
        {
            // Averages the per-frame rates gathered over the interval. Every counter is then
            // reset, so each interval stands alone.
            float fps = accumTime / frameCount;

            framesPerSecond = System.String.Format("FPS: {0:F2}", fps);

            accumTime = 0.0f;
            frameCount = 0;
            fpsElapsed = 0.0f;
        }
    }

    void OnGUI()
    {
        // The 'h' key toggles this hidden state, which suppresses the whole interface, including
        // messages and FPS.
        if (RMFXCore.GUIGraphicsAreHidden())
        {
            return;
        }

        // Each style is built once, on first use inside OnGUI, because GUI.skin can only be read
        // during OnGUI.
        if (infoBoxStyle == null)
        {
            infoBoxStyle = new GUIStyle(GUI.skin.GetStyle("Box"));

            if (infoBoxBackgroundTexture != null)
            {
                infoBoxStyle.normal.background = infoBoxBackgroundTexture;
            }
        }

        if (infoBoxTextAreaStyle == null)
        {
            infoBoxTextAreaStyle = new GUIStyle(GUI.skin.GetStyle("Label"));
            infoBoxTextAreaStyle.richText = true;
        }

        if (buttonStyle == null)
        {
            buttonStyle = new GUIStyle(GUI.skin.GetStyle("Button"));
            buttonStyle.margin = new RectOffset(2, 2, 2, 2);
            buttonStyle.padding = new RectOffset(6, 6, 3, 3);
        }

        if (arrowStyle == null)
        {
            arrowStyle = new GUIStyle(GUI.skin.GetStyle("Button"));
            arrowStyle.margin = new RectOffset(0, 0, 0, 0);
            arrowStyle.padding = new RectOffset(0, 0, 0, 0);
        }

        if (barLabelStyle == null)
        {
            barLabelStyle = new GUIStyle(GUI.skin.GetStyle("Label"));
            barLabelStyle.margin = new RectOffset(2, 2, 2, 2);
            barLabelStyle.padding = new RectOffset(6, 6, 3, 3);
            barLabelStyle.alignment = TextAnchor.MiddleLeft;
        }

        if (barStyle == null)
        {
            barStyle = new GUIStyle(GUI.skin.GetStyle("Button"));
            // Both normal and hover states use the same background, but with half-transparent red
            // and green text.
            barStyle.normal.background = buttonBackgroundTexture;
            barStyle.normal.textColor = new Color(1,0,0, 0.5f);
            barStyle.onNormal.textColor = new Color(1,0,0, 0.5f);
            barStyle.hover.background = buttonBackgroundTexture;
            barStyle.hover.textColor = new Color(0,1,0, 0.5f);

        }

        if (messageStyle == null)
        {
            messageStyle = new GUIStyle(GUI.skin.GetStyle("Label"));
            messageStyle.font = messageFont;
            messageStyle.fontSize = 18;
            messageStyle.margin = new RectOffset(0, 0, 0, 0);
            messageStyle.padding = new RectOffset(1, 1, 1, 1);
            messageStyle.richText = true;
        }



        // Sets the info box to a third of the screen width, clamped to 220..320. A 1920 wide
        // screen gives 640, clamped to 320; a 600 wide screen gives 200, raised to 220.
        float infoBoxWidth = Mathf.Ceil(Screen.width/3.0f);

        if (infoBoxWidth < 220)
        {
            infoBoxWidth = 220;
        }

        if (infoBoxWidth > 320)
        {
            infoBoxWidth = 320;
        }

        int infoBoxHeight = 400;

        // The bar spans the full width along the bottom 44 pixels; its 48 pixel height runs 4
        // pixels past the screen edge.
        buttonBarRect = new Rect(0,Screen.height-44, Screen.width, 48);
        // Placeholder position only; it is recomputed from the measured text height before the box
        // is drawn.
        infoBoxRect = new Rect(Screen.width-(infoBoxWidth+4), Screen.height-40-4-infoBoxHeight, infoBoxWidth, infoBoxHeight);


        if (playerAvatar != null)
        {
            if (playerAvatar.InWarmupPhase())
            {
                GUI_InterruptButton();
            }
        }

        GUI_DisplayFPS();

        GUI_DisplayWatermark();

        GUI_TextMessages();




        // Hover tests succeed only during Repaint (see MouseOverLastPaintedControl), so the reset
        // happens there too. Other events keep the previous Repaint's result.
        if (Event.current.type == EventType.Repaint)
        {
            rollover_what = ButtonID.NONE;
        }


        GUILayout.BeginArea(buttonBarRect);

            GUILayout.BeginHorizontal(barStyle);

                // Saved here and restored after the bar, so the bar's tint does not leak into the
                // info box drawn later.
                Color originalGUIColor = GUI.color;
                Color originalGUIBackgroundColor = GUI.backgroundColor;
                Color originalGUIContentColor = GUI.contentColor;

                // Dims the whole bar to half alpha while nothing is hovered.
                GUI.color              = new Color(1, 1, 1, (showInfoBox? 1.0f : 0.5f));
                GUI.backgroundColor    = buttonBars[currentBar].backgroundColor;
                GUI.contentColor       = buttonBars[currentBar].contentColor;

                GUILayout.FlexibleSpace();

                // Clicking the bar label advances to the next bar and blanks the info box.
                // last_rollover_what is left untouched, so a pointer still resting on the label
                // keeps the blank text until the hover target changes.
                if (GUILayout.Button(buttonBars[currentBar].barName+":", barLabelStyle, GUILayout.Height(38)))
                {
                    GoToNextBarPage();

                    rollover_what = ButtonID.NONE;
                    showInfoBox = false;
                    infoBoxText = " ";
                }
                else
                if (MouseOverLastPaintedControl())
                {
                    rollover_what = ButtonID.BAR_LABEL;
                }

                // Null actions are skipped but still use up their index, so button numbers, digit
                // keys and ButtonID values stay tied to array positions.
                for (int i = 0; i < buttonBars[currentBar].actions.Length; ++i)
                {
                    DemoActionRMFX action = buttonBars[currentBar].actions[i];

                    if (action == null)
                    {
                        continue;
                    }

                    if (action.effectInfo.iconTexture == null)
                    {
                        // Without an icon, the button shows its 1-based number, which matches its
                        // digit key.
                        if (GUILayout.Button((i+1).ToString(), GUILayout.MinWidth(38), GUILayout.Height(38)))
                        {
                            OnButton(i);
                        }
                    }
                    else
                    {
                        if (GUILayout.Button(action.effectInfo.iconTexture, buttonStyle))
                        {
                            OnButton(i);
                        }
                    }

                    // Checked right after each button, so whichever control contains the mouse
                    // during Repaint sets rollover_what.
                    if (MouseOverLastPaintedControl())
                    {
                        rollover_what = (ButtonID)(i+1);
                    }
                }

                GUILayout.BeginVertical(barStyle);

                    if (GUILayout.Button(previousBarTexture, arrowStyle, GUILayout.Width(32), GUILayout.Height(16)))
                    {
                        GoToPreviousBarPage();
                    }
                    if (MouseOverLastPaintedControl())
                    {
                        rollover_what = ButtonID.UP_ARROW;
                    }

                    if (GUILayout.Button(nextBarTexture, arrowStyle, GUILayout.Width(32), GUILayout.Height(16)))
                    {
                        GoToNextBarPage();
                    }
                    if (MouseOverLastPaintedControl())
                    {
                        rollover_what = ButtonID.DOWN_ARROW;
                    }

                GUILayout.EndVertical();

                GUILayout.Space(16);

                if (helpTexture != null)
                {
                    // The help button's click result is ignored; it exists so that hovering it
                    // shows the help text.
                    GUILayout.Button(new GUIContent(helpTexture, "A little help."), buttonStyle);

                    if (MouseOverLastPaintedControl())
                    {
                        rollover_what = ButtonID.HELP;
                    }
                }

                GUILayout.FlexibleSpace();

                // Restores the colours in reverse order of saving, before the horizontal group
                // closes.
                GUI.contentColor        = originalGUIContentColor;
                GUI.backgroundColor     = originalGUIBackgroundColor;
                GUI.color               = originalGUIColor;

            GUILayout.EndHorizontal();

        GUILayout.EndArea();



        if (showInfoBox)
        {
            // The text is rebuilt only when the hover target changes, not on every GUI event.
            if (last_rollover_what != rollover_what)
            {
                // The help button and both arrows share the same help text.
                if (rollover_what == ButtonID.HELP      ||
                    rollover_what == ButtonID.UP_ARROW  ||
                    rollover_what == ButtonID.DOWN_ARROW  )
                {
                    if (helpDescription != null)
                    {
                        infoBoxText = helpDescription.text;
                    }
                    else
                    {
                        infoBoxText = "[Demo Help Description Goes Here]";
                    }

                    // The header uses rich-text colour tags, which infoBoxTextAreaStyle renders
                    // because richText was enabled on it.
                    infoBoxText = "<color=#ffd200>HELP</color>\n\n" + infoBoxText;
                }
                else
                if (rollover_what == ButtonID.BAR_LABEL)
                {
                    if (buttonBars[currentBar].description != null)
                    {
                        infoBoxText = buttonBars[currentBar].description.text;
                    }
                    else
                    {
                        infoBoxText = "[Current Bar Description Goes Here]";
                    }

                    infoBoxText = "<color=#ffd200>" + buttonBars[currentBar].barName + "</color>\n\n" + infoBoxText;
                }
                else
                if (rollover_what == ButtonID.NONE)
                {
                    infoBoxText = "";
                }
                else
                {
                    // Turns the hover value back into an action index: BUTTON_3 (3) becomes index
                    // 2.
                    int actionIndex = (int)rollover_what - 1;

                    DemoActionRMFX action = buttonBars[currentBar].actions[actionIndex];

                    if (action.effectInfo.description != null)
                    {
                        infoBoxText = action.effectInfo.description.text;
                    }
                    else
                    {
                        infoBoxText = "";
                    }

                    // Falls back to a generic label, for example "Button 3", when the action has
                    // no description text.
                    if (infoBoxText == "")
                    {
                        infoBoxText = "Button " + ((int)rollover_what).ToString();
                    }

                    infoBoxText = "<color=#ffd200>" + action.effectInfo.title + "</color>\n\n" + infoBoxText;
                }

                last_rollover_what = rollover_what;
            }



            if (infoBoxText != "")
            {
                infoBoxTextAreaStyleContent.text = infoBoxText;

                // Measures how tall the wrapped text is at the clamped box width.
                float height = infoBoxTextAreaStyle.CalcHeight(infoBoxTextAreaStyleContent, infoBoxWidth);

                int padding = 4;

                int bottom = Screen.height - padding - 40;

                // Anchors the box 44 pixels above the screen bottom, so it sits on the bar, with a
                // height of text plus 18. On a 1080 high screen with 100 pixels of text, bottom is
                // 1036 and top is 918.
                infoBoxRect = Rect.MinMaxRect(Screen.width-(infoBoxWidth+padding), bottom - (height+18)
                                            , Screen.width-padding, bottom);


                GUILayout.BeginArea(infoBoxRect);

                    GUILayout.BeginHorizontal(infoBoxStyle);

                        GUILayout.TextArea(infoBoxText, infoBoxTextAreaStyle, GUILayout.ExpandHeight(true));

                    GUILayout.EndHorizontal();

                GUILayout.EndArea();
            }
        }



        // Updated only after a Repaint's hover tests, so the box appears or disappears on the GUI
        // pass after the hover change.
        if (Event.current.type == EventType.Repaint)
        {
            showInfoBox = (rollover_what != ButtonID.NONE);
        }
    }

    public void GoToPreviousBarPage()
    {
        // Steps back one bar, wrapping from the first bar to the last, and announces the new bar's
        // name.
        currentBar = currentBar == 0 ? buttonBars.Length - 1 : currentBar - 1;

        RMFXCore.DisplayTextMessage("Switching to " + buttonBars[currentBar].barName + " effects");
    }

    public void GoToNextBarPage()
    {
        // Steps forward one bar, wrapping from the last bar to 0.
        currentBar = (currentBar + 1) % buttonBars.Length;

        RMFXCore.DisplayTextMessage("Switching to " + buttonBars[currentBar].barName + " effects");
    }

    /// <summary>
    /// The shared end point for digit keys and bar clicks. Out-of-range indices and empty action
    /// slots do nothing.
    /// </summary>
    private void OnButton(int which)
    {
        if (which < 0 || which >= buttonBars[currentBar].actions.Length)
        {
            return;
        }

        if (buttonBars[currentBar].actions[which] != null)
        {
            buttonBars[currentBar].actions[which].Launch();
        }
    }

    private void GUI_DisplayFPS()
    {
        // A 100 by 50 area in the top-left corner, drawn at half alpha.
        GUILayout.BeginArea(Rect.MinMaxRect(4, 4, 104, 54));

            GUILayout.BeginHorizontal();

                Color originalGUIColor = GUI.color;
                GUI.color = new Color(1,1,1, 0.5f);

                GUILayout.Label(framesPerSecond, messageStyle);

                GUI.color = originalGUIColor;

            GUILayout.EndHorizontal();

        GUILayout.EndArea();
    }

    private void GUI_DisplayWatermark()
    {
        // A 150 pixel wide area in the top-right corner; the flexible space pushes the label to
        // the right edge.
        GUILayout.BeginArea(Rect.MinMaxRect(Screen.width-(150+4), 4
                                          , Screen.width-4, 54));

            GUILayout.BeginHorizontal();

                Color originalGUIColor = GUI.color;
                GUI.color = new Color(1,1,1, 0.5f);

                GUILayout.FlexibleSpace();

                GUILayout.Label("ReadyMadeFX", messageStyle);

                GUI.color = originalGUIColor;

            GUILayout.EndHorizontal();

        GUILayout.EndArea();
    }

    /// <summary>
    /// Drawn only while the avatar reports a warmup phase. The effect name is read before
    /// InterruptEffectWarmup is called, so the message names the effect being stopped.
    /// </summary>
    void GUI_InterruptButton()
    {
        GUILayout.BeginArea(Rect.MinMaxRect(Screen.width-64, 4, Screen.width-4, 64));

            GUILayout.BeginHorizontal(barStyle);

                GUIContent gc = new GUIContent(interruptTexture, "Interrupt Effect.");

                Color originalGUIColor = GUI.color;

                GUI.color = new Color(1,1,1, 1.0f);

                if (GUILayout.Button(gc))
                {
                    RMFXCore.DisplayTextMessage("Effect Warmup Interrupted: [" + playerAvatar.GetWarmupEffectName() + "]");
                    playerAvatar.InterruptEffectWarmup();
                }

                GUI.color = originalGUIColor;

            GUILayout.EndHorizontal();

        GUILayout.EndArea();
    }

    /// <summary>
    /// First rejects mouse positions outside the main camera's pixel area. It then tests the last
    /// laid-out rect, which GUILayout reports reliably only during Repaint, so any other event
    /// returns false.
    /// </summary>
    private static bool MouseOverLastPaintedControl()
    {
        Vector3 mousePos = Input.mousePosition;

        if (mousePos.x < 0 || mousePos.y < 0)
        {
            return false;
        }

        if (Camera.main != null)
        {
            if (mousePos.x >= Camera.main.pixelWidth || mousePos.y >= Camera.main.pixelHeight)
            {
                return false;
            }
        }

        if (Event.current.type == EventType.Repaint)
        {
            return GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition);
        }

        return false;
    }

    /// <summary>
    /// Message contents and fades are sampled only during Layout. This keeps the number of labels
    /// the same for the Layout pass and the events that follow it, which GUILayout needs.
    /// </summary>
    void GUI_TextMessages()
    {
        float messageDuration = 5;

        if (Event.current.type == EventType.Layout)
        {
            for (uint i = 0; i < 3; i++)
            {
                float T = 0;

                // Returns slot i's text and writes its age into T. A null message, or one older
                // than messageDuration, empties the slot.
                string message = RMFXCore.GetDisplayMessage(i, ref T);

                if (message == null || T > messageDuration)
                {
                    messages[i] = null;
                }
                else
                {
                    messages[i] = message;

                    // The fade-in covers the first half second (T=0.25 gives 0.5), then alpha is
                    // full until 3 seconds, then fades out over the last 2 (T=4 gives
                    // 1-(4-3)/2=0.5).
                    if (T < 0.5f)
                    {
                        messageFades[i] = T*2.0f;
                    }
                    else
                    if (T < (messageDuration-2))
                    {
                        messageFades[i] = 1.0f;
                    }
                    else
                    {
                        messageFades[i] = 1.0f - (T-(messageDuration-2))/2;
                    }

                    // Later slots are dimmed further: slot 1 by ×0.9 and slot 2 by ×0.8. Drawing
                    // then multiplies by 0.8 again.
                    messageFades[i] *= 1.0f - (float)i*0.1f;
                }
            }
        }

        // Messages stack, centred, in the bottom 116 pixels, overlapping the button bar area.
        GUILayout.BeginArea(Rect.MinMaxRect(0, Screen.height-116, Screen.width, Screen.height));
        GUILayout.BeginVertical(messageStyle);

            for (uint i = 0; i < 3; i++)
            {
                if (messages[i] != null)
                {
                    Color originalGUIColor = GUI.color;
                    GUI.color = new Color(1,1,1, messageFades[i] * 0.8f);

                    GUILayout.BeginHorizontal();

                        GUILayout.FlexibleSpace();
                        GUILayout.Label(messages[i], messageStyle);
                        GUILayout.FlexibleSpace();

                    GUILayout.EndHorizontal();

                    GUI.color = originalGUIColor;
                }
            }

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Takes the EffectResponderImplantRMFX from the first SceneManager found in the scene, using
    /// its playerAvatar object; if neither exists, the field stays null.
    /// </summary>
    private void ResolvePlayerAvatar()
    {
        if (playerAvatar != null)
        {
            return;
        }

        SceneManager sceneMgr = FindObjectOfType(typeof(SceneManager)) as SceneManager;

        if (sceneMgr != null && sceneMgr.playerAvatar != null)
        {
            playerAvatar = sceneMgr.playerAvatar.GetComponent<EffectResponderImplantRMFX>();
        }
    }

    /// <summary>
    /// Culture-sensitive comparison of object names, used to order the button bars.
    /// </summary>
    static int CompareObjectsByName(UnityEngine.Object a, UnityEngine.Object b)
    {
        return System.String.Compare(a.name, b.name);
    }
}
