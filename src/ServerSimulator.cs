/*
 * ServerData is a static table of float link values, indexed by LinkProperty, that the rest of the
 * game reads. ServerSimulator fills it every frame with synthetic sine-based heart rate, ECG and
 * breath pacer signals. It removes itself at Start if ServerConnect already reports a connection.
 * TestData holds questionnaire records in static fields.
 */
using UnityEngine;
using System.Collections;

public static class ServerData{
	public enum LinkProperty {
		ECG,
		ABS_HEART_RATE,
		AVG_HEART_RATE,
		HEART_RATE,
		HRV,
		BREATH_PACER,
		SECONDS_PER_BREATH,
		FOG,
		VOLUME,
		HEART_RATE_ERROR,
		BREATH_PACER_REAL,
		BREATH_PACER_REAL_ERROR,
		SCL,
		MAX
	}
	/// <summary>
	/// Sized by the MAX sentinel, so there is one slot for each real property.
	/// </summary>
	public static float[] linkProperty = new float[(int)LinkProperty.MAX];
	static ServerData(){SetDefault();}
	/// <summary>
	/// Every value defaults to 1.0, except HEART_RATE_ERROR, which is 0. ABS_HEART_RATE and
	/// SECONDS_PER_BREATH are NaN, which HasPropValue reports as having no value.
	/// </summary>
	public static void SetDefault(){for(int i = 0; i < (int)LinkProperty.MAX; i++) linkProperty[i] = 1.0f; linkProperty[(int)LinkProperty.HEART_RATE_ERROR] = 0.0f; linkProperty[(int)LinkProperty.ABS_HEART_RATE] = float.NaN; linkProperty[(int)LinkProperty.SECONDS_PER_BREATH] = float.NaN;}
	/// <summary>
	/// Zero skips three properties and leaves their current values as they are, so a NaN default
	/// still reads as having no value.
	/// </summary>
	public static void Zero(){for(int i = 0; i < (int)LinkProperty.MAX; i++) {if (i == (int)LinkProperty.ABS_HEART_RATE || i == (int)LinkProperty.SECONDS_PER_BREATH || i == (int)LinkProperty.BREATH_PACER_REAL_ERROR) continue; else linkProperty[i] = 0.0f;}}
	
	public static void SetProp(LinkProperty prop, float val){linkProperty[(int)prop] = val;}
	/// <summary>
	/// Limits the value to the range 0 to 1. For example, a HEART_RATE of 1.2 reads as 1.
	/// </summary>
	public static float GetRangedProp(LinkProperty prop){return Mathf.Clamp01(linkProperty[(int)prop]);}
	public static float GetNonRangedProp(LinkProperty prop){return linkProperty[(int)prop];}
	public static bool HasPropValue(LinkProperty prop){
		// These two properties count as present when the client has a measurement with the given
		// name, whatever value is stored.
		if (prop == LinkProperty.BREATH_PACER_REAL){
			return SVClient.instance.FindMeasurement ("REALBREATHPACER") != null;
		} else if (prop == LinkProperty.BREATH_PACER_REAL_ERROR){
			return SVClient.instance.FindMeasurement ("WDZ55") != null;
		}

		return !float.IsNaN(linkProperty[(int)prop]);
	}
	public static ArrayList measurements = new ArrayList();
}

public class ServerSimulator : MonoBehaviour {
	// Fields
	
	private float pacerSeconds = 10.0f;
	/// <summary>
	/// The period of the HRV wobble, in seconds.
	/// </summary>
	private float highFreqFreq = 3.0f;
	private float highFreqCounter;
	private float hrvInfluence;
	private float hrv = 1.0f;
	private float absHR = 60.0f;
	private float absHRTimer;
	private float averageHR = 60.0f;
	private float minHR = 50;
	private float maxHR = 80;
	private float hrCounter;
	private float ecgCounter;
	private float hrRanged;
	private float ecgRanged;
	private float pacerRanged;
	private float pacerCounter;
	public bool showGUI = true;
	public Vector2 hrvSliderSize = new Vector2(100,20);
	
	void Start () {
		if (ServerConnect.instance != null && ServerConnect.instance.IsConnected()) { 
			Destroy(this);
		}
	}
	
