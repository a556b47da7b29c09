/*
 * Spawns copies of template objects at a fixed interval and sends each one off with its own
 * lifetime, velocity, scale, fade settings and optional up-down motion. Start fills in defaults
 * and orders the index ranges. Update may map Feedback link values onto the index window and the
 * scale, then releases shapes on a timer. MakeShape picks a random template from the window
 * [sourceIndexStart, sourceIndexEnd), parents the clone to this object and configures an added
 * PEGeneratedShape.
 */
using UnityEngine;
using System.Collections.Generic;
using TeldeTix;

public class PESideSpawner : MonoBehaviour {
    /// <summary>
    /// When true, consecutive shapes alternate between a positive-only and a negative-only position
    /// offset; lastVarianceAlt starts true, so the first shape gets the positive side.
    /// </summary>
    public bool alternateVariance = true;
    private bool lastVarianceAlt = true;

    public GameObject[] sourceShapes;
    public float releaseTime = 0.5f;

    /// <summary>
    /// A negative value means "use the default" and is replaced in Start (0 for the start, the
    /// template count for the end); the end is exclusive because it is the upper bound of an
    /// integer Random.Range.
    /// </summary>
    public int sourceIndexStart = -1;
    public int sourceIndexEnd = -1;

    public Vector3 sourceLocation;
    public Vector3 sourceLocationVariance;

    public float shapeLifetime = 2.0f;
    public Vector3 shapeOrientation = new Vector3(0.0f, -90.0f, 0.0f);
    /// <summary>
    /// All zeros means spawned shapes use unit scale before the random variance is applied.
    /// </summary>
    public Vector3 shapeScale = new Vector3(0.0f, 0.0f, 0.0f);
    public float shapeScaleVariancePercent = 0.5f;
    public Vector3 shapeVelocity = new Vector3(1.0f, 0.0f, 0.0f);
    public float shapeVelocityVariancePercent;

    public bool fadeIn;
    public bool fadeOut = true;

    public bool randomShapeOrder = true;

    /// <summary>
    /// The four Min/Max bounds below are the ranges that linked Feedback values interpolate
    /// between; a negative value is replaced in Start.
    /// </summary>
    public float SourceIndexEndMin = -1;
    public float SourceIndexEndMax = -1;

    public float SourceIndexStartMin = -1;
    public float SourceIndexStartMax = -1;

    public Vector3 ScaleMin = new Vector3(0.5f, 0.5f, 0.5f);
    public Vector3 ScaleMax = new Vector3(4.0f, 4.0f, 4.0f);

    private bool diversifyIndexesNearEnd = true;

    [SerializeField] private float upDownMovementSpeed = 1f;

    int[] shapeOrder;
    float timeCounter;

    [System.Serializable]
    public sealed class UtilLinkPropertyEnumWrapper : EnumWrapper<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>{}

    [SerializeField, EnumBitMask(typeof(TeldeTix.Enumeration.FeedbackType))]
    private StringArrayWrapper feedbacksThatEnableUpDownMovement;
    [SerializeField, EnumWrapper]
    private UtilLinkPropertyEnumWrapper linkToUpDownMovement;
    [SerializeField] 
    private float upDownMovementAmplitude;
    [SerializeField] 
    private float upDownMovementAmplitudeVariancePercent;

    public Feedback.Links linkToSourceIndexEnd;
    public Feedback.Links linkToSourceIndexStart;
    public Feedback.Links linkToScale;
    public Feedback.Links linkToLifetime;

    /// <summary>
    /// In-place Fisher-Yates shuffle: each slot from the end down swaps with a random slot at or
    /// below it, so every order is equally likely.
    /// </summary>
    public static void ShuffleArray<T>(T[] arr) {
        for (int i = arr.Length - 1; i > 0; i--) {
            int r = UnityEngine.Random.Range(0, i + 1);
            T tmp = arr[i];
            arr[i] = arr[r];
            arr[r] = tmp;
        }
    }

