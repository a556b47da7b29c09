/*
 * Runs the demo scene. It finds the player avatar, warns about layer names, spawns an NPC at each
 * object tagged "Respawn" and respawns NPCs after they are destroyed. It also attaches copies of
 * footstep and casting effects to the player and NPCs. Spawn slots are SpawnData structs that move
 * between pendingSpawns, which holds slots waiting for their spawnTime, and liveSpawns, which
 * holds slots whose NPC exists. Update_Spawning moves slots both ways each frame, while
 * npcSpawningEnabled, set by a delayed callback, gates creation. Child cameras are recorded by
 * name and disabled so FindSceneCamera and SceneCameraExists can serve them later.
 */
using System.Collections.Generic;

using UnityEngine;

[AddComponentMenu("")]
public class SceneManager : GlobalSceneSettingsRMFX
{
	/// <summary>
	/// Inspector settings for the NPC spawner. respawnWait is the number of seconds between an
	/// NPC's destruction and its respawn, and an empty spawnName keeps the instantiated name.
	/// </summary>
	[System.Serializable]
	public class SpawnSettings
	{
		public GameObject spawnPrefab;
		public string spawnName;
		public NamedEffectRMFX footstepFX;
		public bool enableSpawning = true;
		public float respawnWait = 5f;
	}

	public GameObject playerAvatar;				// to enable demo to function on other PCs, the Player will
												// get auto-resolved in Awake() but you can set it's value
	public NamedEffectRMFX playerFootstepFX;	// NamedEffectRMFX asset for player action feedback
	public NamedEffectRMFX playerCastingFX;
	public SpawnSettings npcSpawnSettings;

	/// <summary>
	/// One slot per Respawn-tagged point. Being a struct, a slot read from a list is a copy, so
	/// changes must be written back by index.
	/// </summary>
	private struct SpawnData
	{
		public GameObject spawnThis;
		public float spawnTime;
		public GameObject liveSpawn;
		public Transform spawnPoint;
		public GameObject liveFootstepFX;
	}
	
	/// <summary>
	/// Each slot sits in exactly one of these lists at a time: it moves to pending when its NPC is
	/// destroyed and to live when it spawns.
	/// </summary>
	private List<SpawnData> pendingSpawns = new List<SpawnData>();
	private List<SpawnData> liveSpawns = new List<SpawnData>();
	
	private bool npcSpawningEnabled;

	/// <summary>
	/// Stays null when the object has no child cameras; both camera lookups check for that.
	/// </summary>
	private Dictionary<string, Camera> otherSceneCameras;

	private bool footstepEffectsEnabled = true;

	private GameObject playerLiveFootstepFX;

	// set this FALSE once your custom layer names match the needs of the demo
	public bool checkProjectSettings = true;

	/// <summary>
	/// Expected name-to-index pairs checked by CheckProjectSettings; indices 8 to 14 fall in
	/// Unity's user layer range.
	/// </summary>
	private static LayerDef[] customLayers = new LayerDef[] {
		new LayerDef() { layerName = "Ground", layerIndex = 8 },
		new LayerDef() { layerName = "Ground+Projectable", layerIndex = 9 },
		new LayerDef() { layerName = "Projectable", layerIndex = 10 },
		new LayerDef() { layerName = "Character", layerIndex = 11 },
		new LayerDef() { layerName = "Prop", layerIndex = 12 },
		new LayerDef() { layerName = "Rollover", layerIndex = 13 },
		new LayerDef() { layerName = "Ragdoll", layerIndex = 14 },
	};

	private delegate void UpdateDelegate();
	/// <summary>
	/// Assigned at the end of Start and called unconditionally by Update.
	/// </summary>
	private	UpdateDelegate updateDelegate;

	private class LayerDef
	{
		public string layerName;
		public int layerIndex;
	}
	
	/// <summary>
	/// Runs before Start, so the effect setup in Start can use the resolved avatar.
	/// </summary>
	protected override void Awake()
	{
		// here to auto-resolve the playerAvatar if it wasn't assigned
		ResolvePlayerAvatar();
	}
	
