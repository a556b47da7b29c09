/*
 * Test behaviour that initialises a BreathingDemo with 10 seconds per breath, renders it on every
 * GUI pass, and offers a button that changes the breath period.
 */
using UnityEngine;

public class FilmStripTest : MonoBehaviour 
{
	private BreathingDemo breathingDemo = BreathingDemo.Instance();
	
	private float secondsPerBreath = 10.0F;
	private float maxSecondsPerBreath = 12.0F;
	private float minSecondsPerBreath = 8.0F;
	
	// Use this for initialization
	void Start () 
	{
		//	INTRO BREATH ANIMATION
		breathingDemo.Init(10.0F);
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}
	
	void OnGUI()
	{
		if (GUI.Button(new Rect(0,0,100,10),"Change Speed"))
		{
			// Steps the period up by 2 s and wraps anything above the maximum to the minimum, so
			// it cycles 10, 12, 8, 10. The demo is then re-initialised with the new period.
			secondsPerBreath += 2.0F;
			if (secondsPerBreath > maxSecondsPerBreath)
			{
				secondsPerBreath = minSecondsPerBreath;
			}
			
			breathingDemo.Init(secondsPerBreath);
		}
		
		breathingDemo.Render();

	}
}