	void Update () {
		// Each counter moves 6.28 × dt / period radians and wraps to 0 past 6.28. With
		// highFreqFreq at 3, one cycle takes about 3 seconds.
		this.highFreqCounter += 6.28f*(Time.deltaTime/this.highFreqFreq);
		if(this.highFreqCounter > 6.28f){
			this.highFreqCounter = 0.0f;
		}
		// An hrv of 1 removes the wobble. An hrv of 0 adds up to ±0.25.
		this.hrvInfluence = (1.0f-this.hrv)*(Mathf.Sin(this.highFreqCounter)/4.0f);
		
		float delta = this.maxHR - this.minHR;
		this.hrCounter += 6.28f*(Time.deltaTime/10.0f);
		if(this.hrCounter > 6.28f){
			this.hrCounter = 0.0f;
		}
		// hrRanged can run from -0.25 to 1.25. absHR maps it onto 50 to 80; for example, 0.5 × 30
		// + 50 gives 65 bpm.
		this.hrRanged = (Mathf.Sin(this.hrCounter)/2.0f) + 0.5f + this.hrvInfluence;
		this.absHR = this.hrRanged * delta + this.minHR;

		this.pacerCounter += 6.28f*(Time.deltaTime/this.pacerSeconds);
		if(this.pacerCounter > 6.28f){
			this.pacerCounter = 0.0f;
		}
		this.pacerRanged = (Mathf.Sin(this.pacerCounter)/2.0f) + 0.5f;
		
		// The ECG phase speed follows absHR: at 60 bpm, one cycle takes one second.
		this.ecgCounter += 6.28f*Time.deltaTime*(this.absHR/60.0f);
		if(this.ecgCounter > 6.28f){
			this.ecgCounter = 0.0f;
		}
		this.ecgRanged = (Mathf.Sin(this.ecgCounter)/2.0f) + 0.5f;
		// Together, these two lines raise the value to the 25th power (x^5, then (x^5)^5). This
		// turns the sine into narrow peaks; for example, 0.9 becomes about 0.072.
		this.ecgRanged *= this.ecgRanged * this.ecgRanged * this.ecgRanged * this.ecgRanged;
		this.ecgRanged *= this.ecgRanged * this.ecgRanged * this.ecgRanged * this.ecgRanged;
		ServerData.SetProp(ServerData.LinkProperty.ECG, this.ecgRanged);
		ServerData.SetProp(ServerData.LinkProperty.HEART_RATE, this.hrRanged);
		ServerData.SetProp(ServerData.LinkProperty.BREATH_PACER, this.pacerRanged);
		ServerData.SetProp(ServerData.LinkProperty.HRV, this.hrv);
		
		this.absHRTimer += Time.deltaTime;
		// The interval is absHR/60 seconds. Each update moves the average one eighth of the way to
		// absHR: an average of 60 and an absHR of 68 give 61.
		if (this.absHRTimer > this.absHR / 60.0f) {
			this.averageHR += (this.absHR - this.averageHR)/8;
			ServerData.SetProp (ServerData.LinkProperty.ABS_HEART_RATE, this.absHR);
			ServerData.SetProp (ServerData.LinkProperty.AVG_HEART_RATE, this.averageHR);
			this.absHRTimer = 0;
		}
	}
	void OnGUI(){
		if(this.showGUI) {
			// A slider in the top-right corner sets hrv between 0 and 1.
			this.hrv = GUI.HorizontalSlider(new Rect(Screen.width - this.hrvSliderSize.x,0,this.hrvSliderSize.x,this.hrvSliderSize.y),this.hrv,0.0f,1.0f);
			
			float labelWidth = 75.0f;
			GUI.Label(new Rect(Screen.width-this.hrvSliderSize.x-labelWidth,-4,labelWidth,20), "Change HRV:");
		}
	}
}


public class TestData {
	
	public TestData() {}
	
	public struct Questionnaire {
		public string testName;
		public string userName;
		public string finishTime;
		public int userAge;
		public char userSex;
		public ArrayList data;
		public int COG;
		public int SOM;

		/// <summary>
		/// A default Questionnaire has a null data list. Init sets every field, including a new
		/// empty list.
		/// </summary>
		public void Init() {
			this.testName = "";
			this.userName = "";
			this.finishTime = "";
			this.userAge = 0;
			this.userSex = '\0';
			this.data = new ArrayList();
			this.COG = 0;
			this.SOM = 0;
		}
	}

	public static Questionnaire psychTest = new Questionnaire();
	public static ArrayList psychTests = new ArrayList();
}