	protected override void Start()
	{
		if (checkProjectSettings)
		{
			CheckProjectSettings();
		}

		if (footstepEffectsEnabled)
		startPlayerFootstepEffects();
		
		startPlayerCastingEffects();
			
		Invoke("welcomeMessage_CALLBACK", 1f);
		
		setupSpawning();

		// locally record cameras for all children of the scene object
		Camera[] cameras = gameObject.GetComponentsInChildren<Camera>(true);
		if (cameras.Length > 0)
		{
			otherSceneCameras = new Dictionary<string, Camera>();
			for (int i = 0; i < cameras.Length; i++)
			{
				// With duplicate camera names the later camera replaces the earlier entry, but
				// every camera is still disabled.
				otherSceneCameras[cameras[i].name] = cameras[i];
				cameras[i].enabled = false;
			}
		}

		updateDelegate = Update_Spawning;
	}

	private void Update()
	{
		updateDelegate();
	}

	private void Update_DoNothing() {}


	private void Update_Spawning()
	{
		// watch for destruction and queue a respawn
		for (int i = liveSpawns.Count-1; i >= 0; i--)
		{
			// Unity's overloaded equality reports destroyed objects as null, which catches NPCs
			// destroyed by other code.
			if (liveSpawns[i].liveSpawn == null)
			{
				SpawnData spawnData = liveSpawns[i];
				if (spawnData.liveFootstepFX != null)
				{
					GameObject.Destroy(spawnData.liveFootstepFX);
				}
				spawnData.liveFootstepFX = null;
				
				// An NPC destroyed at time 30 with respawnWait 5 gets spawnTime 35.
				spawnData.spawnTime = Time.time + npcSpawnSettings.respawnWait;
				pendingSpawns.Add(spawnData);
				
				liveSpawns.RemoveAt(i);
			}
		}

		if (npcSpawningEnabled)
		{
			// spawn when the time comes
			for (int i = pendingSpawns.Count-1; i >= 0; i--)
			{	
				if (pendingSpawns[i].spawnTime <= Time.time)
				{
					SpawnData spawnData = pendingSpawns[i];
		
					GameObject spawned = GameObject.Instantiate(npcSpawnSettings.spawnPrefab,
						spawnData.spawnPoint.position, spawnData.spawnPoint.rotation);

					// Moves the new NPC vertically so its collider bottom rests just above the
					// sampled ground.
					AdjustPositionByColliderBounds(spawned, RMFXCore.GetWalkableLayerMask());
					
					if (npcSpawnSettings.spawnName != "")
					{
						spawned.name = npcSpawnSettings.spawnName;
					}				

					RMFXCore.DisplayTextMessage("Spawned <i>" + spawned.name + "</i>");
					
					DeMaterializeImplantRMFX dematRMFX = spawned.GetComponent<DeMaterializeImplantRMFX>();
					if (dematRMFX != null)
					{
						dematRMFX.Materialize();
					}
					
					spawnData.liveSpawn = spawned;
					// The slot keeps its spawnPoint, so a later respawn reuses the same point.
					liveSpawns.Add(spawnData);
					
					pendingSpawns.RemoveAt(i);
					
					// Starts footsteps on every live NPC that lacks them, the new one included.
					if (footstepEffectsEnabled)
					startNPCFootstepEffects();
				}
			}
		}
	}

	public void ToggleFootstepEffects()
	{
		// The flag is flipped only after the branch runs, so each branch acts on the old state.
		if (footstepEffectsEnabled)
		{
			// toggle off
			stopPlayerFootstepEffects();
			stopNPCFootstepEffects();
			
			RMFXCore.DisplayTextMessage("Footstep Effects: OFF");
		}
		else
		{
			// toggle on
			startPlayerFootstepEffects();
			startNPCFootstepEffects();
			
			RMFXCore.DisplayTextMessage("Footstep Effects: ON");
		}
		
		footstepEffectsEnabled = !footstepEffectsEnabled;
	}
	
	private void setupSpawning()
	{
		// pre-existing spawns with Respawn Tag will be handled by this code
		GameObject[] spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
		for (int i = 0; i < spawnPoints.Length; i++)
		{
			SpawnData spawnData = default(SpawnData);
			
			spawnData.spawnThis = npcSpawnSettings.spawnPrefab;
			// Spawns are staggered by index: slot 0 is due 2 seconds from now, while slot 3 is due
			// between 3.2 and 3.8 seconds from now.
			spawnData.spawnTime = Time.time + 2f + (i * UnityEngine.Random.Range(0.4f, 0.6f));
			spawnData.liveSpawn = null;
			spawnData.spawnPoint = spawnPoints[i].transform;
			
			pendingSpawns.Add(spawnData);
		}

		// With enableSpawning false, npcSpawningEnabled keeps its default false, so pending slots
		// never spawn.
		if (npcSpawnSettings.enableSpawning)
		{
			// NPC spawning is disabled when scene has loaded, but is enabled 2 seconds later
			npcSpawningEnabled = false;
			Invoke("startNPCSpawning_CALLBACK", 2f);
		}
	}
	
