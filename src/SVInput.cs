/*
 * Wraps Unity's Input API so game code can read keyboard, mouse and gamepad through one set of
 * static queries, with gamepad axes normalized against a stored per-axis calibration. One
 * persistent SVInput component is created on demand. Its Start loads calibration from PlayerPrefs
 * and decides whether joystick data comes from SVClient or from Unity Input Manager axes, and
 * every static reader then shares that choice. Logical axis and button numbers go through
 * per-gamepad-type mapping tables before any read, and raw axis values are scaled by
 * GetCenteredValue against eight AxisData records. BeginCalibration makes Update run a three-step
 * calibration state machine each frame, and while it runs the public gamepad button queries report
 * nothing; most queries also return 0 or false while TeldeTix.StatusAlert.IsShown is set.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using TeldeTix;

#pragma warning disable 618

/// <summary>
/// Keeps almost all state static so callers never need a reference; the component itself exists
/// only to get Awake, Start, Update and OnDestroy callbacks for loading, calibration and the
/// per-frame window check.
/// </summary>
public class SVInput : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and cleared by that same object's OnDestroy. The GetKey helpers
    /// dereference it, so they call CreateSVInputIfNeed first.
    /// </summary>
    public static SVInput Instance = null;
    /// <summary>
    /// True only when LoadCalibration found the saved GamepadCalibrated flag equal to 1.
    /// </summary>
    public bool isCalibrated;
    /// <summary>
    /// Static so the static button queries can test it; any value other than None makes Update hand
    /// the whole frame to Calibrate.
    /// </summary>
    public static CalibrationSequence calibrationSequence = CalibrationSequence.None;
    /// <summary>
    /// Unscaled seconds since the current calibration step began, so a paused time scale does not
    /// stall calibration; reset to 0 on each step change.
    /// </summary>
    private float calibrationTime;
    /// <summary>
    /// A step ignores main button releases until it has been active longer than this, so the
    /// release that ended one step cannot also end the next.
    /// </summary>
    private const float calibrationMinTime = 0.4f;
    /// <summary>
    /// Instruction text for the current calibration step; this class only writes it.
    /// </summary>
    public static string calibrationMessage = "";

    /// <summary>
    /// Centered records rest positions, FullRange widens min and max and validates them, and
    /// Calibrated waits for one more release before returning to None.
    /// </summary>
    public enum CalibrationSequence
    {
        None = 0,
        Centered = 1,
        FullRange = 2,
        Calibrated = 3,
    }

    /// <summary>
    /// The first instance claims Instance and survives scene loads; any later one destroys its own
    /// component, so at most one SVInput stays registered.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
            Destroy(this);
    }

    /// <summary>
    /// Clears the static reference only when this object owns it, so destroying a rejected
    /// duplicate leaves the live instance registered.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Detects the gamepad type that every mapping table switches on, then loads calibration.
    /// useSVClient is only ever set here, so it reflects the connection state at this moment.
    /// </summary>
    void Start()
    {
        SVGamepadType.DetectGamepad();
        LoadCalibration();
        
        if (SVClient.instance != null && SVClient.instance.IsConnected()) // SVInput class persists in scene so only need to call once
            useSVClient = true;
    }

    /// <summary>
    /// Lets the static queries work in any scene without a placed SVInput. AddComponent runs Awake
    /// at once, so Instance is set on return, but Start runs later, before the component's first
    /// Update, so reads made before then use the static defaults and the Input Manager source.
    /// </summary>
    private static void CreateSVInputIfNeed()
    {
        if (Instance == null)
        {
            var obj = new GameObject("SVInput");
            obj.AddComponent<SVInput>();
        }
    }

    private static float axisThreshold = 0.5f;
    /// <summary>
    /// Enable flags for the secondary axis pairs X1/Y1, X2/Y2 and X3/Y3; a disabled pair
    /// contributes 0 to the Others and Triggers sums. LoadCalibration and SaveCalibration overwrite
    /// these defaults.
    /// </summary>
    private static bool useGamepadAxis1 = true;
    private static bool useGamepadAxis2 = false;
    private static bool useGamepadAxis3 = true;
    /// <summary>
    /// The default -1/1/0 records make GetCenteredValue pass values through unchanged: raw 0.5
    /// gives 0.5 - 0 = 0.5, then 0.5 / 1 = 0.5. gamepadX/Y are the primary stick; X1/Y1 to X3/Y3
    /// belong to logical axes 3/4, 5/6 and 7/8.
    /// </summary>
    private static AxisData gamepadX = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadY = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadX1 = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadY1 = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadX2 = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadY2 = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadX3 = new AxisData(-1f, 1f, 0);
    private static AxisData gamepadY3 = new AxisData(-1f, 1f, 0);
    /// <summary>
    /// Chooses the joystick source for every read: SVClient raw axes and button states when true,
    /// Unity Input Manager axis and button names when false.
    /// </summary>
    private static bool useSVClient = false;
    /// <summary>
    /// Recomputed in Update from the foreground window title, but not during calibration; the
    /// GetKey helpers accept keys reported by SVClient only while it is true.
    /// </summary>
    private bool useExternalKeyboardInput = false;

    /// <summary>
    /// Because this is a struct, assigning a field on one of the static records writes that static
    /// field directly, while passing its members to GetCenteredValue hands over copies.
    /// </summary>
    private struct AxisData
    {
        public float min, max, center;

        public AxisData(float _min, float _max, float _center)
        {
            min = _min;
            max = _max;
            center = _center;
        }

        /// <summary>
        /// Formats a record for Calibrate's per-frame debug log.
        /// </summary>
        public string Print()
        {
            return "min: " + min + "; max: " + max + "; center: " + center;
        }
    }

    /// <summary>
    /// During calibration this returns before the window check, so useExternalKeyboardInput keeps
    /// the value it had when calibration started.
    /// </summary>
    void Update()
    {
        if (calibrationSequence != CalibrationSequence.None)
        {
            Calibrate();
            return;
        }

        // Two titles must match exactly, while the third is matched case-insensitively anywhere in
        // the title.
        IntPtr hWnd = Win32.GetForegroundWindow();
        string activeWindow = Win32.GetWindowText(hWnd);
        useExternalKeyboardInput = activeWindow == "TeldeTix Socket Server" || activeWindow == "Alive by TeldeTix" || activeWindow.ToLower().Contains("Graphing Screen by TeldeTix".ToLower());
    }

    /// <summary>
    /// Runs one frame of calibration. It reads all eight logical axes through the same mapping and
    /// sign flips the gameplay readers use, so the recorded ranges live in the same value space
    /// those readers later compare against. Button releases are checked through the Internal
    /// variant, because the public ones return false whenever a sequence is running.
    /// </summary>
    void Calibrate()
    {
        calibrationTime += UnityEngine.Time.unscaledDeltaTime;

        // Q cancels at any step. The rest of this frame only logs, since no step branch matches
        // None, and Update stops calling Calibrate from the next frame on.
        if (Input.GetKeyDown(KeyCode.Q))
            calibrationSequence = CalibrationSequence.None;

        // Pairs h0/v0 to h3/v3 correspond to the primary stick and to logical axes 3/4, 5/6 and
        // 7/8, matching the records gamepadX/Y to gamepadX3/Y3.
        float h0 = 0, v0 = 0, h1 = 0, v1 = 0, h2 = 0, v2 = 0, h3 = 0, v3 = 0;

        // The negations here mirror the readers. On SVClient, logical axes 2 and 4 are flipped, as
        // in GetGamepadVerticalPrimary and GetGamepadVerticalOthers. On Input only axis 4 is
        // flipped, as GetGamepadVerticalOthers does.
        if (useSVClient)
        {
            h0 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(1));
            v0 = -SVClient.instance.GetJoystickRawAxis(GetMappedAxis(2));
            h1 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(3));
            v1 = -SVClient.instance.GetJoystickRawAxis(GetMappedAxis(4));
            h2 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(5));
            v2 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(6));
            h3 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(7));
            v3 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(8));
        }
        else
        {
            h0 = Input.GetAxisRaw(GetMappedAxisString(1));
            v0 = Input.GetAxisRaw(GetMappedAxisString(2));
            h1 = Input.GetAxisRaw(GetMappedAxisString(3));
            v1 = -Input.GetAxisRaw(GetMappedAxisString(4));
            h2 = Input.GetAxisRaw(GetMappedAxisString(5));
            v2 = Input.GetAxisRaw(GetMappedAxisString(6));
            h3 = Input.GetAxisRaw(GetMappedAxisString(7));
            v3 = Input.GetAxisRaw(GetMappedAxisString(8));
        }

        // Logs the unmapped raw values of all eight axes, to set beside the mapped values logged
        // just below.
        if (useSVClient)
            Debug.Log(" 1: " + SVClient.instance.GetJoystickRawAxis(1) + " 2: " + SVClient.instance.GetJoystickRawAxis(2) + " 3: " + SVClient.instance.GetJoystickRawAxis(3) + " 4: " + SVClient.instance.GetJoystickRawAxis(4) + " 5: " + SVClient.instance.GetJoystickRawAxis(5) + " 6: " + SVClient.instance.GetJoystickRawAxis(6) + " 7: " + SVClient.instance.GetJoystickRawAxis(7) + " 8: " + SVClient.instance.GetJoystickRawAxis(8));
        else
            Debug.Log(" 1: " + Input.GetAxisRaw("GamepadHorizontal") + " 2: " + Input.GetAxisRaw("GamepadVertical") + " 3: " + Input.GetAxisRaw("GamepadHorizontal1") + " 4: " + Input.GetAxisRaw("GamepadVertical1") + " 5: " + Input.GetAxisRaw("GamepadHorizontal2") + " 6: " + Input.GetAxisRaw("GamepadVertical2") + " 7: " + Input.GetAxisRaw("GamepadHorizontal3") + " 8: " + Input.GetAxisRaw("GamepadVertical3"));

        Debug.Log("x: " + gamepadX.Print() + "; y: " + gamepadY.Print() + "; h0: " + h0 + ", v0: " + v0 + ", h1: " + h1 + ", v1: " + v1 + ", h2: " + h2 + ", v2: " + v2 + ", h3: " + h3 + ", v3: " + v3);

        // Step one: the first main button release after the minimum time takes the current
        // readings as rest positions, with min, max and center all equal. FullRange then widens
        // min and max outward from that point.
        if (calibrationSequence == CalibrationSequence.Centered && IsAnyMainGamepadButtonUpInternal(this) && calibrationTime > calibrationMinTime)
        {
            Debug.Log("centered" + calibrationTime);
            gamepadX = new AxisData(h0, h0, h0);
            gamepadY = new AxisData(v0, v0, v0);
            gamepadX1 = new AxisData(h1, h1, h1);
            gamepadY1 = new AxisData(v1, v1, v1);
            gamepadX2 = new AxisData(h2, h2, h2);
            gamepadY2 = new AxisData(v2, v2, v2);
            gamepadX3 = new AxisData(h3, h3, h3);
            gamepadY3 = new AxisData(v3, v3, v3);
            calibrationSequence = CalibrationSequence.FullRange;
            calibrationMessage = "Move all gamepad joysticks in circles through their full range of motion.\n\nMove all directional pads up, down, left and right.\n\nPress any main gamepad button to complete calibration.";
            calibrationTime = 0;
        }
        else if (calibrationSequence == CalibrationSequence.FullRange)
        {
            // The range only ever grows. For example, with center 0.02 and readings -0.97 and then
            // 0.99, min ends at -0.97 and max at 0.99, and center is left unchanged.
            if (h0 < gamepadX.min)
                gamepadX.min = h0;
            if (h0 > gamepadX.max)
                gamepadX.max = h0;
            if (v0 < gamepadY.min)
                gamepadY.min = v0;
            if (v0 > gamepadY.max)
                gamepadY.max = v0;

            if (h1 < gamepadX1.min)
                gamepadX1.min = h1;
            if (h1 > gamepadX1.max)
                gamepadX1.max = h1;
            if (v1 < gamepadY1.min)
                gamepadY1.min = v1;
            if (v1 > gamepadY1.max)
                gamepadY1.max = v1;

            if (h2 < gamepadX2.min)
                gamepadX2.min = h2;
            if (h2 > gamepadX2.max)
                gamepadX2.max = h2;
            if (v2 < gamepadY2.min)
                gamepadY2.min = v2;
            if (v2 > gamepadY2.max)
                gamepadY2.max = v2;

            if (h3 < gamepadX3.min)
                gamepadX3.min = h3;
            if (h3 > gamepadX3.max)
                gamepadX3.max = h3;
            if (v3 < gamepadY3.min)
                gamepadY3.min = v3;
            if (v3 > gamepadY3.max)
                gamepadY3.max = v3;

            // Only the primary stick decides success: its X and Y must each have min, max and
            // center all different. The numbered pairs are judged afterwards in SaveCalibration,
            // which disables any pair that fails instead of rejecting the calibration.
            if (IsAnyMainGamepadButtonUpInternal(this) && calibrationTime > calibrationMinTime)
            {
                if (gamepadX.min != gamepadX.max && gamepadX.min != gamepadX.center && gamepadX.max != gamepadX.center && gamepadY.min != gamepadY.max && gamepadY.min != gamepadY.center && gamepadY.max != gamepadY.center)
                {
                    calibrationSequence = CalibrationSequence.Calibrated;
                    SaveCalibration();
                    calibrationMessage = "Calibration complete!\n\nPress any main gamepad button to close calibration.";
                    calibrationTime = 0;
                }
                else
                {
                    // On failure the step stays FullRange and keeps the extremes already gathered,
                    // so moving the stick further can still let the next release pass.
                    calibrationMessage = "CALIBRATION FAILED!\n\nTry again.\n\nMove all gamepad joysticks in circles through their full range of motion.\n\nMove all directional pads up, down, left and right.\n\nPress any main gamepad button to complete calibration.";
                    calibrationTime = 0;
                }
            }
        }
        else if (calibrationSequence == CalibrationSequence.Calibrated && IsAnyMainGamepadButtonUpInternal(this) && calibrationTime > calibrationMinTime)
            calibrationSequence = CalibrationSequence.None;
    }

    /// <summary>
    /// Setting the state is all that starts calibration; Update picks it up on its next frame. The
    /// existing ranges stay in use until the Centered step overwrites them.
    /// </summary>
    public void BeginCalibration()
    {
        calibrationSequence = CalibrationSequence.Centered;
        calibrationMessage = "Gamepad calibration started. Press the keyboard letter Q if you want to cancel calibration.\n\nOnce calibrated use the left gamepad stick to control the mouse cursor. For all other game controls use the right gamepad stick (and gamepad buttons).\n\nRelease all gamepad joysticks and directional pads then press any main gamepad button to begin calibration.";
        calibrationTime = 0;
        Debug.Log("begin calibration");
    }

    /// <summary>
    /// Without the saved flag nothing is read and the static defaults remain. With it, any missing
    /// key falls back to -1/1/0, and pair 3 defaults to disabled, unlike its static initializer.
    /// </summary>
    private void LoadCalibration()
    {
        if (PlayerPrefs.GetInt("GamepadCalibrated", 0) == 1)
        {
            isCalibrated = true;

            useGamepadAxis1 = Convert.ToBoolean(PlayerPrefs.GetInt("UseGamepadAxis1", 1));
            useGamepadAxis2 = Convert.ToBoolean(PlayerPrefs.GetInt("UseGamepadAxis2", 0));
            useGamepadAxis3 = Convert.ToBoolean(PlayerPrefs.GetInt("UseGamepadAxis3", 0));

            gamepadX.min = PlayerPrefs.GetFloat("GamepadXMin", -1);
            gamepadX.max = PlayerPrefs.GetFloat("GamepadXMax", 1);
            gamepadX.center = PlayerPrefs.GetFloat("GamepadXCenter", 0);
            gamepadY.min = PlayerPrefs.GetFloat("GamepadYMin", -1);
            gamepadY.max = PlayerPrefs.GetFloat("GamepadYMax", 1);
            gamepadY.center = PlayerPrefs.GetFloat("GamepadYCenter", 0);

            gamepadX1.min = PlayerPrefs.GetFloat("GamepadX1Min", -1);
            gamepadX1.max = PlayerPrefs.GetFloat("GamepadX1Max", 1);
            gamepadX1.center = PlayerPrefs.GetFloat("GamepadX1Center", 0);
            gamepadY1.min = PlayerPrefs.GetFloat("GamepadY1Min", -1);
            gamepadY1.max = PlayerPrefs.GetFloat("GamepadY1Max", 1);
            gamepadY1.center = PlayerPrefs.GetFloat("GamepadY1Center", 0);

            gamepadX2.min = PlayerPrefs.GetFloat("GamepadX2Min", -1);
            gamepadX2.max = PlayerPrefs.GetFloat("GamepadX2Max", 1);
            gamepadX2.center = PlayerPrefs.GetFloat("GamepadX2Center", 0);
            gamepadY2.min = PlayerPrefs.GetFloat("GamepadY2Min", -1);
            gamepadY2.max = PlayerPrefs.GetFloat("GamepadY2Max", 1);
            gamepadY2.center = PlayerPrefs.GetFloat("GamepadY2Center", 0);

            gamepadX3.min = PlayerPrefs.GetFloat("GamepadX3Min", -1);
            gamepadX3.max = PlayerPrefs.GetFloat("GamepadX3Max", 1);
            gamepadX3.center = PlayerPrefs.GetFloat("GamepadX3Center", 0);
            gamepadY3.min = PlayerPrefs.GetFloat("GamepadY3Min", -1);
            gamepadY3.max = PlayerPrefs.GetFloat("GamepadY3Max", 1);
            gamepadY3.center = PlayerPrefs.GetFloat("GamepadY3Center", 0);
        }
        else
            isCalibrated = false;
    }

    /// <summary>
    /// Enables each secondary pair only if both its X and Y ended calibration with min, max and
    /// center all different. A pair whose stick never moved keeps min == max == center and is
    /// disabled.
    /// </summary>
    private void SaveCalibration()
    {
        useGamepadAxis1 =   (gamepadX1.min == gamepadX1.max || gamepadX1.min == gamepadX1.center || gamepadX1.max == gamepadX1.center || gamepadY1.min == gamepadY1.max || gamepadY1.min == gamepadY1.center || gamepadY1.max == gamepadY1.center) == false;
        useGamepadAxis2 =   (gamepadX2.min == gamepadX2.max || gamepadX2.min == gamepadX2.center || gamepadX2.max == gamepadX2.center || gamepadY2.min == gamepadY2.max || gamepadY2.min == gamepadY2.center || gamepadY2.max == gamepadY2.center) == false;
        useGamepadAxis3 =   (gamepadX3.min == gamepadX3.max || gamepadX3.min == gamepadX3.center || gamepadX3.max == gamepadX3.center || gamepadY3.min == gamepadY3.max || gamepadY3.min == gamepadY3.center || gamepadY3.max == gamepadY3.center) == false;

        // Pair 1 is forced on when neither other pair qualifies, so at least one secondary pair
        // always stays enabled even if it failed its own check.
        if (useGamepadAxis2 == false && useGamepadAxis3 == false)
            useGamepadAxis1 = true;

        // Every value is set through PlayerPrefs, and the PlayerPrefs.Save at the end writes them
        // to disk together.
        PlayerPrefs.SetInt("GamepadCalibrated", 1);

        PlayerPrefs.SetInt("UseGamepadAxis1", Convert.ToInt32(useGamepadAxis1));
        PlayerPrefs.SetInt("UseGamepadAxis2", Convert.ToInt32(useGamepadAxis2));
        PlayerPrefs.SetInt("UseGamepadAxis3", Convert.ToInt32(useGamepadAxis3));

        PlayerPrefs.SetFloat("GamepadXMin", gamepadX.min);
        PlayerPrefs.SetFloat("GamepadXMax", gamepadX.max);
        PlayerPrefs.SetFloat("GamepadXCenter", gamepadX.center);
        PlayerPrefs.SetFloat("GamepadYMin", gamepadY.min);
        PlayerPrefs.SetFloat("GamepadYMax", gamepadY.max);
        PlayerPrefs.SetFloat("GamepadYCenter", gamepadY.center);
        PlayerPrefs.SetFloat("GamepadX1Min", gamepadX1.min);
        PlayerPrefs.SetFloat("GamepadX1Max", gamepadX1.max);
        PlayerPrefs.SetFloat("GamepadX1Center", gamepadX1.center);
        PlayerPrefs.SetFloat("GamepadY1Min", gamepadY1.min);
        PlayerPrefs.SetFloat("GamepadY1Max", gamepadY1.max);
        PlayerPrefs.SetFloat("GamepadY1Center", gamepadY1.center);
        PlayerPrefs.SetFloat("GamepadX2Min", gamepadX2.min);
        PlayerPrefs.SetFloat("GamepadX2Max", gamepadX2.max);
        PlayerPrefs.SetFloat("GamepadX2Center", gamepadX2.center);
        PlayerPrefs.SetFloat("GamepadY2Min", gamepadY2.min);
        PlayerPrefs.SetFloat("GamepadY2Max", gamepadY2.max);
        PlayerPrefs.SetFloat("GamepadY2Center", gamepadY2.center);
        PlayerPrefs.SetFloat("GamepadX3Min", gamepadX3.min);
        PlayerPrefs.SetFloat("GamepadX3Max", gamepadX3.max);
        PlayerPrefs.SetFloat("GamepadX3Center", gamepadX3.center);
        PlayerPrefs.SetFloat("GamepadY3Min", gamepadY3.min);
        PlayerPrefs.SetFloat("GamepadY3Max", gamepadY3.max);
        PlayerPrefs.SetFloat("GamepadY3Center", gamepadY3.center);

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Maps a raw reading to roughly -1..1 relative to the calibrated center. Any degenerate record
    /// returns 0, and so does a zero min or max, even though a zero min or max is a legal range.
    /// Only the primary readers pass required = true and log the failure. Because the rest record
    /// checks reject min == center, an uncalibrated-looking record never divides by zero here.
    /// </summary>
    private static float GetCenteredValue(float val, float min, float max, float center, bool required)
    {
        if (min == 0 || max == 0 || min == max || min == center || max == center)
        {
            if (required)
                Debug.Log("Joystick calibrated incorrectly");
            return 0;
        }

        // Positive offsets are divided by max and negative ones by min, with anything past the
        // bounds clamped to ±1. Example with min -0.8, max 0.9, center 0.1: raw 0.5 gives 0.4 /
        // 0.9 ≈ 0.44, and raw -0.3 gives -0.4, so -(-0.4) / -0.8 = -0.5.
        val = val - center;

        if (val > 0)
        {
            if (val >= max)
                return 1;
            else
                return val / max;
        }
        else if (val < 0)
        {
            if (val <= min)
                return -1;
            else
                return -val / min;
        }
        return 0;
    }

    /// <summary>
    /// Returns whichever source has the larger magnitude, and a tie goes to others. For example,
    /// primary 0.3 and others -0.6 give -0.6. Values are not clamped, so a summed others value
    /// above 1 passes straight through.
    /// </summary>
    public static float GetGamepadHorizontal()
    {
        float primary = GetGamepadHorizontalPrimary();
        float others = GetGamepadHorizontalOthers();

        return Mathf.Abs(primary) > Mathf.Abs(others) ? primary : others;
    }

    /// <summary>
    /// Uses the same selection as GetGamepadHorizontal, applied to the vertical sources.
    /// </summary>
    public static float GetGamepadVertical()
    {
        float primary = GetGamepadVerticalPrimary();
        float others = GetGamepadVerticalOthers();

        return Mathf.Abs(primary) > Mathf.Abs(others) ? primary : others;
    }

    /// <summary>
    /// Logical axis 1 always reads "GamepadHorizontal" or SVClient axis 1, unmapped;
    /// TranslateAxisRaw leaves axis 1 unchanged for every gamepad type.
    /// </summary>
    public static float GetGamepadHorizontalPrimary()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return 0;

        CreateSVInputIfNeed();
        var axisValue = GetCenteredValue(useSVClient ? TranslateAxisRaw(1, SVClient.instance.GetJoystickRawAxis(1)) : Input.GetAxisRaw("GamepadHorizontal"), gamepadX.min, gamepadX.max, gamepadX.center, true);
        return axisValue;
    }

    /// <summary>
    /// The SVClient value is negated, but the Input value is not, matching how Calibrate recorded
    /// gamepadY.
    /// </summary>
    public static float GetGamepadVerticalPrimary()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return 0;

        CreateSVInputIfNeed();
        return GetCenteredValue(useSVClient ? -TranslateAxisRaw(2, SVClient.instance.GetJoystickRawAxis(2)) : Input.GetAxisRaw("GamepadVertical"), gamepadY.min, gamepadY.max, gamepadY.center, true);
    }

    /// <summary>
    /// Only the ThrustmasterWheel and axis 2 are changed; every other combination returns the input
    /// value. For the wheel, the result multiplies the rescaled axis 2 by negated axis 3: axisValue
    /// -1 gives vertAxis 1, and with axis 3 at 0.5 the return is -0.5. axisValue 1 gives vertAxis
    /// 0, so the result is 0 whatever axis 3 reads.
    /// </summary>
    public static float TranslateAxisRaw(int axis, float axisValue)
    {
        if (SVGamepadType.GamepadType == SVGamepadType.GamepadTypeEnum.ThrustmasterWheel)
        {
            if (axis == 2)
            {
                // vertical axis value is a combination of axes 2 and 3.  returns 2 value -1 to 1 and 3 value 1 to -1.  Both return 1 at extremes
                // so we take vertical value (-1 to 1) and convert it to 0 to 2.  We then subtract axis 3 value for accurate aggregate value.
                float vertAxis = (1 - axisValue) / 2; // vertical axis portion(0 - 2)
                float verticalAxisValue3 = SVClient.instance.GetJoystickRawAxis(3); // throttle and brake axis
                
                return  vertAxis * -verticalAxisValue3;
            }
        }

        return axisValue;
        
    }
 
    /// <summary>
    /// Turns a logical axis number (1 and 2 for the primary stick, 3 to 8 for the others) into a
    /// device axis index for SVClient. Any pair not listed for the detected type, such as axis 7 on
    /// an Xbox pad, returns the logical number unchanged.
    /// </summary>
    public static int GetMappedAxis(int axis)
    {
        if (axis == 1 || axis == 2)
            return axis;

        switch (SVGamepadType.GamepadType)
        {
            case SVGamepadType.GamepadTypeEnum.LogitechXInput:
                if (axis == 3) // right horizontal
                    return 5;
                if (axis == 4) // right vertical
                    return 4;
                if (axis == 5) // left trigger
                    return 8;
                if (axis == 6) // right trigger
                    return 7;
                if (axis == 8) // D pad horizontal
                    return 3;
                break;
            case SVGamepadType.GamepadTypeEnum.Xbox: // ark
                if (axis == 3) // right horizontal
                    return 6;
                if (axis == 4) // right vertical
                    return 5;
                if (axis == 5) // left trigger
                    return 8;
                if (axis == 6) // right trigger
                    return 7;
                break;
            case SVGamepadType.GamepadTypeEnum.Xbox360: // coyote
                if (axis == 3) // right horizontal
                    return 5;
                if (axis == 4) // right vertical
                    return 4;
                if (axis == 5) // left trigger
                    return 8;
                if (axis == 6) // right trigger
                    return 7;
                if (axis == 8) // D pad horizontal
                    return 3;
                break;
            case SVGamepadType.GamepadTypeEnum.LogitechDInput:
            case SVGamepadType.GamepadTypeEnum.LogitechDrivingForceRacingWheel: // galapagos and bumba
                if (axis == 3) // steering axis
                    return 3;
                if (axis == 4) // breaking
                    return 4;
                if (axis == 5) // throttle
                    return 8;
                if (axis == 6) // throttle
                    return 7;
                break;
            case SVGamepadType.GamepadTypeEnum.ThrustmasterWheel: // mandrill has throttle and brake on a single axis legacy axis #3 which breaks naming conventions used elsewhere
                if (axis == 3)
                    return 4; // steering original axis 4 right stick horizontal.
                if (axis == 5) // throttle
                    return 8;
                if (axis == 6) // throttle
                    return 7;
                break;
            default: // generic
                if (axis == 3) // right horizontal
                    return 3;
                if (axis == 4) // right vertical
                    return 4;
                if (axis == 5) // left trigger
                    return 5;
                if (axis == 6) // right trigger
                    return 6;
                if (axis == 7) // D pad horizontal
                    return 8;
                if (axis == 8) // D pad vertical
                    return 7;
                break;
        }

        return axis;
    }

    /// <summary>
    /// Turns a logical axis number into a Unity Input Manager axis name for the non-SVClient path.
    /// Types without a case here, such as both wheels, fall into the generic table. LogitechXInput
    /// and Xbox360 send any unlisted axis to "GamepadHorizontal1", and every other unmatched case
    /// ends at the same name.
    /// </summary>
    public static string GetMappedAxisString(int axis)
    {
        if (axis == 1)
            return "GamepadHorizontal";
        if (axis == 2)
            return "GamepadVertical";

        switch (SVGamepadType.GamepadType)
        {
            case SVGamepadType.GamepadTypeEnum.LogitechXInput:
                if (axis == 3) // right horizontal
                    return "GamepadVertical1";
                if (axis == 4) // right vertical
                    return "GamepadHorizontal2";
                if (axis == 5) // left trigger
                    return "GamepadVertical2";
                if (axis == 6) // right trigger
                    return "GamepadHorizontal3";
                return "GamepadHorizontal1";
            case SVGamepadType.GamepadTypeEnum.Xbox: // ark
                if (axis == 3) // right horizontal
                    return "GamepadVertical1";
                if (axis == 4) // right vertical
                    return "GamepadHorizontal2";
                if (axis == 5) // left trigger
                    return "GamepadHorizontal3";
                if (axis == 6) // right trigger
                    return "GamepadVertical3";
                break;
            case SVGamepadType.GamepadTypeEnum.Xbox360: // coyote
                if (axis == 3) // right horizontal
                    return "GamepadVertical1";
                if (axis == 4) // right vertical
                    return "GamepadHorizontal2";
                if (axis == 5) // left trigger
                    return "GamepadVertical2";
                if (axis == 6) // right trigger
                    return "GamepadHorizontal3";
                return "GamepadHorizontal1";
            case SVGamepadType.GamepadTypeEnum.LogitechDInput: // galapagos
                if (axis == 3) // steering axis
                    return "GamepadHorizontal1";
                if (axis == 4) // breaking
                    return "GamepadVertical1";
                if (axis == 5) // throttle
                    return "GamepadHorizontal2";
                if (axis == 6) // throttle
                    return "GamepadVertical2";
                break;
            default: // generic (bumba)
                if (axis == 3) // right horizontal
                    return "GamepadHorizontal1";
                if (axis == 4) // right vertical
                    return "GamepadVertical1";
                if (axis == 5) // left trigger
                    return "GamepadHorizontal2";
                if (axis == 6) // right trigger
                    return "GamepadVertical2";
                if (axis == 7) // D pad vertical
                    return "GamepadVertical3";
                if (axis == 8) // D pad horizontal
                    return "GamepadHorizontal3";
                break;
        }

        return "GamepadHorizontal1";
    }

    /// <summary>
    /// Turns a logical button index into the device's button index; any button not listed for the
    /// detected type keeps its number. Logical buttons 0 to 3 are the main buttons the IsAnyMain
    /// queries check.
    /// </summary>
    public static int GetMappedJoystickButton(int button)
    {
        switch (SVGamepadType.GamepadType)
        {
            case SVGamepadType.GamepadTypeEnum.LogitechDInput: // galapagos, improved button mapping to be like generic controllers
                if (button == 0) // A button
                    return 1;
                if (button == 1) // B button
                    return 2;
                if (button == 2) // X button (secondary click, often reload)
                    return 0;
                break;
            case SVGamepadType.GamepadTypeEnum.ThrustmasterWheel:
                if (button == 0) return 2; //Button 3 is X
                if (button == 1) return 3; //Button 4 is Y
                if (button == 2) return 4; //Button 5 is B
                if (button == 3) return 5; //Button 6 is A
                if (button == 4) return 0; //Button 1 is left back
                if (button == 5) return 1; //Button 2 is right back

                break;
            case SVGamepadType.GamepadTypeEnum.LogitechDrivingForceRacingWheel:
                if (button == 0) return 3; //Button 4 is Y
                if (button == 1) return 2; //Button 3 is X
                if (button == 2) return 0; //Button 1 is left back
                if (button == 3) return 1; //Button 2 is right back
                break;
        }

        return button;
    }

    /// <summary>
    /// Builds Unity's "joystick button N" name after mapping; for example, logical 0 on a
    /// ThrustmasterWheel gives "joystick button 2".
    /// </summary>
    public static string GetMappedJoystickButtonString(int button)
    {
        return "joystick button " + GetMappedJoystickButton(button);
    }

    /// <summary>
    /// Sums the enabled secondary horizontal axes (logical 3 and 5, plus 7 on Generic pads), each
    /// scaled by its own record. The sum is not clamped: 0.8 and 0.5 give 1.3.
    /// </summary>
    public static float GetGamepadHorizontalOthers()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return 0;

        CreateSVInputIfNeed();

        float axis1 = 0;
        float axis2 = 0;

        if (useSVClient)
        {
            axis1 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(3));
            axis2 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(5));
        }
        else
        {
            axis1 = Input.GetAxisRaw(GetMappedAxisString(3));
            axis2 = Input.GetAxisRaw(GetMappedAxisString(5));
        }

        float h1 = useGamepadAxis1 ? GetCenteredValue(axis1, gamepadX1.min, gamepadX1.max, gamepadX1.center, false) : 0;
        float h2 = useGamepadAxis2 ? GetCenteredValue(axis2, gamepadX2.min, gamepadX2.max, gamepadX2.center, false) : 0;
        float h3 = 0;

        // The third horizontal pair is read only for Generic pads; on other types h3 stays 0 even
        // when useGamepadAxis3 is set.
        if (SVGamepadType.GamepadType == SVGamepadType.GamepadTypeEnum.Generic)
        {
            float axis3 = useSVClient ? SVClient.instance.GetJoystickRawAxis(GetMappedAxis(7)) : Input.GetAxisRaw(GetMappedAxisString(7));
            h3 = useGamepadAxis3 ? GetCenteredValue(axis3, gamepadX3.min, gamepadX3.max, gamepadX3.center, false) : 0;
        }

        return h1 + h2 + h3;
    }

    /// <summary>
    /// Sums enabled logical axes 4 and 6 with GetGamepadTriggers' value, again without clamping.
    /// Axis 4 is negated on both sources, as in Calibrate.
    /// </summary>
    public static float GetGamepadVerticalOthers()
    {
        if(TeldeTix.StatusAlert.IsShown)
            return 0;

        CreateSVInputIfNeed();

        float axis1 = 0;
        float axis2 = 0;

        if (useSVClient)
        {
            axis1 = -SVClient.instance.GetJoystickRawAxis(GetMappedAxis(4));
            axis2 = SVClient.instance.GetJoystickRawAxis(GetMappedAxis(6));
        }
        else
        {
            axis1 = -Input.GetAxisRaw(GetMappedAxisString(4));
            axis2 = Input.GetAxisRaw(GetMappedAxisString(6));
        }

        float v1 = useGamepadAxis1 ? GetCenteredValue(axis1, gamepadY1.min, gamepadY1.max, gamepadY1.center, false) : 0;
        float v2 = useGamepadAxis2 ? GetCenteredValue(axis2, gamepadY2.min, gamepadY2.max, gamepadY2.center, false) : 0;
        float v3 = GetGamepadTriggers();

        return v1 + v2 + v3;
    }

    /// <summary>
    /// Produces the third vertical component, and only three gamepad types have a branch here; any
    /// other type returns 0. Generic reads logical axis 8 directly, LogitechXInput and Xbox360 read
    /// it negated, and LogitechDInput builds it from buttons.
    /// </summary>
    public static float GetGamepadTriggers()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return 0;

        CreateSVInputIfNeed();

        float axis = 0;
        float v = 0;

        if (SVGamepadType.GamepadType == SVGamepadType.GamepadTypeEnum.Generic)
        {
            axis = useSVClient ? SVClient.instance.GetJoystickRawAxis(GetMappedAxis(8)) : Input.GetAxisRaw(GetMappedAxisString(8));
            v = useGamepadAxis3 ? GetCenteredValue(axis, gamepadY3.min, gamepadY3.max, gamepadY3.center, false) : 0;
        }
        else if (SVGamepadType.GamepadType == SVGamepadType.GamepadTypeEnum.LogitechXInput || SVGamepadType.GamepadType == SVGamepadType.GamepadTypeEnum.Xbox360)
        {
            axis = useSVClient ? -SVClient.instance.GetJoystickRawAxis(GetMappedAxis(8)) : -Input.GetAxisRaw(GetMappedAxisString(8));
            v = useGamepadAxis3 ? GetCenteredValue(axis, gamepadY3.min, gamepadY3.max, gamepadY3.center, false) : 0;
        }
        else if (SVGamepadType.GamepadType == SVGamepadType.GamepadTypeEnum.LogitechDInput)
        {
            // Buttons 6 and 7 stand in for an axis by feeding the calibrated extremes back in;
            // button 6 wins if both are held. With center 0 and min -1, button 6 gives val -1, so
            // GetCenteredValue returns -1, and no button gives 0.
            if (GetJoystickButton(6))
                axis = gamepadY3.min;
            else if (GetJoystickButton(7))
                axis = gamepadY3.max;
            else
                axis = 0;

            v = useGamepadAxis3 ? GetCenteredValue(axis, gamepadY3.min, gamepadY3.max, gamepadY3.center, false) : 0;
        }

        return v;
    }

    /// <summary>
    /// Only "Horizontal" and "Vertical" get gamepad input added to the keyboard value, so their sum
    /// can exceed ±1; every other name goes straight to Input.
    /// </summary>
    public static float GetAxisRaw(string axis)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return 0;

        if (axis == "Horizontal")
            return Input.GetAxisRaw("Horizontal") + GetGamepadHorizontal();
        if (axis == "Vertical")
            return Input.GetAxisRaw("Vertical") + GetGamepadVertical();
        return Input.GetAxisRaw(axis);
    }

    /// <summary>
    /// Same as GetAxisRaw but uses Unity's smoothed Input.GetAxis for the keyboard part. The
    /// gamepad part is the same unsmoothed calibrated value.
    /// </summary>
    public static float GetAxis(string axis)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return 0;

        if (axis == "Horizontal")
            return Input.GetAxis("Horizontal") + GetGamepadHorizontal();
        if (axis == "Vertical")
            return Input.GetAxis("Vertical") + GetGamepadVertical();
        return Input.GetAxis(axis);
    }

    /// <summary>
    /// caller is passed on only to SVClient's edge query; the Input path ignores it.
    /// </summary>
    public static bool GetButtonDown(string button, object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        int joystickButton = -1;

        // Only the final character is parsed, so the button index must be a single digit;
        // "joystick button 3" reads as logical button 3 and then goes through the mapping table.
        if (button.StartsWith("joystick button") && int.TryParse(button.Substring(button.Length - 1), out joystickButton))
            return GetJoystickButtonDown(joystickButton, caller);

        return Input.GetButtonDown(button);
    }

    /// <summary>
    /// Maps the logical button and asks either Input or SVClient, depending on the source chosen at
    /// Start.
    /// </summary>
    public static bool GetJoystickButtonDown(int button, object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;
       
        CreateSVInputIfNeed();

        if (!useSVClient)
            return Input.GetButtonDown(GetMappedJoystickButtonString(button));

        return SVClient.instance.GetJoystickIsButtonDown(GetMappedJoystickButton(button), caller);
    }

    /// <summary>
    /// Held-state version of GetButtonDown; it uses the same single-digit parse and needs no
    /// caller.
    /// </summary>
    public static bool GetButton(string button)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        int joystickButton = -1;

        if (button.StartsWith("joystick button") && int.TryParse(button.Substring(button.Length - 1), out joystickButton))
            return GetJoystickButton(joystickButton);

        return Input.GetButton(button);
    }

    /// <summary>
    /// Held-state read through the mapping table; GetGamepadTriggers also uses it for the
    /// LogitechDInput buttons 6 and 7.
    /// </summary>
    public static bool GetJoystickButton(int button)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        if(!useSVClient)
            return Input.GetButton(GetMappedJoystickButtonString(button));

        return SVClient.instance.GetJoystickIsButtonPressed(GetMappedJoystickButton(button));
    }

    /// <summary>
    /// Release-edge version of GetButtonDown; caller reaches only the SVClient path.
    /// </summary>
    public static bool GetButtonUp(string button, object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        int joystickButton = -1;

        if (button.StartsWith("joystick button") && int.TryParse(button.Substring(button.Length - 1), out joystickButton))
            return GetJoystickButtonUp(joystickButton, caller);

        return Input.GetButtonUp(button);
    }

    /// <summary>
    /// Release-edge read through the mapping table; Calibrate's step transitions depend on it
    /// through IsAnyMainGamepadButtonUpInternal.
    /// </summary>
    public static bool GetJoystickButtonUp(int button, object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        if(!useSVClient)
            return Input.GetButtonUp(GetMappedJoystickButtonString(button));

        return SVClient.instance.GetJoystickIsButtonUp(GetMappedJoystickButton(button), caller);
    }

    /// <summary>
    /// True on a left mouse press or on a press of any of the four main gamepad buttons.
    /// </summary>
    public static bool IsAnyMainButtonDown(object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return Input.GetMouseButtonDown(0) || IsAnyMainGamepadButtonDown(caller);
    }

    public static bool IsAnyMainGamepadButtonDown(object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        // Public variants return false during calibration, so the presses that drive the
        // calibration steps do not also act in the game.
        return calibrationSequence == CalibrationSequence.None && IsAnyMainGamepadButtonDownInternal(caller);
    }

    /// <summary>
    /// A null caller is replaced by Instance before being passed to the four button-down checks,
    /// which stop at the first one that returns true.
    /// </summary>
    private static bool IsAnyMainGamepadButtonDownInternal(object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        if (caller == null)
            caller = Instance;

        return GetJoystickButtonDown(0, caller) || GetJoystickButtonDown(1, caller) || GetJoystickButtonDown(2, caller) || GetJoystickButtonDown(3, caller);
    }

    /// <summary>
    /// True on a left mouse release or on a release of any of the four main gamepad buttons.
    /// </summary>
    public static bool IsAnyMainButtonUp(object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return Input.GetMouseButtonUp(0) || IsAnyMainGamepadButtonUp(caller);
    }

    public static bool IsAnyMainGamepadButtonUp(object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return calibrationSequence == CalibrationSequence.None && IsAnyMainGamepadButtonUpInternal(caller);
    }

    /// <summary>
    /// Calibrate calls this with itself as caller; a null caller is replaced by Instance.
    /// </summary>
    private static bool IsAnyMainGamepadButtonUpInternal(object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        if (caller == null)
            caller = Instance;

        return GetJoystickButtonUp(0, caller) || GetJoystickButtonUp(1, caller) || GetJoystickButtonUp(2, caller) || GetJoystickButtonUp(3, caller);
    }

    /// <summary>
    /// The gamepad part counts only when no calibration sequence is running, while the left mouse
    /// counts at any time.
    /// </summary>
    public static bool IsAnyMainButtonPressed()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return Input.GetMouseButton(0) || (calibrationSequence == CalibrationSequence.None && IsAnyMainGamepadButtonPressedInternal());
    }

    public static bool IsAnyMainGamepadButtonPressed()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return calibrationSequence == CalibrationSequence.None && IsAnyMainGamepadButtonPressedInternal();
    }

    /// <summary>
    /// Checks logical buttons 0 to 3 with no caller, since held state needs no edge tracking.
    /// </summary>
    private static bool IsAnyMainGamepadButtonPressedInternal()
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        CreateSVInputIfNeed();

        return GetJoystickButton(0) || GetJoystickButton(1) || GetJoystickButton(2) || GetJoystickButton(3);
    }

    /// <summary>
    /// The requested mouse button or any main button counts, so GetMouseButtonDown(1) is also true
    /// on a left click or a main gamepad button press.
    /// </summary>
    public static bool GetMouseButtonDown(int button, object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return Input.GetMouseButtonDown(button) || IsAnyMainButtonDown(caller);
    }

    /// <summary>
    /// Same widening as GetMouseButtonDown, applied to release edges.
    /// </summary>
    public static bool GetMouseButtonUp(int button, object caller)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return Input.GetMouseButtonUp(button) || IsAnyMainButtonUp(caller);
    }

    /// <summary>
    /// Same widening as GetMouseButtonDown, applied to held state.
    /// </summary>
    public static bool GetMouseButton(int button)
    {
        if (TeldeTix.StatusAlert.IsShown)
            return false;

        return Input.GetMouseButton(button) || IsAnyMainButtonPressed();
    }

    /// <summary>
    /// Local keyboard state always counts. SVClient's key state is added only while the foreground
    /// window is one of those matched in Update; this variant also requires the SVClient source.
    /// </summary>
    private static bool GetKeyDown(KeyCode key)
    {
        CreateSVInputIfNeed();
        return Input.GetKeyDown(key) || (useSVClient && Instance.useExternalKeyboardInput && SVClient.instance.GetKeyDown(key));
    }

    /// <summary>
    /// Accepts SVClient key releases whenever useExternalKeyboardInput is set; unlike GetKeyDown,
    /// it does not check useSVClient.
    /// </summary>
    private static bool GetKeyUp(KeyCode key)
    {
        CreateSVInputIfNeed();
        return Input.GetKeyUp(key) || (Instance.useExternalKeyboardInput && SVClient.instance.GetKeyUp(key));
    }

    /// <summary>
    /// Held-key version of GetKeyUp, with the same condition for SVClient keys.
    /// </summary>
    private static bool GetKey(KeyCode key)
    {
        CreateSVInputIfNeed();
        return Input.GetKey(key) || (Instance.useExternalKeyboardInput && SVClient.instance.GetKey(key));
    }
}
