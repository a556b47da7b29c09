/*
 * Drives a single drop that is billboarded toward the main camera, fades, slides down and then
 * destroys itself. Start copies settings once from the shared Liquidum instance, so later changes
 * there affect only drops created afterwards. Start also picks a random frame and sets this drop's
 * material offsets, color and bump strength, plus its scale and speed factor. Each Update rotates
 * the drop toward Camera.main, then lowers its alpha and moves it toward y = -1. Once
 * ClearImmediate has been called, a faster fade is added; the GameObject is destroyed when alpha
 * falls below 0.001.
 */
using UnityEngine;

public class Liquidum_Drops : MonoBehaviour
{
    public bool m_bCameraLookAt = false;
    public bool m_bFixedObjectUp = false;
    public bool m_bFixedStand = false;
    public enum AXIS_TYPE
    {
        AXIS_FORWARD = 0,
        AXIS_BACK = 1,
        AXIS_RIGHT = 2,
        AXIS_LEFT = 3,
        AXIS_UP = 4,
        AXIS_DOWN = 5,
    };

    public AXIS_TYPE m_FrontAxis = AXIS_TYPE.AXIS_FORWARD;

    public enum ROTATION
    {
        NONE = 0,
        RND = 1, /* random rotation */
        ROTATE, /* rotation with speed */
    };

    public enum AXIS
    {
        X = 0,
        Y,
        Z,
    };

    public ROTATION m_RatationMode = ROTATION.NONE;
    public AXIS m_RatationAxis = AXIS.Z;

    public float m_fRotationValue = 180.0f; /* for ROTATE mode */

    /// <summary>
    /// This value starts at 0, so RND mode adds no rotation until UpdateBillboard has been called.
    /// </summary>
    protected float m_fRndValue = 0; /* for RND mode */
    /// <summary>
    /// This holds the accumulated angle for ROTATE mode, in degrees.
    /// </summary>
    protected float m_fTotalRotationValue = 0;

    protected Quaternion m_qOiginal;

    //-------------------
    private Liquidum LiquidumScript;
    private float FadeSpeed;
    private int NumDropFrames;
    private float frame;
    private float DropSlipSpeed;
    private Vector3 DropsScale;
    private bool RandomScale;
    private bool RandomSpeed;
    private float RandomS;
    private Color DropsColor;
    private float Distortion;
    private bool ClearingNow;

    //-------------------

    void Awake()
    {
    }
    /// <summary>
    /// Besides choosing a new random angle, this runs a full Update at once when the component is
    /// enabled, which also applies one extra fade and slide step.
    /// </summary>
    public void UpdateBillboard()
    {
        m_fRndValue = UnityEngine.Random.Range(0.0f, 360.0f);
       
        if (enabled)
            Update();
    }

    void Start()
    {
        m_qOiginal = transform.rotation;

        //Copy important variables
        LiquidumScript = Liquidum.LiquidumScript;

        FadeSpeed = LiquidumScript.DropFadeSpeed;
        NumDropFrames = LiquidumScript.NumDropFrames;
        DropSlipSpeed = LiquidumScript.DropSlipSpeed;
        // The scale is stretched five times on X and Z, with Y fixed at 1; for example, DropsScale
        // (0.2, 0.3) gives (1, 1, 1.5).
        DropsScale = new Vector3(LiquidumScript.DropsScale.x * 5, 1, LiquidumScript.DropsScale.y * 5);
        RandomScale = LiquidumScript.RandomScale;
        RandomSpeed = LiquidumScript.RandomSpeed;
        DropsColor = LiquidumScript.DropsColor;
        Distortion = LiquidumScript.Distortion * 10;


        //Random Frame
        frame = UnityEngine.Random.Range(0, NumDropFrames);
        
        //Set Shader Parameters
        GetComponent<Renderer>().material.SetTextureOffset("_MainTex", new Vector2(frame / 10, 0.1f));
        // The bump map uses the same offset as _MainTex, so color and distortion come from one
        // frame; frame is a float, so frame 3 gives a U offset of 0.3.
        GetComponent<Renderer>().material.SetTextureOffset("_BumpMap", new Vector2(frame / 10, 0.1f));
        // Renderer.material gives each drop its own material instance, so the per-drop color and
        // fade do not change other drops.
        GetComponent<Renderer>().material.SetColor("_Color", DropsColor);
        GetComponent<Renderer>().material.SetFloat("_BumpAmt", Distortion);

        transform.localScale = DropsScale;

        //Randomize scale with DropScale as initial one
        if (RandomScale == true)
        {
            // The float overload is used here, so the factor lies between 0.01 and 3 and
            // multiplies the base scale computed above.
            var tempScale = UnityEngine.Random.Range(0.01f, 3);
            transform.localScale = DropsScale * tempScale;
        }
        if (RandomSpeed == true)
        {
            // This per-drop factor multiplies DropSlipSpeed in SlipDrops, so a drop may slide up
            // to 15 times faster than the base speed.
            RandomS = UnityEngine.Random.Range(0.5f, 15);
        }
        else
        {
            RandomS = 1;
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, (0.001f + (transform.localScale.magnitude / 200)));
    }