	private void startPlayerFootstepEffects()
	{
		if (playerFootstepFX != null && playerAvatar != null)
		{
			// The effect asset is instantiated and the copy is configured with the avatar as both
			// source and target.
			NamedEffectRMFX effectCopy = GameObject.Instantiate(playerFootstepFX) as NamedEffectRMFX;
			if (effectCopy != null)
			{
				if (!RMFXCore.DoNotHideEffects())
				{
					effectCopy.gameObject.hideFlags |= HideFlags.HideInHierarchy;
				}
			
				effectCopy.effectSource = playerAvatar;
				effectCopy.effectTarget = playerAvatar;
				
				// Only the footstep copy is kept, so that stopPlayerFootstepEffects can end and
				// destroy it; the casting copy is not stored.
				playerLiveFootstepFX = effectCopy.gameObject;
			}
		}
	}
	
	private void startPlayerCastingEffects()
	{
		if (playerCastingFX != null && playerAvatar != null)
		{
			NamedEffectRMFX effectCopy = GameObject.Instantiate(playerCastingFX) as NamedEffectRMFX;
			if (effectCopy != null)
			{
				if (!RMFXCore.DoNotHideEffects())
				{
					effectCopy.gameObject.hideFlags |= HideFlags.HideInHierarchy;
				}

				effectCopy.effectSource = playerAvatar;
				effectCopy.effectTarget = playerAvatar;
			}
		}
	}
	
	private void stopPlayerFootstepEffects()
	{
		// Without an EffectResponderImplantRMFX on the avatar, nothing happens and the copy stays
		// live.
		if (playerLiveFootstepFX != null && playerFootstepFX != null && playerAvatar != null)
		{
			EffectResponderImplantRMFX responder = playerAvatar.GetComponent<EffectResponderImplantRMFX>();
			if (responder != null)
			{
				responder.OnEndEffect(playerFootstepFX.effectName, playerLiveFootstepFX);
				
				GameObject.Destroy(playerLiveFootstepFX);
				playerLiveFootstepFX = null;
			}
		}
	}
	
	private void startNPCFootstepEffects()
	{
		for (int i = 0; i < liveSpawns.Count; i++)
		{
			// Skips NPCs that already have a copy, that have been destroyed or that lack a
			// responder, and does nothing when no footstep asset is set.
			if (liveSpawns[i].liveFootstepFX == null &&
				npcSpawnSettings.footstepFX != null &&
				liveSpawns[i].liveSpawn != null &&
				liveSpawns[i].liveSpawn.GetComponent<EffectResponderImplantRMFX>() != null)
			{
				SpawnData liveSpawn = liveSpawns[i];
				NamedEffectRMFX effectCopy = GameObject.Instantiate(npcSpawnSettings.footstepFX) as NamedEffectRMFX;
				if (effectCopy != null)
				{
					if (!RMFXCore.DoNotHideEffects())
					{
						effectCopy.gameObject.hideFlags |= HideFlags.HideInHierarchy;
					}

					effectCopy.effectSource = liveSpawn.liveSpawn;
					effectCopy.effectTarget = liveSpawn.liveSpawn;
					
					liveSpawn.liveFootstepFX = effectCopy.gameObject;
					
					// because structs are value type, this line forces changes to persist
					liveSpawns[i] = liveSpawn;
				}
			}
		}
	}
	
	private void stopNPCFootstepEffects()
	{
		for (int i = 0; i < liveSpawns.Count; i++)
		{
			if (liveSpawns[i].liveFootstepFX != null &&
				npcSpawnSettings.footstepFX != null &&
				liveSpawns[i].liveSpawn != null)
			{
				EffectResponderImplantRMFX responder = liveSpawns[i].liveSpawn.GetComponent<EffectResponderImplantRMFX>();
				if (responder != null)
				{
					SpawnData liveSpawn = liveSpawns[i];
					responder.OnEndEffect(npcSpawnSettings.footstepFX.effectName, liveSpawn.liveFootstepFX);
					
					GameObject.Destroy(liveSpawn.liveFootstepFX);
					liveSpawn.liveFootstepFX = null;
					
					// because structs are value type, this line forces changes to persist
					liveSpawns[i] = liveSpawn;
				}
			}
		}
	}

