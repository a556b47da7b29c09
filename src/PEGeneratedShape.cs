/*
 * Moves, spins and scales a single spawned shape over a timed life, then destroys it. Each Update
 * can rescale the lifetime from a feedback link, then moves the shape by velocity. It then adds a
 * smoothed vertical offset from a link property and applies the chosen orbit or spin. Last, it
 * advances age, which drives a half-second grow-in and shrink-out. Start must run first, because
 * it records the target scale and the original lifetime.
 */
using UnityEngine;

public class PEGeneratedShape : MonoBehaviour {

	public Vector3 velocity;
	public Vector3 rotationVector=new Vector3(0,0,0);		// deg per sec
	public float lifetime;
	public enum ComplexMovement {None,
		RotateAroundCenterLeft,RotateAroundCenterRight,RotateInPlaceLeft,
		RotateInPlaceRight,RotateAroundCenter3DLeft,RotateAroundCenter3DRight,
		RotateAroundSelf3DLeft,RotateAroundSelf3DRight,
		RotateAroundSelf3DRandomLeft,RotateAroundSelf3DRandomRight};
	public float complexMovementSpeed=5;
	public Vector3 groupCenter=new Vector3(0,0,0);
	public Vector3 complexMovementVector=new Vector3(0,0,0);
	public bool fadeIn=true;
	public bool fadeOut=true;
	/// <summary>
	/// Seconds since the first Update; it drives both fades and destruction.
	/// </summary>
	private float age;
	/// <summary>
	/// Scale captured in Start; fade-in grows toward it and fade-out shrinks from it.
	/// </summary>
	private Vector3 targetSize;
	
	public bool rotate;
	
	public ComplexMovement complexMovement;
	public bool worldMovement;
	public Feedback.Links linkToLifetime;
	private float originalLifetime;
	
	// HEIGHT MOVEMENT
	public TeldeTix.Links.ILinkProperty upDownMovementLinkProperty;
	public float upDownMovementSpeed=1;
	public float upDownMovementAmplitude;
	/// <summary>
	/// Starts at the midpoint, so the first frames move away from a .5 baseline.
	/// </summary>
	private float upDownMovementPercent=.5f;		// last percentage
	
	// Use this for initialization
	void Start () {
		originalLifetime=lifetime;
		// Captured before the scale is zeroed, so the inspector scale becomes the full-size
		// target.
		targetSize=transform.localScale;
		if (fadeIn) {
			transform.localScale=new Vector3(0,0,0);
		}
	}
	
