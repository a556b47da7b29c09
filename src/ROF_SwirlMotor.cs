using UnityEngine;

[AddComponentMenu("")]
public class ROF_SwirlMotor : EffectGroupRMFX
{
	/// <summary>
	/// One full revolution takes three seconds.
	/// </summary>
	const float DEGREES_PER_SECOND			= 120.0f;

	public float							delay;
	public float							swirlDuration;

	public AnimationCurve					swirlCurve;
	public Transform						radiusNode;
	
	public RMFXCore.GroundConformData		groundConform;

	[System.NonSerialized]
	public float							angleOffset;
	[System.NonSerialized]
	public bool								projectorZodiacs		= true;
	[System.NonSerialized]
	public bool								planarZodiacs;
	[System.NonSerialized]
	public bool								lights					= true;
	[System.NonSerialized]
	public float							ringRadius				= 11.63f;
	[System.NonSerialized]
	public float							ringDuration			= 10.6f;
	[System.NonSerialized]
	public bool								hideFireClusters		= true;
	[System.NonSerialized]
	public ROF_FireCluster					fireClusterPrefab;

	private ROF_FireCluster					liveFlame;
	private float							startTime;
	private float							activateTime;
	private float							spinTime;
	private Vector3							groundPos;
	private Vector3							radiusNodeStartingLocalPos;

	private UpdateDelegate					updateDelegate;
	private delegate void UpdateDelegate();
	#region Unity Methods
	protected override void Start()
	{
		base.Start();

		startTime						= Time.time;
		activateTime					= startTime + delay;
		spinTime						= activateTime + swirlDuration;
		
		// angleOffset staggers the start angles of several motors sharing one ring.
		transform.localEulerAngles		= new Vector3(0.0f, angleOffset, 0.0f);
		
		radiusNodeStartingLocalPos		= radiusNode.localPosition;
		// The flame starts 1.5 units from the centre, the same start value the swirl lerps from.
		radiusNodeStartingLocalPos.z	= 1.5f;
		radiusNode.localPosition		= radiusNodeStartingLocalPos;
		
		// we'll need a raycast, set it up for our custom layermask
		if(groundConform.raycastLayerMask == 0)
		{
			// A mask of zero is treated as unset and replaced by the walkable layers.
			groundConform.raycastLayerMask = RMFXCore.GetWalkableLayerMask();
		}
		
		// Get an initial position so that we don't just pop in the clusters in the middle of 'air'.
		Vector3		pos, normal;
		RMFXCore.ConformToGround(groundConform, radiusNode.position, out pos, out normal);
		// base this initial position on the primary effect root, not the radiusNode child.
		// Note: new location is "up" 25cm, so effect does not clip into ground.
		pos.y += 0.25f;
		
		// fireClusterPrefab must be set before Start, or the instantiate cast gives null and the
		// flame setup throws.
		ActivateFlame(pos, normal);
		updateDelegate = Update_Preroll;
	}

	protected override void LateUpdate()
	{
		// Switching updateDelegate advances preroll, then swirl, then spin.
		updateDelegate();
	}
	#endregion

	#region Methods

	void Update_Preroll()
	{
		// Pause before we actually activate the flame moving process.
		if(Time.time < activateTime)											return;
		
		// -- time for the main flame to appear and start circling like mad!  Ahhhhhhh!!!  ----
		updateDelegate = Update_Swirl;
	}

	void Update_Swirl()
	{
		if (liveFlame == null)
		{
			// The motor removes itself once its flame is gone.
			Destroy(gameObject);
			return;
		}
		
		// Rotation is timed from start, not activation, so the orbit does not jump when the swirl
		// begins.
		float elapsedTime = Time.time - startTime;

		// -- Revolution of the main group, not the radius.  Revolution of radius is further below ----
		transform.eulerAngles = new Vector3(0.0f, angleOffset + Mathf.Repeat(elapsedTime * DEGREES_PER_SECOND, 360.0f), 0.0f);
			
		// Use ring radius and radiusNode to combine into one displacement amount (radius).  radiusNode is parented to _group node.
		float swirlProgress = (Time.time - activateTime) / swirlDuration;
		// swirlCurve maps progress to radius; values above 1 overshoot the ring radius.
		radiusNodeStartingLocalPos.z = Mathf.Lerp(1.5f, ringRadius, swirlCurve.Evaluate(swirlProgress));
		radiusNode.localPosition = radiusNodeStartingLocalPos;
			
		// move the flame to the updated radiusNode's position and roll its orientation to match terrain
		Vector3		pos, normal;
		RMFXCore.ConformToGround(groundConform, radiusNode.position, out pos, out normal);
		
		// we're doing the last bit manually, because we want a full position but just one axis' normal (not groundConform.trackNormal)
		pos.y += 0.25f;		// small elevation bias so it doesn't clip into the terrain.
		liveFlame.transform.position = pos;
		liveFlame.groundNormal = normal;
		
		// -- time to shift to just spinning around tighter and tighter -----------
		if(Time.time >= spinTime)
		{
			updateDelegate = Update_Spin;
			// Snaps the radius to exactly ringRadius, since the last swirl frame may fall short of
			// the curve's end.
			radiusNodeStartingLocalPos.z = ringRadius;
			radiusNode.localPosition = radiusNodeStartingLocalPos;
		}
	}

	void Update_Spin()
	{
		if (liveFlame == null)
		{
			Destroy(gameObject);
			return;
		}
		
		float elapsedTime = Time.time - startTime;
		
		transform.eulerAngles = new Vector3(0.0f, angleOffset + Mathf.Repeat(elapsedTime * DEGREES_PER_SECOND, 360.0f), 0.0f);
		
		// move the flame to the updated radiusNode's position and roll its orientation to match terrain
		Vector3		pos, normal;
		RMFXCore.ConformToGround(groundConform, radiusNode.position, out pos, out normal);
		
		pos.y += 0.25f;		// small elevation bias so it doesn't clip into the terrain.
		liveFlame.transform.position = pos;
		liveFlame.groundNormal = normal;
	}

	public override void OnInterruptEffect()
	{
		if(liveFlame != null)
		{
			// The interrupt goes to the flame and its children because the flame is not destroyed
			// here.
			liveFlame.BroadcastMessage("OnInterruptEffect");
		}
		Destroy(gameObject);
	}

	void ActivateFlame(Vector3 pos, Vector3 normal)
	{
		liveFlame = Instantiate(fireClusterPrefab, pos, Quaternion.identity) as ROF_FireCluster;
		liveFlame.InitEffectGroupInstance(effectRoot, "FireCluster " + groupIndex, hideFireClusters);
		liveFlame.groupIndex					= groupIndex;
		liveFlame.projectorZodiacs				= projectorZodiacs;
		liveFlame.planarZodiacs					= planarZodiacs;
		liveFlame.lights						= lights;
		liveFlame.ringDuration					= ringDuration;
		liveFlame.groundNormal					= normal;

		// need to parent flame instance to walker so that it follows around
		if(radiusNode != null)
		{
			// Parenting to radiusNode keeps the flame following the node between positioning
			// frames.
			liveFlame.transform.parent = radiusNode;			// prefab was telescoped under swirl-motor's transform
		}
	}
	#endregion
}