	private void ResolvePlayerAvatar()
	{
		const string playerTag = "Player";
		
		if (playerAvatar != null)
		{
			return;
		}
		
		// Takes the first tagged object that has a MonoBehaviour implementing IMotorRMFX;
		// playerAvatar stays null if none does.
		GameObject[] makeAttempt = GameObject.FindGameObjectsWithTag(playerTag);
		foreach(GameObject playerMaybe in makeAttempt)
		{
			IMotorRMFX motorRMFX = null;
			Component[] scripts = playerMaybe.GetComponents<MonoBehaviour>();
			foreach (Component script in scripts)
			{
				motorRMFX = script as IMotorRMFX;
				if (motorRMFX != null)
				{
					break;
				}
			}
			
			if (motorRMFX != null)
			{
				playerAvatar = playerMaybe;
				break;
			}
		}		
	}
	
	
	private void CheckProjectSettings()
	{
		string prompt = null;
		
		foreach (LayerDef layer in customLayers)
		{
			int layerIndex = LayerMask.NameToLayer(layer.layerName);
			// Each mismatched layer is appended to prompt. For example, a missing "Prop" adds
			// Layer[12]="Prop", and concatenating onto null works in C#.
			if (layerIndex == -1 || layerIndex != layer.layerIndex)
			{
				prompt = prompt + "Layer[" + layer.layerIndex + "]=\"" + layer.layerName + "\" ";
			}
		}
		
		// done if none of the needed layers is missing
		if (prompt == null)
		{
			return;
		}

		Debug.LogWarning("Some custom layers in this project are not labeled as intended for this scene. This is normal for new projects, see README.\n" +
			"Recommended Layer Names: " + prompt);
	}
	
	private void AdjustPositionByColliderBounds(GameObject spawned, LayerMask walkable)
	{
		// detect Y offset using ground mask
		if (spawned == null || spawned.GetComponent<Collider>() == null)
		{
			return;
		}
		
		Vector3 spawnPosition = spawned.transform.position;

		float up = 1f, down = 100f;
		float sampleGroundY;
		if (RMFXCore.SampleGroundInRange(spawnPosition, walkable, up, down, out sampleGroundY))
		{
			// "0.1f" is to avoid z-fighting effect in some cases
			const float footClearance = 0.1f;
			
			Vector3 desiredFootPosition = spawnPosition;
			desiredFootPosition.y = sampleGroundY + footClearance;
			
			// The ray starts 100 units below the pivot and runs up 101 units against the spawned
			// collider alone, finding its lowest surface under the pivot.
			Vector3 testPoint = new Vector3(spawnPosition.x, spawnPosition.y - 100, spawnPosition.z);
			Ray testRay = new Ray(testPoint, Vector3.up);
			RaycastHit hitInfo;
			if (spawned.GetComponent<Collider>().Raycast(testRay, out hitInfo, 101f))
			{
				Vector3 currentFootPosition = hitInfo.point;
				
				// Example: with the pivot at y 5, ground at 2 (desired foot 2.1) and the collider
				// bottom hit at 4, the new y is 5 + 2.1 - 4 = 3.1.
				spawnPosition.y = spawnPosition.y + desiredFootPosition.y - currentFootPosition.y;
				
				spawned.transform.position = spawnPosition;
			}
		}
	}
	
	public override bool SceneCameraExists(string cameraName)
	{
		return otherSceneCameras != null && otherSceneCameras.ContainsKey(cameraName);
	}
	
	public override Camera FindSceneCamera(string cameraName)
	{
		if (otherSceneCameras == null)
		{
			return null;
		}

		Camera answer;
		// TryGetValue leaves answer null when the name is not recorded.
		otherSceneCameras.TryGetValue(cameraName, out answer);
		return answer;
	}

	private void startNPCSpawning_CALLBACK()
	{
		// Pending slots whose spawnTime has passed spawn on the next Update.
		npcSpawningEnabled = true;
	}
	
	private void welcomeMessage_CALLBACK()
	{
		RMFXCore.DisplayTextMessage("Welcome to the ReadyMadeFX Demo");
	}
}
