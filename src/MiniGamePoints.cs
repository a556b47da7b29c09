/*
 * Draws the points counter, an optional breath-pacer bar, and minus/plus buttons that change
 * seconds per breath by 0.5. Each change also clears all coins. points and showPacer are static
 * and shared with CoinPickupScript and MiniGameCamera.
 */
using UnityEngine;

public class MiniGamePoints : MonoBehaviour
{
	public static int points = 0;
    public static bool showPacer = false;

    // Use this for initialization 
    void Start () 
    {
		
	}
	
	// Update is called once per frame 
	void Update () 
    {
		
	}

    void OnGUI()
    {
        GUI.Label(new Rect(10, 10, 100, 20), "Points " + points);

        if (showPacer)
        {
            float pacer_normalized = ServerData.GetRangedProp(ServerData.LinkProperty.BREATH_PACER);
            Mathf.Clamp01(pacer_normalized);
            // The bar is 35% of screen height times the pacer value, plus 20 px, and is centred
            // vertically. Example: with a screen height of 800 and a pacer of 0.5, it is 160 px
            // tall with its top at 320.
            float size = Screen.height * 0.35f * pacer_normalized + 20;
            GUI.Box(new Rect(10, (Screen.height - size) / 2f, 20, size), "");
        }
	
	float breathSeconds = ServerData.GetNonRangedProp(ServerData.LinkProperty.SECONDS_PER_BREATH);
	if (GUI.Button (new Rect(10, 60, 20, 20), "-"))
	{
	    SVClient.instance.SetBreathTime(breathSeconds-.5f, false);
	    ObjectThrower.RemoveAllCoins();
	}
	if (GUI.Button (new Rect(30, 60, 20, 20), "+"))
	{
	    SVClient.instance.SetBreathTime(breathSeconds+.5f, false);
	    ObjectThrower.RemoveAllCoins();
	}
	GUI.Label(new Rect(10, 90, 100, 20), breathSeconds.ToString()+" sec");
    }
}
