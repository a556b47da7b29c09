/// <summary>
/// Holds one measurement: an id and name, long and short units, a current value with the low and
/// high bounds of its range, a display colour, an optional spectral list and a timestamp. The
/// accessors only read and write these public fields. GetRangedValue is the one computed result,
/// mapping the value into 0 to 1.
/// </summary>
public class Measurements
{
    public static readonly string ID_VALENCE = "WDZ18";
    public static readonly string ID_AROUSAL = "WDZ19";
    public static readonly string ID_ACTIVITY = "WDZ20";
    public static readonly string ID_SCLRANGED = "WDZ29";
    public static readonly string ID_SCLABOVEAVERAGERANGED = "WDZ25";
    public static readonly string ID_SCLSTABILITYRANGED = "WDZ27";
    public static readonly string ID_HRRANGERANGED = "WDZ32";
    public static readonly string ID_HRMIRROREDRANGED = "WDZ23";
    public static readonly string ID_HRSMOOTH = "WDZ31";
    public static readonly string ID_HRVRANGED = "WDZ26";
    public static readonly string ID_HRLF = "WDZ33";
    public static readonly string ID_HRHF = "WDZ34";
    public static readonly string ID_LFDOMINANT = "WDZ35";
    public static readonly string ID_VALENCEADJUSTED = "WDZ39";
    public static readonly string ID_EMOTIONSTRENGTHSARRAY = "WDZ36";
    public static readonly string ID_AROUSAL_USER2 = "WDZ19_D2";
    public static readonly string ID_VALENCEADJUSTED_USER2 = "WDZ39_D2";

    public string id;
	public string mName;
	public string units;
	public string shortUnits;
    public string xmlAttribute;

	public float val;
	public float low, high;
	public UnityEngine.Color valueColor;

	public bool isSpectral;
	public System.Collections.ArrayList spectral;

	public float timeStamp;


	/// <summary>
	/// The default range is 0 to 1, so GetRangedValue equals the value clamped to 0 to 1 until
	/// bounds are set. The timestamp starts at -1.
	/// </summary>
	public Measurements()
	{
		mName = "";
		units = "";
        shortUnits = "";
        xmlAttribute = string.Empty;

		val = 0;
		low = 0;
		high = 1;

		isSpectral = false;
		spectral = new System.Collections.ArrayList();
		spectral.Clear();

		valueColor = UnityEngine.Color.clear;

		timeStamp = -1;
	}

	public void ResetSpectral()
	{
		spectral.Clear();
	}

	public void SetID(string txt)
	{
		id = txt;
	}

	public string GetID()
	{
		return id;
	}

	public void SetName(string txt)
	{
		mName = txt;
	}

	public string GetName()
	{
		return mName;
	}

	public void SetUnit(string txt)
	{
		units = txt;
	}

	public string GetUnit()
	{
		return units;
	}

	public void SetShortUnit(string txt)
	{
		shortUnits = txt;
	}

	public string GetShortUnit()
	{
		return shortUnits;
	}

	public float GetLow()
	{
		return low;
	}

	public float GetHigh()
	{
		return high;
	}

	public void SetLow(float _low)
	{
		low = _low;
	}

	public void SetHigh(float _high)
	{
		high = _high;
	}

	public void SetColorForValue(UnityEngine.Color clr)
	{
		valueColor = clr;
	}

	public UnityEngine.Color GetColorForValue()
	{
		return valueColor;
	}

	/// <summary>
	/// Example: low 40, high 120 and val 80 give 0.5. Val 150 gives 1.375, clamped to 1, and val 20
	/// clamps to 0.
	/// </summary>
	public float GetRangedValue()
	{
		return UnityEngine.Mathf.Clamp01((val-low)/(high-low));
	}


	public float TimeStamp { get { return timeStamp; } set { timeStamp = value; } }
}
