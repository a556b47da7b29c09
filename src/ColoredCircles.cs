/*
 * Cycles a camera's background color by ramping one RGB channel at a time up to a maximum or down
 * to a minimum, then handing off to the next channel, and copies that color into the lifetime
 * gradients of three particle groups. Start must run first: it rescales the limits from 0–255 to
 * 0–1 and derives the per-second step. Each frame, Update changes the color only when the Feedback
 * session time has moved since the last change, which ChangeColors records in prevSessionTime.
 * Particle position, damping and scale are recomputed every frame from session progress and linked
 * values.
 */
using ParticlePlayground;
using UnityEngine;

public class ColoredCircles: MonoBehaviour
{
    
    /// <summary>
    /// Each value names a channel and a direction. SetNextComponentChanging walks them in a six-leg
    /// cycle; from the default G_up the order is G_up, B_down, R_up, G_down, B_up, R_down, then
    /// back to G_up.
    /// </summary>
    public enum ColorComponent{R_up, R_down, G_up, G_down, B_up, B_down}
    public Camera camera;
    /// <summary>
    /// Number of full six-leg color cycles spread over the session duration, through the step
    /// computed in Start.
    /// </summary>
    [SerializeField]public int colorChangingSpeed = 2;  
    [SerializeField] public ColorComponent curComponentChanging = ColorComponent.G_up;
    /// <summary>
    /// Entered in 0–255 units; Start divides it by 255 in place, so from then on it holds a 0–1
    /// fraction.
    /// </summary>
    [SerializeField]public float maxComponentValue = 71f; // 71/255 = 27.8%
    /// <summary>
    /// Lower channel limit, rescaled with maxComponentValue in Start; defaults to 0.
    /// </summary>
    public float minComponentValue;

    
    /// <summary>
    /// Indexed in parallel with lights, startParticlesPos and targetParticlesPos. Those two
    /// position arrays need an entry for every index below both lights.Length and
    /// particlesObjs.Length.
    /// </summary>
    public Transform[] particlesObjs;
    public PlaygroundParticlesC[] lights;
    public PlaygroundParticlesC[] sparks;
    public PlaygroundParticlesC[] smoke;
    
    [SerializeField]public Feedback.Links linkToBackgroundColor = Feedback.Links.SessionProgress;
    /// <summary>
    /// Change per second applied to the active channel. This default is kept when Feedback.instance
    /// is null or when min and max are equal.
    /// </summary>
    private float colorChangingStep = 0.0001f;
         
    [SerializeField] public Feedback.Links linkToParticlesPosition = Feedback.Links.SessionProgress;
    /// <summary>
    /// When not None, this scales how far along the start-to-target path the particles travel.
    /// </summary>
    [SerializeField] public Feedback.Links linkToParticlesPosition2 = Feedback.Links.Reward;

    public Vector3[] startParticlesPos;
    public Vector3[] targetParticlesPos;
    
    [SerializeField]public Feedback.Links linkToDamping = Feedback.Links.SessionProgress;
    [SerializeField] public float startDamping = 1.5f;
    public float targetDamping;
    
    [SerializeField]public Feedback.Links linkToParticlesScale = Feedback.Links.SessionProgress;
    [SerializeField] public float startParticlesScale = 1f;
    [SerializeField] public float targetParticlesScale = 5f;
    
    
    /// <summary>
    /// Session time at the last color change, compared in Update to detect that the session clock
    /// is running.
    /// </summary>
    private float     prevSessionTime;                  
    

    void Start()
    {
        minComponentValue /= 255.0f; maxComponentValue /= 255.0f; 
        
        // A cycle has six legs, each covering the full min-to-max range. Example: min 0 and max
        // 71/255 ≈ 0.278 gives about 1.67, so speed 2 over a 600 s session gives a step of about
        // 0.00557 per second.
        float rgbValuesDif = (maxComponentValue-minComponentValue) * 6.0f;
        if(Feedback.instance != null && rgbValuesDif > 0)
            colorChangingStep = (colorChangingSpeed * rgbValuesDif) / Feedback.instance.SessionDurationInSec;
    }

