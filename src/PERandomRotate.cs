/*
 * Rotates this object around all three axes at speeds that swing sinusoidally, with a random phase
 * per axis.
 */
using UnityEngine;

public class PERandomRotate : MonoBehaviour 
{
	public int x = 100, y = 200, z = 300, range = 10;
	
	float rangeX, rangeY, rangeZ;

	// Use this for initialization
	void Start () 
	{
		// The int overload gives whole-number offsets from 0 to range minus 1.
		rangeX = Random.Range(0, range);
		rangeY = Random.Range(0, range);
		rangeZ = Random.Range(0, range);
	}
	
	// Update is called once per frame
	void Update () 
	{
		transform.Rotate(Time.deltaTime * Mathf.Sin(Time.time + rangeX) * x,
		                       Time.deltaTime * Mathf.Sin(Time.time + rangeY) * y,
		                       Time.deltaTime * Mathf.Sin(Time.time + rangeZ) * z);
	}
}
