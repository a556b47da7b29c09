/*
 * Spawns timed waves of child objects cloned from prefab arrays, arranged in a 2D circle, a
 * polygon, a rim scatter or a 3D sphere around the generator. Each frame, Update first rewrites
 * the tunable fields that have a Feedback link, using their linked min/max pairs. It then advances
 * a timer and calls GenerateWave once the timer passes timeBetweenWaves. GenerateWave settles the
 * per-wave modes, drawing one at random where a Random option is set, and picks the starting shape
 * and material indexes, the shape count and the radius. It then calls GenerateShape once per
 * position. GenerateShape reads that per-wave state to choose prefab, scale and material, and
 * attaches a PEGeneratedShape configured with lifetime, velocity, movement mode and spin.
 */
using UnityEngine;


public class PEShapeGenerator : MonoBehaviour
{
	/// <summary>
	/// Prefabs cloned for each shape; every chosen index is brought inside this array's bounds
	/// before Instantiate, so it needs at least one entry.
	/// </summary>
	public GameObject[] sourceShapes;
	/// <summary>
	/// Parallel to sourceShapes: entry i is an extra Euler rotation applied to clones of prefab i;
	/// a null or shorter array just skips that rotation.
	/// </summary>
	public Vector3[] sourceShapeOrientations;
	/// <summary>
	/// Parallel to sourceShapes: a non-zero entry replaces shapeVelocity for clones of that prefab;
	/// missing or zero entries fall back to shapeVelocity.
	/// </summary>
	public Vector3[] sourceShapeVelocities;
	/// <summary>
	/// Materials given to clones that have a Renderer; an empty array leaves the clones' materials
	/// untouched.
	/// </summary>
	public Material[] sourceMaterials;
	
	/// <summary>
	/// RandomType is a per-wave draw among the members declared before it, so Default is never
	/// drawn; Default and RandomType keep the prefab's own scale.
	/// </summary>
	public enum ScaleVariety
	{
		AllTheSame,
		EveryN,
		RandomScale,
		RandomNonProportional,
		LinkToNumShapes,
		RandomType,
		Default
	}
	public ScaleVariety scaleVariety = ScaleVariety.AllTheSame;
	/// <summary>
	/// Mode actually used for the current wave after any random draw; GenerateShape reads this, not
	/// scaleVariety, and the other current* fields work the same way.
	/// </summary>
	private ScaleVariety currentScaleVariety = ScaleVariety.AllTheSame;
	
	
	/// <summary>
	/// The first nine members change the linear velocity, while the Rotate and Random3D members
	/// choose a ComplexMovement instead. RandomVelocityType must stay last, because the random draw
	/// picks from every member before it, None included.
	/// </summary>
	public enum VelocityVariety
	{
		None,
		EveryOtherInverse,
		EveryThirdInverse,
		EveryNInverse,
		EveryOtherInverseWaves,
		EveryThirdInverseWaves,
		EveryNWavesInverse,
		RandomVelocityVarietyScaleItems,
		RandomVelocityVarietyScaleGroup,
		RotateAroundCenterLeft,
		RotateAroundCenterRight,
		RotateAroundCenterRandom,
		RotateAroundCenterEveryOther,
		RotateAroundCenterEveryOtherWave,
		Rotate3D,
		Random3D,
		Random3DSynchronized,
		RotateInPlaceLeft,
		RotateInPlaceRight,
		RotateInPlaceRandom,
		RotateInPlaceEveryOther,
		RotateInPlaceEveryOtherWave,
		RandomVelocityType
	}
	public VelocityVariety velocityVariety = VelocityVariety.None;
	private VelocityVariety currentVelocityVariety = VelocityVariety.None;
	/// <summary>
	/// Per-wave multiplier, redrawn from velocityVarietyScaleMin..Max only in
	/// RandomVelocityVarietyScaleGroup waves and shared by every shape of that wave.
	/// </summary>
	public float velocityVarietyGroupVelocity = 1f;
	/// <summary>
	/// Counts generated waves, starting at 1 for the first; the wave-based modes test its
	/// remainder, so EveryOtherInverseWaves reverses waves 2, 4, 6 and so on.
	/// </summary>
	float waveCounter = 0;
	
	/// <summary>
	/// RandomVarietyType draws from AllTheSame, EveryN, SourceOrder and RandomOrder only; None
	/// turns material assignment off.
	/// </summary>
	public enum MaterialVariety
	{
		AllTheSame,
		EveryN,
		SourceOrder,
		RandomOrder,
		RandomVarietyType,
		None,
	}
	public MaterialVariety materialVariety = MaterialVariety.AllTheSame;
	private MaterialVariety currentMaterialVariety = MaterialVariety.AllTheSame;
	
	
	
	/// <summary>
	/// Period shared by the EveryN modes of shape, material, scale, rotation and velocity, and the
	/// fixed prefab index for AlwaysIndexN.
	/// </summary>
	public int everyNAmount = 2;      //indexes start at zero
	
	/// <summary>
	/// RandomPattern must stay last; the per-wave draw picks among the four patterns declared above
	/// it.
	/// </summary>
	public enum Pattern
	{
		Geometric2D,
		Scatter2D,
		Scatter2DAtBorder,
		Scatter3D,
		RandomPattern
	}
	