    // Update is called once per frame
    void Update()
    {
        bool sessionTimeChanged = false;
        // Paused session time leaves the color frozen, since only a change of at least 0.0001
        // triggers ChangeColors.
        if(Feedback.instance != null) sessionTimeChanged = Mathf.Abs(prevSessionTime - Feedback.instance.GetSessionTime()) >= 0.0001f;
        
        if(sessionTimeChanged == true && camera != null && linkToBackgroundColor != Feedback.Links.None)  ChangeColors();
        // Runs every frame, whether or not the session time moved.
        ChangeParticlesProperties();
        
    }
    
    /// <summary>
    /// Moves only the active channel, by step × deltaTime. When that channel reaches its limit, it
    /// is clamped and control passes to the next channel; any overshoot is discarded.
    /// </summary>
    void ChangeColors()
    {
        Color bkColor = camera.backgroundColor;
        // Anything that is neither R nor G falls through to the B branches.
        if (IsIncreasingComponent())
        {
            if (Is_R_Component())
            {
                // With a step of 0.00557 and a deltaTime of 0.016 this adds about 0.000089 per
                // frame.
                bkColor.r += colorChangingStep * Time.deltaTime;
                if (bkColor.r >= maxComponentValue)
                {
                    bkColor.r = maxComponentValue;
                    SetNextComponentChanging();
                }
            }
            else if (Is_G_Component())
            {
                bkColor.g += colorChangingStep * Time.deltaTime;
                if (bkColor.g >= maxComponentValue)
                {
                    bkColor.g = maxComponentValue;
                    SetNextComponentChanging();
                }
            }
            else
            {
                bkColor.b += colorChangingStep * Time.deltaTime;
                if (bkColor.b >= maxComponentValue)
                {
                    bkColor.b = maxComponentValue;
                    SetNextComponentChanging();
                }
            }
        }
        else
        {
            if (Is_R_Component())
            {
                bkColor.r -= colorChangingStep * Time.deltaTime;
                if (bkColor.r <= minComponentValue)
                {
                    bkColor.r = minComponentValue;
                    SetNextComponentChanging();
                }
            }
            else if (Is_G_Component())
            {
                bkColor.g -= colorChangingStep * Time.deltaTime;
                if (bkColor.g <= minComponentValue)
                {
                    bkColor.g = minComponentValue;
                    SetNextComponentChanging();
                }
            }
            else
            {
                bkColor.b -= colorChangingStep * Time.deltaTime;
                if (bkColor.b <= minComponentValue)
                {
                    bkColor.b = minComponentValue;
                    SetNextComponentChanging();
                }
            }
        }
        
        SetParticlesColor(bkColor);
        camera.backgroundColor = bkColor;
        // Recording the time here is what lets Update detect the next change of session time.
        prevSessionTime = Feedback.instance.GetSessionTime();
    }