    void Update()
    {
        // Billboarding runs first each frame. After ClearImmediate has run once, both the normal
        // fade and the 2-per-second clear fade apply every frame.
        BillboardToCamera();
        FadeDrops();
        SlipDrops();
        if (ClearingNow == true)
            ClearImmediate();
    }
    void FadeDrops()
    { 
        // Each frame alpha moves toward 0 by the fraction FadeSpeed*deltaTime, clamped to 1. With
        // FadeSpeed 1, alpha drops from 1 below 0.001 in about 7 seconds; with FadeSpeed 0 it
        // never fades.
        var fade = Color.Lerp(GetComponent<Renderer>().material.GetColor("_Color"), new Color(GetComponent<Renderer>().material.GetColor("_Color").r, GetComponent<Renderer>().material.GetColor("_Color").g, GetComponent<Renderer>().material.GetColor("_Color").b, 0), FadeSpeed * Time.deltaTime);
        GetComponent<Renderer>().material.SetColor("_Color", fade);
        if (fade.a < 0.001)
            Destroy(this.gameObject);
    }
    void SlipDrops()
    {
        // Only world Y moves, toward -1, by the fraction RandomS*DropSlipSpeed*deltaTime/1000. For
        // example, with values 1 and 100 at deltaTime 0.016, that is 0.16% of the remaining
        // distance per frame.
        transform.position = Vector3.Lerp(transform.position, new Vector3(transform.position.x, -1, transform.position.z), (RandomS * DropSlipSpeed) * Time.deltaTime / 1000);
    }

    public void ClearImmediate()
    {
        // Setting the flag makes Update call this method every frame until the drop is destroyed,
        // so a single external call is enough.
        ClearingNow = true;
        var fade = Color.Lerp(GetComponent<Renderer>().material.GetColor("_Color"), new Color(GetComponent<Renderer>().material.GetColor("_Color").r, GetComponent<Renderer>().material.GetColor("_Color").g, GetComponent<Renderer>().material.GetColor("_Color").b, 0), 2.0f * Time.deltaTime);
        GetComponent<Renderer>().material.SetColor("_Color", fade);
        if (fade.a < 0.001)
            Destroy(this.gameObject);
    }
    void BillboardToCamera()
    {
 
        // Without a main camera, the rotation modes below are skipped as well.
        if (Camera.main == null)
            return;
        Vector3 vUp;

        if(m_bFixedObjectUp == true)
            vUp = transform.up;
        else
            vUp = Camera.main.transform.rotation * Vector3.up;

        // LookAt rebuilds the whole rotation every frame, so the turns below are applied to a
        // fresh orientation and do not accumulate.
        if( m_bCameraLookAt == true )
            transform.LookAt(Camera.main.transform, vUp);
        else
            transform.LookAt(transform.position + Camera.main.transform.rotation * Vector3.back, vUp);


        // The extra turn makes the chosen local axis face the camera; AXIS_FORWARD needs none.
        switch (m_FrontAxis)
        {
            case AXIS_TYPE.AXIS_BACK:
                transform.Rotate(transform.up, 180, Space.World);
             break;
            case AXIS_TYPE.AXIS_RIGHT:
                    transform.Rotate(transform.up, 270, Space.World);
             break;
            case AXIS_TYPE.AXIS_LEFT:
                  transform.Rotate(transform.up, 90, Space.World);
            break;
            case AXIS_TYPE.AXIS_UP:
                transform.Rotate(transform.right, 90, Space.World);
            break;
            case AXIS_TYPE.AXIS_DOWN:
                transform.Rotate(transform.right, 270, Space.World);
             break;
     }

        if (m_bFixedStand == true)
        {
            // This clears the X tilt while keeping the Y and Z angles.
            transform.rotation = Quaternion.Euler(new Vector3(0, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z));
         }
 

        if (m_RatationMode == ROTATION.RND)
        {
            // The random angle is added again on top of each frame's new LookAt result, so the
            // drop keeps a fixed random roll rather than spinning.
            transform.localRotation = transform.localRotation * Quaternion.Euler((m_RatationAxis == AXIS.X) ? m_fRndValue : 0.0f, (m_RatationAxis == AXIS.Y) ? m_fRndValue : 0.0f, (m_RatationAxis == AXIS.Z) ? m_fRndValue : 0.0f);
        }
        
        if (m_RatationMode == ROTATION.ROTATE)
        {
            // Because LookAt resets the rotation, the accumulated angle is applied each frame; at
            // 180 the drop makes half a turn per second.
            float angle = m_fTotalRotationValue + Time.deltaTime * m_fRotationValue;
            transform.Rotate((m_RatationAxis == AXIS.X) ? angle : 0.0f, (m_RatationAxis == AXIS.Y) ? angle : 0.0f, (m_RatationAxis == AXIS.Z) ? angle : 0.0f, Space.Self);
            m_fTotalRotationValue = angle;
        }
    }
}