    // Use this for initialization
    void Start () {
        // With no templates assigned, the object's current children become the templates; this
        // happens only once, before any spawned clones are parented here.
        if(sourceShapes == null || sourceShapes.Length == 0)
        {
            List<GameObject> sourceShapesList = new List<GameObject>();
            for (int i = 0; i < transform.childCount; i++)
            {
                sourceShapesList.Add(transform.GetChild(i).gameObject);
            }
            sourceShapes = sourceShapesList.ToArray();

        }

        if(sourceIndexStart < 0)
        {
            sourceIndexStart = 0;
        }

        if(sourceIndexEnd < 0)
        {
            sourceIndexEnd = sourceShapes.Length;
        }

        // Swap so the window is never inverted, then clamp both ends so they stay inside the
        // array.
        if(sourceIndexStart > sourceIndexEnd)
        {
            int tmp = sourceIndexStart;
            sourceIndexStart = sourceIndexEnd;
            sourceIndexEnd = tmp;
        }

        if (sourceIndexStart > sourceShapes.Length - 1)
        {
            sourceIndexStart = sourceShapes.Length - 1;
        }

        if (sourceIndexEnd > sourceShapes.Length)
        {
            sourceIndexEnd = sourceShapes.Length;
        }

        // shuffle order (if you want)
        if (randomShapeOrder) {
            // Shuffling once here means the index window covers a different random subset of
            // templates on each run.
            ShuffleArray(sourceShapes);
        }

		if(SourceIndexEndMin < 0f)
        {
            SourceIndexEndMin = 0;
        }

        if(SourceIndexEndMax < 0f)
        {
            SourceIndexEndMax = sourceShapes.Length;
        }

        if(SourceIndexStartMin < 0f)
        {
            SourceIndexStartMin = 0;
        }

        if(SourceIndexStartMax < 0f)
        {
            SourceIndexStartMax = sourceShapes.Length - 1;
        }
	}
	
	// Update is called once per frame
	void Update () {
        if(linkToSourceIndexEnd != Feedback.Links.None)
        {
             // Mathf.Lerp clamps t to 0..1 and the cast truncates, e.g. EndMin 0, EndMax 10 and a
             // link value of 0.55 give 5.5, so the index becomes 5.
             sourceIndexEnd = (int)(Mathf.Lerp(SourceIndexEndMin, SourceIndexEndMax, Feedback.linkValues[(int) linkToSourceIndexEnd]));
        }

        if (linkToSourceIndexStart != Feedback.Links.None)
        {
            sourceIndexStart = (int)(Mathf.Lerp(SourceIndexStartMin, SourceIndexStartMax, Feedback.linkValues[(int) linkToSourceIndexStart]));

            if (diversifyIndexesNearEnd && Feedback.linkValues[(int)linkToSourceIndexStart] > 0.85f)
            {
                // Above a link value of 0.85 the start index is pulled back toward
                // SourceIndexStartMin, which widens the window. Example with StartMin 0, StartMax
                // 10 and value 0.9: the start is first 9, the inner lerp uses t = 0.1 / 0.15 ≈
                // 0.667 to get 6.0, and the outer lerp from 9 toward 6 with t 0.9 gives 6.3, so 6.
                // At 1.0 the start becomes StartMin.
                sourceIndexStart = (int)(Mathf.Lerp((float)sourceIndexStart, Mathf.Lerp(SourceIndexStartMin, (float)sourceIndexStart, (1f - Feedback.linkValues[(int) linkToSourceIndexStart]) / .15f), Feedback.linkValues[(int) linkToSourceIndexStart]));
            }
        }

        if( linkToScale != Feedback.Links.None)
        {
            shapeScale = Vector3.Lerp(ScaleMin, ScaleMax, Feedback.linkValues[(int) linkToScale]);
        }

        timeCounter += UnityEngine.Time.deltaTime;
        // reset around once per second -- prevents the while()
        // loop below from running away.
        if( timeCounter > releaseTime && timeCounter > 1.0f) {
            timeCounter = 0;
        }

        // Release new particles after a delay.
        // while (instead of an if) allows particle release to keep up with
        // system level when the system level is high or when time is slowed down.
        // (Without a while, fireflies could be released more slowly than
        // intended when time is slowed down or system level is high.)
        // MakeShape "20" below limits while from running away (if release time
        // gets messed up due to weird system level changes).
        for(int i=0; i<20; i++) {
            if(timeCounter <= 0) { break; }
            // The counter goes negative by one releaseTime per shape. For example, with
            // releaseTime 0.5 the first frame spawns one shape and leaves about -0.48, so the next
            // shape comes roughly 0.5 s later.
            timeCounter -= releaseTime;
            MakeShape();            
        }
	}