    void ChangeParticlesProperties()
    {
        // The 1.05 factor lets the lerps reach their targets at about 95.2% of the session (1 /
        // 1.05). Lerp clamps t to 1, so the values then hold at the target.
        float particlesPosProportion = 1.05f;
        for (int i = 0; i < lights.Length; i++)
        {
            //position
            if (linkToParticlesPosition != Feedback.Links.None && i < particlesObjs.Length)
            {
                float proportion = particlesPosProportion;
                if(linkToParticlesPosition2 != Feedback.Links.None)
                {
                    // Example: a second link value of 0.5 gives 0.525, so at the session end the
                    // particles sit only 52.5% of the way to the target.
                    proportion *= Feedback.linkValues[(int)linkToParticlesPosition2];
                }
                particlesObjs[i].position = Vector3.Lerp(startParticlesPos[i], targetParticlesPos[i], Feedback.instance.GetRatioSessionTimeToDuration() * proportion);
            }
            
            //damping
            if (linkToDamping != Feedback.Links.None)
            {
                // linkToDamping only switches this on; the value always comes from the session
                // ratio.
                lights[i].damping = Mathf.Lerp(startDamping, targetDamping, Feedback.instance.GetRatioSessionTimeToDuration() * particlesPosProportion);
            }
            
            //scale
            if (linkToParticlesScale != Feedback.Links.None)
            {
               
                // Scale starts from a quarter of startParticlesScale. Its t comes from the
                // weighted value of linkToParticlesScale rather than from session time.
                lights[i].scale = Mathf.Lerp(startParticlesScale * 0.25f, targetParticlesScale, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToParticlesScale], Feedback.LerpWeighting.Exponential));
            }
        }
    }

    /// <summary>
    /// An up leg is always followed by a down leg on the next channel, and a down leg by an up leg.
    /// The color therefore alternates between rising and falling while walking R, G, B.
    /// </summary>
    void SetNextComponentChanging()
    {
        switch (curComponentChanging)
        {
            case ColorComponent.R_up: curComponentChanging = ColorComponent.G_down; break;
            
            case ColorComponent.R_down: curComponentChanging = ColorComponent.G_up; break;
            
            case ColorComponent.G_up: curComponentChanging = ColorComponent.B_down; break;
            
            case ColorComponent.G_down: curComponentChanging = ColorComponent.B_up; break;
            
            case ColorComponent.B_up: curComponentChanging = ColorComponent.R_down; break;
            
            case ColorComponent.B_down: curComponentChanging = ColorComponent.R_up; break;
        }
    }

    bool IsIncreasingComponent()
    {
        return curComponentChanging == ColorComponent.R_up || 
               curComponentChanging == ColorComponent.G_up || 
               curComponentChanging == ColorComponent.B_up;
    }

    bool Is_R_Component()
    {
        return curComponentChanging == ColorComponent.R_up || curComponentChanging == ColorComponent.R_down;
    }

    bool Is_G_Component()
    {
        return curComponentChanging == ColorComponent.G_up || curComponentChanging == ColorComponent.G_down;
    }

    /// <summary>
    /// Lights keys get the color shifted up by a margin, sparks keys get it except for the last
    /// key, and smoke keys get it directly. Alpha keys are reused as they are. colorKeys returns a
    /// copy, so edits only take effect through SetKeys.
    /// </summary>
    void SetParticlesColor(Color color)
    {
        for (int i = 0; i < lights.Length; i++)
        {
            Gradient gradient = lights[i].lifetimeColor;
            GradientColorKey[] colorKeys = gradient.colorKeys;
            for (int j = 0 ; j < colorKeys.Length ; j++)
            {
                Color kColor = colorKeys[j].color;
                // With max 71/255 ≈ 0.278, the margin is about 0.522. A channel at its maximum
                // then gives 0.8, keeping the lights brighter than the background.
                float colorMargin = 1.0f - maxComponentValue - 0.2f;
                kColor.r = color.r + colorMargin;
                kColor.g = color.g + colorMargin; 
                kColor.b = color.b + colorMargin;
                colorKeys[j].color = kColor;
            }
            gradient.SetKeys(colorKeys, gradient.alphaKeys);
        }
        
        for (int i = 0; i < sparks.Length; i++)
        {
            Gradient gradient = sparks[i].lifetimeColor;
            GradientColorKey[] colorKeys = gradient.colorKeys;
            if (colorKeys.Length > 0)
            {   
                // Skipping the last key leaves the final color of each spark's lifetime untouched.
                for (int j = 0 ; j < colorKeys.Length-1 ; j++)
                {
                    Color kColor = colorKeys[j].color;
                    kColor.r = color.r; 
                    kColor.g = color.g;
                    kColor.b = color.b;
                    colorKeys[j].color = kColor;
                }
            }
            gradient.SetKeys(colorKeys, gradient.alphaKeys);
        }


        for (int i = 0; i < smoke.Length; i++)
        {
            Gradient gradient = smoke[i].lifetimeColor;
            GradientColorKey[] colorKeys = gradient.colorKeys;
            for (int j = 0 ; j < colorKeys.Length ; j++)
            {
                Color kColor = colorKeys[j].color;
                kColor.r = color.r; 
                kColor.g = color.g;
                kColor.b = color.b;
                colorKeys[j].color = kColor;
            }
            gradient.SetKeys(colorKeys, gradient.alphaKeys);
        }
    }
}