	public Pattern pattern = Pattern.Scatter3D;
	
	/// <summary>
	/// RandomVarietyType draws one of the eight modes declared before it, so
	/// RandomVarietyTypeMostlyGroup and AlwaysIndexN are never drawn.
	/// </summary>
	public enum ShapeVariety
	{
		SourceOrderGroup,
		RandomOrderGroup,
		HalfHalf,
		Thirds,
		Quarters,
		EveryN,
		SourceOrderRandomStart,
		RandomOrder,
		RandomVarietyType,
		RandomVarietyTypeMostlyGroup,
		AlwaysIndexN
	}
	public ShapeVariety shapeVariety = ShapeVariety.RandomOrderGroup;
	private ShapeVariety currentShapeVariety = ShapeVariety.RandomOrderGroup;
	
	/// <summary>
	/// RandomType draws among the members before it, so a random wave can get None and no spin at
	/// all.
	/// </summary>
	public enum RotationVariety
	{
		None,
		AllTheSame,
		EveryN,
		RandomRotation,
		RandomWithinMinMaxVectors,
		LinkToNumShapes,
		RandomType
	}
	public RotationVariety rotationVariety = RotationVariety.AllTheSame;
	private RotationVariety currentRotationVariety = RotationVariety.AllTheSame;
	
	/// <summary>
	/// A wave's radius is drawn once from radiusMin..radiusMax and shared by all of its shapes.
	/// </summary>
	public float radiusMin = 5f;
	public float radiusMax = 5f;
	
	/// <summary>
	/// Bounds for the per-wave shape count; GenerateWave skews the draw toward the low end.
	/// </summary>
	public int waveMinShapes = 1;
	public int waveMaxShapes = 10;
	
	public float minScale = 1f;
	public float maxScale = 10f;
	
	/// <summary>
	/// Largest Euler offset in degrees. The group value is drawn once per wave and applied to every
	/// shape, the item value is drawn per shape, and zero turns either one off.
	/// </summary>
	public float startOrientGroupRandomness = 0f;
	public float startOrientItemRandomness = 0f;
	private Vector3 orientGroupRandomness = new Vector3(0f, 0f, 0f);
	
	public Vector3 minRotation = new Vector3(0f, 0f, 0f);
	public Vector3 maxRotation = new Vector3(0f, 1f, 0f);	
	public float randomRotationSpeedMax = 500f;
	public float randomRotationSpeedMin = 0f;
	public float rotationSpeedScale = 1f;
	
	/// <summary>
	/// When true, a Geometric2D wave uses its shape count plus one as the side count, so shapes
	/// land evenly around a full circle; otherwise sides are drawn from
	/// geometricMinSides..geometricMaxSides inclusive.
	/// </summary>
	public bool useNumShapesAsGeometricSides = true;
	public int geometricMinSides = 3;
	public int geometricMaxSides = 10;
	
	public float timeBetweenWaves = 5f;             //how often to add a new group of shapes
	/// <summary>
	/// Seconds since the last wave; Start sets it above timeBetweenWaves.
	/// </summary>
	float timeCounter;

	public float shapeLifetime = 5f;
	public Vector3 shapeVelocity = new Vector3(0f, 0f, 0f);
	public float shapeVelocityVarietyScale = 1f;
	public float velocityVarietyScaleMin = -2f;
	public float velocityVarietyScaleMax = 2f;
	
	/// <summary>
	/// Starts at -1 so the first SourceOrderGroup wave, which adds one, uses prefab 0; most other
	/// modes overwrite it with a random index each wave.
	/// </summary>
	int lastShapeIndex = -1;       //which was the last shape index used 
	private int nextShapeIndex = 0;		//for shapevariety every N
	
	int randomShapeIndex = 0;     //to pick a second random shape if multiple shapes are in the same generator
	int randomShapeIndex2 = 0;
	int randomShapeIndex3 = 0;
	int randomShapeIndex4 = 0;
	
	int numShapes = 1;    //how many shapes should we generate
	
