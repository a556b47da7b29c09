/*
 * Builds a V-shaped field of glitter by cloning a target object on both sides and then drives
 * post-effects from Feedback link values every frame. Awake places amountLine / 2 clones to the
 * left-back and the same number to the right-back, grows each one's particle scale with distance
 * and randomizes lifetime offsets. It also takes manipulators 0 and 1 from PlaygroundC. Update
 * maps link values to the attractor size, the property strength, the brightness and the hue.
 */
using System;
using ParticlePlayground;
using UnityEngine;

public class GlitterLevel: MonoBehaviour
{
    public GameObject target;
    public int amountLine =  50;
    public float deltaX = 0.5f;
    public float deltaZ = 0.5f;
    public float deltaScale = 0.01f;

    [Header("Parameters")] 
    public Feedback.Links linkToAttractor = Feedback.Links.SessionProgress;
    public Feedback.Links linkToProperty = Feedback.Links.Inhibit;
    public Feedback.Links linkToBrightness = Feedback.Links.SessionProgress;
    public Feedback.Links linkToHue = Feedback.Links.SessionProgress;
    public CC_BrightnessContrastGamma brightnessScript;
    public CC_HueSaturationValue hueSaturationScript;
    public float minAttractorSize;
    public float maxAttractorSize = 30;
    public float maxPropertyStrength = 30;
    public float minPropertyStrength;

    public float minBrightness;
    public float maxBrightness = 10;
    public int minHue = -180;
    public int maxHue;

    private ManipulatorObjectC attractorObj = null;
    private ManipulatorObjectC propertyObj = null;

    void Awake()
    {
        if (target != null)
        {
            // Integer division means an odd amountLine such as 51 gives 25 per side. Example: i =
            // 0 sits 0.5 left and 0.5 back with scale +0.01, while i = 24 sits 12.5 left and 12.5
            // back with scale +0.25.
            for (int i = 0; i < amountLine / 2; i++)
            {
                GameObject newObj = Instantiate(target);
                PlaygroundParticlesC[] lights = newObj.GetComponentsInChildren<PlaygroundParticlesC>();
                for (int j = 0; j < lights.Length; j++)
                {
                    lights[j].scale = lights[j].scale + (deltaScale * (i + 1));
                    // A random offset in [-0.5, 0.5] keeps clones from emitting in lockstep.
                    lights[j].lifetimeOffset = UnityEngine.Random.Range(-0.5f, 0.5f);
                }
                
                newObj.transform.parent = target.transform.parent;
                Vector3 pos = target.transform.position;
                pos.x = pos.x - (i + 1) * deltaX;
                pos.z = pos.z - (i + 1) * deltaZ;
                newObj.transform.position = pos;
            }
            for (int i = 0; i < amountLine / 2; i++)
            {
                GameObject newObj = Instantiate(target);
                PlaygroundParticlesC[] lights = newObj.GetComponentsInChildren<PlaygroundParticlesC>();
                for (int j = 0; j < lights.Length; j++)
                {
                    lights[j].scale = lights[j].scale + (deltaScale * (i + 1));
                    lights[j].lifetimeOffset = UnityEngine.Random.Range(-0.5f, 0.5f);
                }
                
                newObj.transform.parent = target.transform.parent;
                Vector3 pos = target.transform.position;
                pos.x = pos.x + (i + 1) * deltaX;
                pos.z = pos.z - (i + 1) * deltaZ;
                newObj.transform.position = pos;
            }
        }

        // Either lookup may yield null; Update checks both before use.
        attractorObj = PlaygroundC.GetManipulator(0);
        propertyObj = PlaygroundC.GetManipulator(1);
    }
    
    // --------------------------- Update ---------------------------
    void Update()
    {
        if (attractorObj != null && linkToAttractor != Feedback.Links.None)
        {
            // The minimum is added rather than lerped, so a link value of 1 gives max + min.
            float strength = maxAttractorSize * Feedback.linkValues[(int)linkToAttractor] + minAttractorSize;
            attractorObj.size = strength;
        }

        if (propertyObj != null && linkToProperty != Feedback.Links.None)
        {
            // The fourth root makes the strength drop sharply at low values. Example: 0.0625 has a
            // fourth root of 0.5, giving 15 with max 30 and min 0. The clamp keeps the result
            // within [0, max].
            float strength = maxPropertyStrength * (1 - Mathf.Sqrt(Mathf.Sqrt(Feedback.linkValues[(int)linkToProperty]))) + minPropertyStrength;
            propertyObj.strength = Mathf.Clamp(strength, 0, maxPropertyStrength);
        } 
        
        if (brightnessScript != null  && linkToBrightness != Feedback.Links.None)
        {
            brightnessScript.brightness = maxBrightness * Feedback.linkValues[(int)linkToBrightness] + minBrightness;
        }
        
        if (hueSaturationScript != null && linkToHue != Feedback.Links.None)
        {
            // The 1.07 factor lets the hue reach maxHue at a link value of about 0.935; Lerp
            // clamps above that.
            hueSaturationScript.hue = Mathf.Lerp((float)minHue, (float)maxHue, Feedback.linkValues[(int)linkToHue] * 1.07f);
        }
    }
}