	// Update is called once per frame
	void Update () {
	
		//  LIFETIME IS LINKED
		if (linkToLifetime!=Feedback.Links.None) {
			// Lifetime is frozen once the shrink has begun, so the fade timing does not jump.
			// Otherwise it spans 20% to 100% of the original: an original of 10 with a link value
			// of .5 gives 6.
			if (!(fadeOut&&age>=lifetime)) {		// make sure we're not currently between end and zero scale
				lifetime=Mathf.Lerp(originalLifetime*.2f,originalLifetime,Feedback.linkValues[(int)linkToLifetime]);
			}
		}
		
		// MOVE VIA VELOCITY
		if (rotate) {
			// With rotate on, velocity is always applied along world axes, and only the rotation
			// follows worldMovement.
			gameObject.transform.position+=velocity*Time.deltaTime;
			if (worldMovement) {
				gameObject.transform.Rotate(rotationVector*Time.deltaTime,Space.World);
			}
			else {
				gameObject.transform.Rotate(rotationVector*Time.deltaTime,Space.Self);
			}
		}
		else if (worldMovement) {
			gameObject.transform.Translate(velocity*Time.deltaTime,Space.World);
		}
		else {
			gameObject.transform.Translate(velocity*Time.deltaTime,Space.Self);
		}

		// UP AND DOWN MOVEMENT
		if (upDownMovementLinkProperty!=null&&upDownMovementAmplitude>0) {
			if (upDownMovementLinkProperty.RangedResult!=null) {
				// get value and remember it last block
				float newPercent=Mathf.Lerp(upDownMovementPercent,upDownMovementLinkProperty.RangedResult.Value,Mathf.Clamp01(upDownMovementSpeed*Time.deltaTime));
				Vector3 movement=Vector3.zero;
				// Only the change in percent is applied, so the total offset tracks the percent
				// itself. With scale.y 2 and amplitude 1, a change from .5 to .6 moves up .2.
				movement.y=transform.localScale.y*upDownMovementAmplitude*(newPercent-upDownMovementPercent);
				
				// move
				if (worldMovement) {
					gameObject.transform.Translate(movement,Space.World);
				}
				else {
					gameObject.transform.Translate(movement,Space.Self);
				}
				
				// remember new percent
				upDownMovementPercent=newPercent;
			}
		}
		
		// ROTATION MOVEMENT
		switch(complexMovement) {
			case(ComplexMovement.RotateAroundCenterLeft):
				// Turns at complexMovementSpeed degrees per second, scaled by the frame time.
				gameObject.transform.RotateAround(groupCenter,Vector3.forward,Time.deltaTime*Mathf.Abs(complexMovementSpeed));
				break;
			case(ComplexMovement.RotateAroundCenterRight):
				// Right variants negate the angle. Abs stops a negative complexMovementSpeed from
				// reversing either direction.
				gameObject.transform.RotateAround(groupCenter,Vector3.forward,Time.deltaTime*Mathf.Abs(complexMovementSpeed)*-1);
				break;
			case(ComplexMovement.RotateAroundCenter3DLeft):
				gameObject.transform.RotateAround(groupCenter,complexMovementVector,Time.deltaTime*Mathf.Abs(complexMovementSpeed));
				break;
			case(ComplexMovement.RotateAroundCenter3DRight):
				gameObject.transform.RotateAround(groupCenter,complexMovementVector,Time.deltaTime*Mathf.Abs(complexMovementSpeed)*-1);
				break;
			case(ComplexMovement.RotateAroundSelf3DLeft):
				gameObject.transform.RotateAround(transform.position,complexMovementVector,Time.deltaTime*Mathf.Abs(complexMovementSpeed));
				break;
			case(ComplexMovement.RotateAroundSelf3DRight):
				gameObject.transform.RotateAround(transform.position,complexMovementVector,Time.deltaTime*Mathf.Abs(complexMovementSpeed)*-1);
				break;
			case(ComplexMovement.RotateAroundSelf3DRandomLeft):
				// Random.value rescales each frame's step to anywhere between zero and full speed,
				// which gives an uneven spin.
				gameObject.transform.RotateAround(transform.position,complexMovementVector,Time.deltaTime*Mathf.Abs(complexMovementSpeed)*(Random.value));
				break;
			case(ComplexMovement.RotateAroundSelf3DRandomRight):
				gameObject.transform.RotateAround(transform.position,complexMovementVector,Time.deltaTime*Mathf.Abs(complexMovementSpeed)*-1*(Random.value));
				break;
			case(ComplexMovement.RotateInPlaceLeft):
				gameObject.transform.RotateAround(transform.position,Vector3.forward,Time.deltaTime*Mathf.Abs(complexMovementSpeed)); // degrees each update
				break;
			case(ComplexMovement.RotateInPlaceRight):
				gameObject.transform.RotateAround(transform.position,Vector3.forward,Time.deltaTime*Mathf.Abs(complexMovementSpeed)*-1);	// degrees each update
				break;
		}
		// Age advances after movement, so the fades use a time that includes this frame.
		age+=Time.deltaTime;
		
		// FADING IN AND OUT
		if (fadeIn) {
			if (transform.localScale.x<targetSize.x) {
				// Lerp clamps, so full size is reached half a second after spawn. The check stops
				// rewriting the scale once x reaches the target.
				transform.localScale=Vector3.Lerp(new Vector3(0,0,0),targetSize,age/.5f);
			}
		}
		if (fadeOut) {
			if (age>=lifetime) {
				// Shrinks to zero over the half second after lifetime. A lifetime of 4 reaches
				// zero scale at 4.5 and is destroyed then.
				transform.localScale=Vector3.Lerp(targetSize,new Vector3(0,0,0),(age-lifetime)/.5f);
				if (transform.localScale.x<=0) {
					Destroy(gameObject);
				}
			}
		}
		
		// LIFETIME EXPIRATION
		if (age>lifetime*2) {
			DestroyImmediate(gameObject);
		}
	}
}
