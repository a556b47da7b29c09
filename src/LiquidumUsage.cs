/*
 * Maps keyboard presses to runtime changes on the shared Liquidum instance and can draw an
 * on-screen legend of those keys. Start caches the static Liquidum.LiquidumScript reference. Each
 * frame, Update polls the keys and either calls SplashNow with a direction name or assigns colors,
 * distortion and flags on that instance. OnGUI draws the legend only while showDebugArea is set.
 */
using UnityEngine;

public class LiquidumUsage : MonoBehaviour
{

    private Liquidum LiquidumScript;
    public bool showDebugArea = false;

    void Start()
    {
        // Caching here relies on Liquidum.LiquidumScript already being assigned when Start runs;
        // if it is still null, every key handler in Update fails.
        LiquidumScript = Liquidum.LiquidumScript;
    }
    void Update()
    {
        //Splash now
        if (Input.GetKeyDown(KeyCode.Alpha1))
        {
            // GetKeyDown is true only on the frame the key goes down, so holding a key produces
            // one splash, not one per frame.
            LiquidumScript.SplashNow("Central");
        }
        if (Input.GetKeyDown(KeyCode.Alpha2))
        {
            LiquidumScript.SplashNow("Left");
        }
        if (Input.GetKeyDown(KeyCode.Alpha3))
        {
            LiquidumScript.SplashNow("Right");
        }
        if (Input.GetKeyDown(KeyCode.Alpha4))
        {
            LiquidumScript.SplashNow("Up");
        }
        if (Input.GetKeyDown(KeyCode.Alpha5))
        {
            LiquidumScript.SplashNow("Down");
        }

        if (Input.GetKeyDown(KeyCode.Alpha6))
        {
            LiquidumScript.SplashColor = new Color(0, 1, 0, 1);
        }
        if (Input.GetKeyDown(KeyCode.Alpha7))
        {
            LiquidumScript.SplashColor = new Color(.2f, .2f, .2f, .5f);
            // Only key 7 changes distortion, so after pressing it, keys 6 and 8 recolor the splash
            // but keep distortion at 5.
            LiquidumScript.SplashDistortion = 5.0f;
        }
        if (Input.GetKeyDown(KeyCode.Alpha8))
        {
            LiquidumScript.SplashColor = new Color(1, 0, 0, 1);
        }
        
        //Static Effect
        if (Input.GetKeyDown(KeyCode.I))
        {
            // This script only ever sets these fade flags to true and never clears them.
            LiquidumScript.FadeInStaticNow = true;

        }
        if (Input.GetKeyDown(KeyCode.O))
        {
            LiquidumScript.FadeOutStaticNow = true;

        }

        //Additional Distortion Effect
        if (Input.GetKeyDown(KeyCode.N))
        {
            LiquidumScript.FadeInAdditionalDistortionNow = true;

        }
        if (Input.GetKeyDown(KeyCode.M))
        {
            LiquidumScript.FadeOutAdditionalDistortionNow = true;

        }

       
      

        //Wash All Drops away and stop emission
        if (Input.GetKeyDown(KeyCode.C))
        {
            // Emission is switched off in the same frame, so drops stay off until V or B sets Emit
            // back to true.
            LiquidumScript.ClearAllDropsImmediately = true;
            LiquidumScript.Emit = false;
        }

        //Change Drops Color and Emit it immediately
        if (Input.GetKeyDown(KeyCode.V))
        {
            LiquidumScript.DropsColor = new Color(1, 0, 0, 1);
            // The color is assigned before emission resumes, so new drops get the new color.
            LiquidumScript.Emit = true;
        }
        if (Input.GetKeyDown(KeyCode.B))
        {
            LiquidumScript.DropsColor = new Color(5f, 0.5f, 0.5f, 0.5f);
            LiquidumScript.Emit = true;
        }
    }

    void OnGUI()
    {
        // The legend is drawn in a fixed 500 by 1000 pixel area at the top-left corner.
        if(showDebugArea == true) { 
        GUILayout.BeginArea(new Rect(2, 2, 500, 1000));
        GUI.color = Color.grey;
        GUILayout.Label("////LIQUIDUM - Runtime Examples////");
        GUILayout.Label("Press 1 to 5 Key to Splash");
        GUILayout.Label("Press 6 Key to change the splash color to green");
        GUILayout.Label("Press 7 Key to change the splash color to transparent");
        GUILayout.Label("Press 8 Key to change the splash color to red");

        GUILayout.Label("Press I Key to fade-in the Static Effect");
        GUILayout.Label("Press O Key to fade-out the Static Effect");

        GUILayout.Label("Press C Key to fade-out all the drops on screen and stop emission");

        GUILayout.Label("Press V Key to change color of Drops to red");
        GUILayout.Label("Press B Key to change color of Drops to semi-transparent");

        GUILayout.Label("Press N Key to fade-in the  Additional Distortion Effect");
        GUILayout.Label("Press M Key to dissolve the  Additional Distortion Effect");
            GUILayout.EndArea();
        }
    }
}