	/// <summary>
	/// Starts at -1 so the first AllTheSame wave, which increments it, begins at material 0.
	/// </summary>
	private int lastMaterialIndex = -1;
	private int nextMaterialIndex = 0;		//for materialvariety every N
	/////FEEDBACK SYSTEM////
	public Feedback.Links linkToN = Feedback.Links.None;
	/// <summary>
	/// Each link pair gives the value at link 0 (Min) and at link 1 (Max); a pair with Min above
	/// Max inverts the response.
	/// </summary>
	public float NMin = 1;
	public float NMax = 20;
	[Space]
	public Feedback.Links linkToRadiusMin = Feedback.Links.None;
	public float RadiusMinMin = 5;
	public float RadiusMinMax = 2;
	[Space]
	public Feedback.Links linkToRadiusMax = Feedback.Links.None;
	public float RadiusMaxMin = 5;
	public float RadiusMaxMax = 8;
	[Space]
	public Feedback.Links linkToWaveMinShapes = Feedback.Links.None;
	public int WaveMinShapesMin = 1;
	public int WaveMinShapesMax = 5;
	[Space]
	public Feedback.Links linkToWaveMaxShapes = Feedback.Links.None;
	public int WaveMaxShapesMin = 5;
	public int WaveMaxShapesMax = 10;
	[Space]
	public Feedback.Links linkToMinScale = Feedback.Links.None;
	public float MinScaleMin = 0.1f;
	public float MinScaleMax = 5;
	[Space]
	public Feedback.Links linkToMaxScale = Feedback.Links.None;
	public float MaxScaleMin = 0.1f;
	public float MaxScaleMax = 5;
	[Space]
	public Feedback.Links linkToStartOrientGroupRandomness = Feedback.Links.None;
	public float StartOrientGroupRandomnessMin = 0;
	public float StartOrientGroupRandomnessMax = 180;
	[Space]
	public Feedback.Links linkToStartOrientItemRandomness = Feedback.Links.None;
	public float StartOrientItemRandomnessMin = 0;
	public float StartOrientItemRandomnessMax = 180;
	[Space]
	public Feedback.Links linkToMinRotation = Feedback.Links.None;
	public Vector3 MinRotationMin = new Vector3(0f, 0f, 0f);
	public Vector3 MinRotationMax = new Vector3(0f, 0f, 0f);
	[Space]
	public Feedback.Links linkToMaxRotation = Feedback.Links.None;
	public Vector3 MaxRotationMin = new Vector3(0f, 0f, 0f);
	public Vector3 MaxRotationMax = new Vector3(0f, 0f, 0f);
	[Space]
	public Feedback.Links linkToRotationSpeedScale = Feedback.Links.None;
	public float RotationSpeedScaleMin = 0;
	public float RotationSpeedScaleMax = 1;
	[Space]
	public Feedback.Links linkToRandomRotationSpeedMin = Feedback.Links.None;
	public float RandomRotationSpeedMinMin = 0;
	public float RandomRotationSpeedMinMax = 500;
	[Space]
	public Feedback.Links linkToRandomRotationSpeedMax = Feedback.Links.None;
	public float RandomRotationSpeedMaxMin = 500;
	public float RandomRotationSpeedMaxMax = 500;
	[Space]
	public Feedback.Links linkToTimeBetweenWaves = Feedback.Links.None;
	public float TimeBetweenWavesMin = 10;
	/// <summary>
	/// Reversed pair: link 0 gives 10 seconds between waves, link 1 gives 1 second, and link 0.5
	/// gives 5.5.
	/// </summary>
	public float TimeBetweenWavesMax = 1;
	[Space]
	public Feedback.Links linkToShapeLifetime = Feedback.Links.None;
	public float ShapeLifetimeMin = 10;
	public float ShapeLifetimeMax = 1;
	[Space]
	public Feedback.Links linkToShapeVelocity = Feedback.Links.None;
	public float ShapeVelocityMin = 0.1f;
	public float ShapeVelocityMax = 5;
	[Space]
	public Feedback.Links linkToVelocityVarietyScaleMin = Feedback.Links.None;
	public float VelocityVarietyScaleMinMin = 0;
	public float VelocityVarietyScaleMinMax = 2;
	[Space]
	public Feedback.Links linkToVelocityVarietyScaleMax = Feedback.Links.None;
	public float VelocityVarietyScaleMaxMin = 0;
	public float VelocityVarietyScaleMaxMax = 2;

	

	
	void Start()
	{
		// Starting above the interval makes the first Update spawn a wave at once instead of
		// waiting a full timeBetweenWaves.
		timeCounter = timeBetweenWaves+1f;
	}
	