    void MakeShape(){
        Vector3 thisLoc = sourceLocation;

        // When alternation is off, each axis gets a symmetric offset in ±variance instead.
        if (alternateVariance){
            if (lastVarianceAlt){
                lastVarianceAlt = false;
                thisLoc += new Vector3(Random.Range(0f, sourceLocationVariance.x), Random.Range(0f, sourceLocationVariance.y), Random.Range(0f, sourceLocationVariance.z));
            }
            else{
                lastVarianceAlt = true;
                thisLoc += new Vector3(Random.Range(-sourceLocationVariance.x, 0f), Random.Range(-sourceLocationVariance.y, 0f), Random.Range(-sourceLocationVariance.z, 0f));
            }
        }
        else{
            thisLoc += new Vector3(Random.Range(-sourceLocationVariance.x, sourceLocationVariance.x), Random.Range(-sourceLocationVariance.y, sourceLocationVariance.y), Random.Range(-sourceLocationVariance.z, sourceLocationVariance.z));
        }

        // The integer Random.Range excludes the upper bound; if start equals end it returns start.
        int shapeIndex = Random.Range(sourceIndexStart, sourceIndexEnd);

        GameObject newShape = Instantiate(sourceShapes[shapeIndex], transform.position, transform.rotation);
        newShape.transform.parent = transform; // newly spawned shapes stored in a hierarchial place;
                                               // helps reset/manage spawns
        newShape.SetActive(true);
        // Translate defaults to local space, so the offset follows the spawner's rotation, which
        // the clone inherits at this point.
        newShape.transform.Translate(thisLoc);
        newShape.transform.Rotate(shapeOrientation);

        Vector3 oldShapeScale = new Vector3(1f, 1f, 1f);
        if (Mathf.Abs(shapeScale.magnitude) > 0) {
            oldShapeScale = shapeScale;
        }

        // Scale is multiplied by a factor in [1 - variance, 1]. For example, variance 0.5 and
        // shapeScale (2,2,2) give a size between (1,1,1) and (2,2,2). Because the clone is
        // parented, this is relative to the spawner.
        float randomScaleWeight = Random.Range(1f - shapeScaleVariancePercent, 1f);
        oldShapeScale = oldShapeScale * randomScaleWeight;
        newShape.transform.localScale = oldShapeScale;

        PEGeneratedShape shapeScript = newShape.AddComponent<PEGeneratedShape>();
        shapeScript.lifetime = shapeLifetime;

        // A separate random draw in the same form scales the velocity, so speed and size vary
        // independently.
        randomScaleWeight = Random.Range(1f - shapeVelocityVariancePercent, 1f);
        shapeScript.velocity = shapeVelocity * randomScaleWeight;
        shapeScript.fadeIn = fadeIn;
        shapeScript.fadeOut = fadeOut;
        shapeScript.worldMovement = true;

        if(linkToLifetime != Feedback.Links.None)
        {
            shapeScript.linkToLifetime = linkToLifetime;
        }

        if (SVClient.instance != null) {
            // The wrapper converts to a nullable enum. Up-down motion is configured only when a
            // link is chosen, an SVClient exists, and a loaded feedback channel's class name is in
            // the enabling mask.
            var link = (TeldeTix.Alive.Links.Enumeration.UtilLinkProperty?)linkToUpDownMovement;
            
            if (link != null) {
                var fChannelHandleSet = SVClient.instance.LoadedFeedbackChannelSet;

                if (fChannelHandleSet != null) {
                    foreach (var fChannelHandle in fChannelHandleSet) {
                        var flag = EnumBitMask.HasFlagSet<TeldeTix.Enumeration.FeedbackType>((string[])feedbacksThatEnableUpDownMovement, fChannelHandle.ClassName);
                        
                        if (flag) {
                            TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty> linkPropertyProvider = SVClient.instance;
                            shapeScript.upDownMovementLinkProperty = linkPropertyProvider.FindLinkProperty(link.Value);
                            shapeScript.upDownMovementAmplitude = upDownMovementAmplitude * Random.Range(1f - upDownMovementAmplitudeVariancePercent, 1f);
                            shapeScript.upDownMovementSpeed = upDownMovementSpeed;
                            
                            // The first matching channel is enough; the motion settings do not
                            // depend on which channel matched.
                            break;
                        }
                    }
                }    
            }
        }
    }
}