	void Update()
	{
		// Each linked field is overwritten every frame by Lerp between its pair at
		// Feedback.linkValues[link]. Mathf.Lerp clamps t to 0..1 and the int fields are truncated:
		// NMin 1, NMax 20 and link 0.5 give (int)10.5 = 10.
		if ( linkToN != Feedback.Links.None )everyNAmount = (int)Mathf.Lerp(NMin, NMax, Feedback.linkValues[(int)linkToN]);
		if ( linkToRadiusMin != Feedback.Links.None )radiusMin = Mathf.Lerp(RadiusMinMin, RadiusMinMax, Feedback.linkValues[(int)linkToRadiusMin]);
		if ( linkToRadiusMax != Feedback.Links.None )radiusMax = Mathf.Lerp(RadiusMaxMin, RadiusMaxMax, Feedback.linkValues[(int)linkToRadiusMax]);
		if ( linkToWaveMinShapes != Feedback.Links.None )waveMinShapes = (int)Mathf.Lerp(WaveMinShapesMin, WaveMinShapesMax, Feedback.linkValues[(int)linkToWaveMinShapes]);
		if ( linkToWaveMaxShapes != Feedback.Links.None )waveMaxShapes = (int)Mathf.Lerp(WaveMaxShapesMin, WaveMaxShapesMax, Feedback.linkValues[(int)linkToWaveMaxShapes]);
		if ( linkToMinScale != Feedback.Links.None )minScale = Mathf.Lerp(MinScaleMin, MinScaleMax, Feedback.linkValues[(int)linkToMinScale]);
		if ( linkToMaxScale != Feedback.Links.None )maxScale = Mathf.Lerp(MaxScaleMin, MaxScaleMax, Feedback.linkValues[(int)linkToMaxScale]);
		if ( linkToStartOrientGroupRandomness != Feedback.Links.None )startOrientGroupRandomness = Mathf.Lerp(StartOrientGroupRandomnessMin, StartOrientGroupRandomnessMax, Feedback.linkValues[(int)linkToStartOrientGroupRandomness]);
		if ( linkToStartOrientItemRandomness != Feedback.Links.None )startOrientItemRandomness = Mathf.Lerp(StartOrientItemRandomnessMin, StartOrientItemRandomnessMax, Feedback.linkValues[(int)linkToStartOrientItemRandomness]);
		if ( linkToMinRotation != Feedback.Links.None )minRotation = Vector3.Lerp(MinRotationMin, MinRotationMax, Feedback.linkValues[(int)linkToMinRotation]);
		if ( linkToMaxRotation != Feedback.Links.None )maxRotation = Vector3.Lerp(MaxRotationMin, MaxRotationMax, Feedback.linkValues[(int)linkToMaxRotation]);
		if ( linkToRotationSpeedScale != Feedback.Links.None )rotationSpeedScale = Mathf.Lerp(RotationSpeedScaleMin, RotationSpeedScaleMax, Feedback.linkValues[(int)linkToRotationSpeedScale]);
		if ( linkToRandomRotationSpeedMin != Feedback.Links.None )randomRotationSpeedMin = Mathf.Lerp(RandomRotationSpeedMinMin, RandomRotationSpeedMinMax, Feedback.linkValues[(int)linkToRandomRotationSpeedMin]);
		if ( linkToRandomRotationSpeedMax != Feedback.Links.None )randomRotationSpeedMax = Mathf.Lerp(RandomRotationSpeedMaxMin, RandomRotationSpeedMaxMax, Feedback.linkValues[(int)linkToRandomRotationSpeedMax]);
		if ( linkToTimeBetweenWaves != Feedback.Links.None )timeBetweenWaves = Mathf.Lerp(TimeBetweenWavesMin, TimeBetweenWavesMax, Feedback.linkValues[(int)linkToTimeBetweenWaves]);
		if ( linkToShapeLifetime != Feedback.Links.None )shapeLifetime = Mathf.Lerp(ShapeLifetimeMin, ShapeLifetimeMax, Feedback.linkValues[(int)linkToShapeLifetime]);
		// This link drives shapeVelocityVarietyScale, the multiplier applied to every velocity,
		// not the shapeVelocity vector itself.
		if ( linkToShapeVelocity != Feedback.Links.None )shapeVelocityVarietyScale = Mathf.Lerp(ShapeVelocityMin, ShapeVelocityMax, Feedback.linkValues[(int)linkToShapeVelocity]);
		if ( linkToVelocityVarietyScaleMin != Feedback.Links.None )velocityVarietyScaleMin = Mathf.Lerp(VelocityVarietyScaleMinMin, VelocityVarietyScaleMinMax, Feedback.linkValues[(int)linkToVelocityVarietyScaleMin]);
		if ( linkToVelocityVarietyScaleMax != Feedback.Links.None )velocityVarietyScaleMax = Mathf.Lerp(VelocityVarietyScaleMaxMin, VelocityVarietyScaleMaxMax, Feedback.linkValues[(int)linkToVelocityVarietyScaleMax]);
		
		
		
		timeCounter += Time.deltaTime;
		if(timeCounter > timeBetweenWaves)
		{
			// Reset to zero, so time past the threshold is not carried into the next interval.
			timeCounter = 0f;
			GenerateWave();
		}
	}
	
	/// <summary>
	/// Every per-wave decision is made here and stored in fields before any shape spawns, because
	/// GenerateShape takes only a position and a loop index and reads everything else from this
	/// state.
	/// </summary>
	void GenerateWave()
	{
		currentVelocityVariety = velocityVariety;
		// Random.Range with int bounds excludes the upper value, so the draw covers every member
		// before RandomVelocityType.
		if( currentVelocityVariety == VelocityVariety.RandomVelocityType ) currentVelocityVariety = (VelocityVariety)Random.Range(0, (int)VelocityVariety.RandomVelocityType);
		waveCounter += 1f;
		// Runs after the random mode pick, so a randomly chosen group mode also gets a fresh
		// multiplier.
		if( currentVelocityVariety == VelocityVariety.RandomVelocityVarietyScaleGroup ) velocityVarietyGroupVelocity = Random.Range(velocityVarietyScaleMin, velocityVarietyScaleMax);
		
		// One offset for the whole wave, so all shapes share the same tilt; when the setting is
		// zero the old value stays but is not applied.
		if ( startOrientGroupRandomness > 0f ) orientGroupRandomness = Random.insideUnitSphere * startOrientGroupRandomness;
		
		currentMaterialVariety = materialVariety;
		if( currentMaterialVariety == MaterialVariety.RandomVarietyType ) currentMaterialVariety = (MaterialVariety)Random.Range(0, (int)MaterialVariety.RandomVarietyType);
		// AllTheSame steps one material per wave, RandomOrder ignores this index, and the other
		// modes restart from a random material; the wrap below sends a past-the-end index back to
		// 0.
		if( currentMaterialVariety == MaterialVariety.AllTheSame )lastMaterialIndex += 1;
		else if( currentMaterialVariety != MaterialVariety.RandomOrder )lastMaterialIndex = Random.Range(0, sourceMaterials.Length);
		if(lastMaterialIndex >= sourceMaterials.Length) lastMaterialIndex = 0;
		// Base from which EveryN material picking counts within this wave.
		nextMaterialIndex = lastMaterialIndex;
		//random shape variety choice		
		currentRotationVariety = rotationVariety;
		if( currentRotationVariety == RotationVariety.RandomType ) currentRotationVariety = (RotationVariety)Random.Range(0, (int)RotationVariety.RandomType);
		
		currentScaleVariety = scaleVariety;
		if( currentScaleVariety == ScaleVariety.RandomType ) currentScaleVariety = (ScaleVariety)Random.Range(0, (int)ScaleVariety.RandomType);
		
		
		currentShapeVariety = shapeVariety;
		// Ten percent of waves go fully random, ten percent get HalfHalf and the rest
		// RandomOrderGroup; the random case then falls into the draw below.
		if( currentShapeVariety == ShapeVariety.RandomVarietyTypeMostlyGroup )
		{
			float randf = Random.value;
			if(randf < 0.1f)
				currentShapeVariety = ShapeVariety.RandomVarietyType;
			else if(randf < 0.2f)
				currentShapeVariety = ShapeVariety.HalfHalf;
			else
				currentShapeVariety = ShapeVariety.RandomOrderGroup;
		}
		// When a mode is drawn here, lastShapeIndex is not updated and keeps the previous wave's
		// value. RandomOrder ignores the index, SourceOrderGroup steps one prefab per wave, and
		// every other mode starts from a random prefab.
		if( currentShapeVariety == ShapeVariety.RandomVarietyType )
			currentShapeVariety = (ShapeVariety)Random.Range(0, (int)ShapeVariety.RandomVarietyType);
		else if( currentShapeVariety == ShapeVariety.RandomOrder )
		{}
		else if( currentShapeVariety == ShapeVariety.SourceOrderGroup  )		
			lastShapeIndex += 1;
		else 
			lastShapeIndex = Random.Range(0, sourceShapes.Length);
		
		// Wraps the SourceOrderGroup step; Random.Range results are already in range.
		if(lastShapeIndex >= sourceShapes.Length) lastShapeIndex = 0;		
		nextShapeIndex = lastShapeIndex;
		
		//random sub shape choice
		randomShapeIndex = Random.Range(0, sourceShapes.Length);
		// These extra prefabs are used only by HalfHalf, Thirds and Quarters; each is drawn
		// independently, so they may match each other or lastShapeIndex.
		randomShapeIndex2 = Random.Range(0, sourceShapes.Length);
		randomShapeIndex3 = Random.Range(0, sourceShapes.Length);
		randomShapeIndex4 = Random.Range(0, sourceShapes.Length);
		
		//squared to weight this number a little more towards the bottom half
		float waveShapeChoice = Random.value;
		waveShapeChoice = waveShapeChoice * waveShapeChoice;
		// Lerping to waveMaxShapes+1 and truncating gives the top count a share: min 1, max 10 and
		// Random.value 0.5 give t 0.25, Lerp 3.5, so 3 shapes.
		numShapes = (int)Mathf.Lerp(waveMinShapes, waveMaxShapes+1, waveShapeChoice);
		
		Vector3 pos = new Vector3(0f, 0f, 0f);
		int sides = 0;
		float ang = 0f;
		float rad = Random.Range(radiusMin, radiusMax);		
		
		Pattern currentPattern = pattern;
		// Draws Geometric2D, Scatter2D, Scatter2DAtBorder or Scatter3D.
		if( currentPattern == Pattern.RandomPattern ) currentPattern = (Pattern)Random.Range(0, (int)Pattern.RandomPattern);
		
		switch(currentPattern)
		{
			case Pattern.Scatter2D:
				for(int n = 0; n < numShapes; n++)
				{
					// insideUnitCircle yields a Vector2 that widens to a Vector3 with z 0, so
					// shapes stay in the generator's local XY plane.
					GenerateShape(Random.insideUnitCircle*rad, n);
				}
				break;
			case Pattern.Scatter3D:
				for(int n = 0; n < numShapes; n++)
				{
					GenerateShape(Random.insideUnitSphere*rad, n);
				}
				break;
			case Pattern.Geometric2D:
				if (useNumShapesAsGeometricSides)
				{
					numShapes += 1; //the 2D circle variety patterns need one extra
					// With sides equal to the count, index n sits at angle 2πn/sides: 3 drawn
					// shapes become 4, at 0, 90, 180 and 270 degrees.
					sides = numShapes;
				}
				else
				{
					sides = Random.Range(geometricMinSides, geometricMaxSides+1); //2nd value is exclusive in range function (never reaches it)
				}
				
				// When sides were drawn separately, shapes step around that polygon's corners, and
				// a count above sides wraps onto corners already used.
				for(int n = 0; n < numShapes; n++)
				{
					pos.x = rad * Mathf.Cos((2.0f * Mathf.PI) * n / sides);
					pos.y = rad * Mathf.Sin((2.0f * Mathf.PI) * n / sides);
					GenerateShape(pos, n);
				}
				break;
			case Pattern.Scatter2DAtBorder:
				// Runs numShapes+1 times; each shape sits on the circle's rim at a uniformly
				// random angle, so spacing is uneven and shapes can overlap.
				for(int n = 0; n < numShapes+1; n++)
				{
					ang = Random.value;
					pos.x = rad * Mathf.Cos((2.0f * Mathf.PI) * ang);
					pos.y = rad * Mathf.Sin((2.0f * Mathf.PI) * ang);
					GenerateShape(pos, n);
				}
				break;				
		}
	}
	
	/// <summary>
	/// Builds one clone at the given local offset; index is its place in the wave's loop and drives
	/// the split and every-N choices.
	/// </summary>
	void GenerateShape(Vector3 pos, int index)
	{		
		int whichShape = 0;
		switch(currentShapeVariety)
		{
			case ShapeVariety.SourceOrderGroup:
				whichShape = lastShapeIndex;
				break;
			case ShapeVariety.RandomOrderGroup:
				whichShape = lastShapeIndex;
				break;
			case ShapeVariety.HalfHalf:
				// Integer division sets the split: numShapes 5 gives 5/2 = 2, so indexes 0 to 2
				// use lastShapeIndex and 3 and 4 use the random prefab.
				if(index <= numShapes/2) whichShape = lastShapeIndex;
				else whichShape = randomShapeIndex;
				break;
			
			case ShapeVariety.Thirds:
				// numShapes 6 gives limits 2 and 4, so indexes 0-2, 3-4 and 5 fall in the three
				// groups.
				if(index <= numShapes/3) whichShape = lastShapeIndex;
				else if(index <= numShapes*2/3)	whichShape = randomShapeIndex2;
				else whichShape = randomShapeIndex3;				
				break;
			case ShapeVariety.Quarters:
				// numShapes 8 gives limits 2, 4 and 6, so indexes 0-2, 3-4, 5-6 and 7 fall in the
				// four groups.
				if(index <= numShapes/4) whichShape = lastShapeIndex;
				else if(index <= numShapes/2)	whichShape = randomShapeIndex2;
				else if(index <= numShapes*3/4)	whichShape = randomShapeIndex3;
				else whichShape = randomShapeIndex4;		
				break;
			case ShapeVariety.RandomOrder:
				whichShape = Random.Range(0, sourceShapes.Length);
				break;
			case ShapeVariety.SourceOrderRandomStart:
				// Advances the shared index once per shape, so the wave walks the prefab list in
				// order from its random start and wraps at the end.
				lastShapeIndex += 1;
				if(lastShapeIndex >= sourceShapes.Length) lastShapeIndex = 0;
				whichShape = lastShapeIndex;
				break;
			case ShapeVariety.EveryN:				
				//we need to make sure we start from the lowest index in the list or it will infinitely increase
				//though this means it will trend towards lowest numbers between waves, but other variables to create variety would be better for that
				nextShapeIndex += 1;
				// The index is raised before use, so lastShapeIndex 2 with everyNAmount 3 cycles
				// 3, 4, 2, 3, 4, 2; everyNAmount 1 uses lastShapeIndex for every shape.
				if((nextShapeIndex - lastShapeIndex) >= everyNAmount) //if nextShapeIndex is 'everyNAmount; away from sources index
				{
					nextShapeIndex = lastShapeIndex;	//set it back to the standard 'lastShapeIndex'
				}
				//have to do these checks here because it's only here that nextShapeIndex might need changed
				whichShape = nextShapeIndex;
				// One subtraction wraps indexes below twice the array length; anything further is
				// caught by the range check below.
				if(whichShape >= sourceShapes.Length) whichShape -= sourceShapes.Length;
				break;
			case ShapeVariety.AlwaysIndexN:				
				whichShape = everyNAmount;
				// An everyNAmount past the end of sourceShapes falls back to prefab 0.
				if(whichShape >= sourceShapes.Length) whichShape = 0;
				break;
		}
		
		//incase random gets a number outside it's range
		if(whichShape < 0 || whichShape >= sourceShapes.Length) whichShape = Random.Range(0, sourceShapes.Length);
		
		// Cloned at the generator's pose and parented to it, so the pattern offset and later
		// motion are relative to the generator.
		GameObject currentShape = (GameObject)Instantiate(sourceShapes[whichShape], transform.position, transform.rotation); //add shape
		currentShape.transform.parent = transform;										//parent it
		// Translate works in Space.Self by default; it runs before any Rotate so the offset
		// follows the generator's rotation, not the per-prefab or random orientations.
		currentShape.transform.Translate(pos);											//set position
		if (sourceShapeOrientations != null) if(sourceShapeOrientations.Length > whichShape) currentShape.transform.Rotate( sourceShapeOrientations[whichShape] );	//set local rotation from the shape's orientation, irrespective of the group's orientation				
		// Each Rotate adds Euler degrees in local space, in order: prefab orientation, wave tilt,
		// then per-shape jitter.
		if ( startOrientGroupRandomness > 0f ) currentShape.transform.Rotate( orientGroupRandomness );
		if ( startOrientItemRandomness > 0f ) currentShape.transform.Rotate( Random.insideUnitSphere*startOrientItemRandomness );
		
		float scale = 1f;
		switch(currentScaleVariety)
		{
		case ScaleVariety.AllTheSame:
			// Uses minScale only; maxScale plays no part here.
			currentShape.transform.localScale = new Vector3(minScale, minScale, minScale);
			break;
		case ScaleVariety.RandomScale:
			scale = Random.Range(minScale, maxScale);
			currentShape.transform.localScale = new Vector3(scale, scale, scale);
			break;
		case ScaleVariety.RandomNonProportional:
			// Each axis is drawn independently, which stretches the shape.
			currentShape.transform.localScale = new Vector3(Random.Range(minScale, maxScale), Random.Range(minScale, maxScale), Random.Range(minScale, maxScale));
			break;
		case ScaleVariety.EveryN:
			// Mathf.Lerp clamps t, so index%everyNAmount acts as a switch: remainder 0 gives
			// minScale and any other remainder maxScale; with N 3, indexes 0, 3 and 6 get
			// minScale.
			scale = Mathf.Lerp(minScale, maxScale, index%everyNAmount);
			currentShape.transform.localScale = new Vector3(scale, scale, scale);
			break;
		case ScaleVariety.LinkToNumShapes:
			// The bounds are reversed so more shapes means smaller shapes: waveMin 1, waveMax 10
			// and 4 shapes give t = (4-10)/(1-10) ≈ 0.67, so scale 7 with min 1 and max 10; counts
			// beyond waveMaxShapes clamp to minScale.
			scale = Mathf.Lerp(minScale, maxScale, Mathf.InverseLerp(waveMaxShapes, waveMinShapes, numShapes));
			currentShape.transform.localScale = new Vector3(scale, scale, scale);
			break;
		// These cases keep the prefab's instantiated scale.
		case ScaleVariety.RandomType:
			break;
		case ScaleVariety.Default:
			break;
		}
		
		//auto material
		if( currentShape.GetComponent<Renderer>() != null )
		{
			if(sourceMaterials != null && sourceMaterials.Length > 0 && currentMaterialVariety != MaterialVariety.None)
			{
				int whichMaterial = 0;
				switch(currentMaterialVariety)
				{
				case MaterialVariety.AllTheSame:
					// One material for the whole wave, chosen in GenerateWave.
					whichMaterial = lastMaterialIndex;
					break;
				case MaterialVariety.RandomOrder:
					whichMaterial = Random.Range(0, sourceMaterials.Length);
					break;
				case MaterialVariety.SourceOrder:
					// Walks the material list per shape from the wave's start index, wrapping at
					// the end.
					lastMaterialIndex += 1;
					if(lastMaterialIndex >= sourceMaterials.Length) lastMaterialIndex = 0;
					whichMaterial = lastMaterialIndex;
					break;
				case MaterialVariety.EveryN:				
					// Same cycle as ShapeVariety.EveryN, counted from the wave's base material.
					nextMaterialIndex += 1;
					if((nextMaterialIndex - lastMaterialIndex) >= everyNAmount) //if nextMaterialIndex is 'everyNAmount; away from sources index
					{
						nextMaterialIndex = lastMaterialIndex;	//set it back to the standard 'lastMaterialIndex'
					}
					whichMaterial = nextMaterialIndex;
					// Wraps the index into the material array, even when everyNAmount is larger
					// than the material count.
					if(whichMaterial >= sourceMaterials.Length) whichMaterial %= sourceMaterials.Length;
					break;
				}
				currentShape.GetComponent<Renderer>().material = sourceMaterials[whichMaterial];
			}
		}
		
		// Attaches the component that carries lifetime, velocity and spin for the clone; fadeOut
		// is set false for every generated shape.
		PEGeneratedShape pesh = currentShape.AddComponent<PEGeneratedShape>();
		pesh.lifetime = shapeLifetime;
		pesh.fadeOut = false;
		// A per-prefab velocity wins only when it is non-zero; otherwise the shared shapeVelocity
		// is used.
		if(sourceShapeVelocities != null && sourceShapeVelocities.Length > whichShape && Mathf.Abs(sourceShapeVelocities[whichShape].magnitude) > 0f)
			pesh.velocity = sourceShapeVelocities[whichShape];
		else 
			pesh.velocity = shapeVelocity;
		
		pesh.velocity *= shapeVelocityVarietyScale; //before specialized calculations so as to not wreck the rotations and so forth
		
		if(currentVelocityVariety != VelocityVariety.None)
		{
			// Any mode other than None records the generator's position at spawn time as the
			// centre and sets a default complex speed of half velocityVarietyScaleMax; Random3D
			// later overwrites that speed.
			pesh.groupCenter = this.transform.position;
			pesh.complexMovementSpeed = velocityVarietyScaleMax/2f;
		}
		switch(currentVelocityVariety)
		{
			case VelocityVariety.EveryOtherInverse:
				// index%2 == 0 flips indexes 0, 2, 4, so with an odd count one more shape moves
				// reversed than forward.
				if(index%2 == 0) pesh.velocity *= -1f;
				break;
			case VelocityVariety.EveryThirdInverse:
				if(index%3 == 0) pesh.velocity *= -1f;
				break;
			case VelocityVariety.EveryNInverse:
				if(index%everyNAmount == 0) pesh.velocity *= -1f;
				break;
			
			case VelocityVariety.EveryOtherInverseWaves:
				// waveCounter is a float; its remainder flips whole waves, such as waves 2 and 4
				// here.
				if(waveCounter%2 == 0) pesh.velocity *= -1f;
				break;
			case VelocityVariety.EveryThirdInverseWaves:
				if(waveCounter%3 == 0) pesh.velocity *= -1f;
				break;
			case VelocityVariety.EveryNWavesInverse:
				if(waveCounter%everyNAmount == 0) pesh.velocity *= -1f;
				break;
			
			case VelocityVariety.RandomVelocityVarietyScaleGroup:
				pesh.velocity *= velocityVarietyGroupVelocity;
				break;
			case VelocityVariety.RandomVelocityVarietyScaleItems:
				// Each shape gets its own multiplier, and a negative draw reverses its direction.
				pesh.velocity *= Random.Range(velocityVarietyScaleMin, velocityVarietyScaleMax);
				break;
			case VelocityVariety.RotateAroundCenterLeft:
				 pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterLeft;
				break;
			case VelocityVariety.RotateAroundCenterRight:
				 pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterRight;
				break;
			case VelocityVariety.RotateAroundCenterRandom:
				if(Random.value > 0.5f) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterLeft;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterRight;
				break;
			case VelocityVariety.RotateAroundCenterEveryOther:
				if(index%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterLeft;
				break;
			case VelocityVariety.RotateAroundCenterEveryOtherWave:
				if(waveCounter%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenterLeft;
				break;
			case VelocityVariety.Rotate3D:
				if(index%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenter3DRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundCenter3DLeft;
				// A fresh random vector per shape, stored for the movement mode chosen above.
				pesh.complexMovementVector = Random.insideUnitSphere;
				break;
			case VelocityVariety.Random3DSynchronized:
				if(index%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundSelf3DRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundSelf3DLeft;
				pesh.complexMovementVector = Random.insideUnitSphere;
				break;
			case VelocityVariety.Random3D:
				if(index%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundSelf3DRandomRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateAroundSelf3DRandomLeft;
				pesh.complexMovementVector = Random.insideUnitSphere;
				// Replaces the default half-max speed with a per-shape random speed, which can be
				// negative.
				pesh.complexMovementSpeed = Random.Range(velocityVarietyScaleMin, velocityVarietyScaleMax);
				break;
			case VelocityVariety.RotateInPlaceLeft:
				pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceLeft;
				break;
			case VelocityVariety.RotateInPlaceRight:
				pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceRight;
				break;
			case VelocityVariety.RotateInPlaceRandom:
				if(Random.value > 0.5f) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceLeft;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceRight;
				break;
			case VelocityVariety.RotateInPlaceEveryOther:
				if(index%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceLeft;
				break;
			case VelocityVariety.RotateInPlaceEveryOtherWave:
				if(waveCounter%2 == 0) pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceRight;
				else pesh.complexMovement = PEGeneratedShape.ComplexMovement.RotateInPlaceLeft;
				break;
		}
		
		// Only RandomRotation fills this temporary.
		Vector3 rotVec = new Vector3(0f,0f,0f);
		switch(currentRotationVariety)
		{
			case RotationVariety.AllTheSame:
				pesh.rotationVector = minRotation;
				break;
			case RotationVariety.EveryN:
				// As with EveryN scale, Lerp clamps, so remainder 0 takes minRotation and any
				// other remainder maxRotation.
				pesh.rotationVector = Vector3.Lerp(minRotation, maxRotation, index%everyNAmount);
				break;
			case RotationVariety.LinkToNumShapes:
				// Reversed bounds: larger waves get vectors nearer minRotation.
				pesh.rotationVector = Vector3.Lerp(minRotation, maxRotation, Mathf.InverseLerp(waveMaxShapes, waveMinShapes, numShapes) );
				break;
			case RotationVariety.RandomRotation:		
				// Each component lies in -0.5..0.5 before one shared random speed multiplies it,
				// so the direction is random and the length is at most about 0.87 times that
				// speed.
				rotVec = new Vector3( Random.value - 0.5f,
				                     Random.value - 0.5f,
				                     Random.value - 0.5f );
				rotVec *= Random.Range(randomRotationSpeedMin, randomRotationSpeedMax);
				pesh.rotationVector = rotVec;
				break;
			case RotationVariety.RandomWithinMinMaxVectors:
				// Each axis is drawn separately between the matching components of minRotation and
				// maxRotation.
				pesh.rotationVector = new Vector3( Random.Range(minRotation.x, maxRotation.x),
				                                 Random.Range(minRotation.y, maxRotation.y), 
				                                 Random.Range(minRotation.z, maxRotation.z) );		
				break;
		}
		// rotationSpeedScale multiplies every mode's vector; None skips this, leaving
		// rotationVector unset and rotate off.
		if( currentRotationVariety != RotationVariety.None )
		{
			pesh.rotationVector *= rotationSpeedScale;
			pesh.rotate = true;
		}
	}
}
