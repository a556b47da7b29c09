using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// This is a script for setting up a character's <u>animation event responses</u> for various actions, and pairing those responses with
/// their corresponding <u>special effects</u> prefabs. It registers the effect responders by name and by tag, tracks effect warmup phases
/// and collects character events such as footsteps, landings, impacts, releases and actions for the responders to consume.
/// </summary>
[AddComponentMenu("ReadyMade FX/Implants/EffectResponder Implant")]
public class EffectResponderImplantRMFX : MonoBehaviour
{

    /// <summary>
    /// The attached character's primary motor, and which drives stepping, footsplash and footstep effects...
    /// </summary>
    public GameObject characterMotor;

    /// <summary>
    /// The attached character's first-tier collider...
    /// </summary>
    public Collider characterCollider;

    /// <summary>
    /// Attached here as prefabs for actual effects to be instantiated and executed...
    /// </summary>
    public EffectResponderRMFX[] effectResponders;
    /// <summary>
    /// Prefab responders keyed by effect name; a later responder with the same name replaces an
    /// earlier one.
    /// </summary>
    protected Dictionary<string, EffectResponderRMFX> effectRespondersDict = new Dictionary<string, EffectResponderRMFX> ();
    protected Dictionary<string, object> effectDataDict = new Dictionary<string, object> ();
    /// <summary>
    /// Live responder instances, listed in registration order, so the "first" active effect is the
    /// oldest still registered.
    /// </summary>
    protected Dictionary<string, List<EffectResponderRMFX>> effectsByName = new Dictionary<string, List<EffectResponderRMFX>> ();
    /// <summary>
    /// Keyed by the tag of each instance's primary effect object at the time it was registered.
    /// </summary>
    protected Dictionary<string, List<EffectResponderRMFX>> effectsByTag = new Dictionary<string, List<EffectResponderRMFX>> ();

    /// <summary>
    /// If this is set, then we'll manufacture landing effect events...
    /// </summary>
    public bool manufactureLandingEvents = true;

    /// <summary>
    /// If overridden, we'll keep manipulated instances of effect responders visible...
    /// </summary>
    public bool hideResponderInstances = true;

    /// <summary>
    /// Bits raised this frame; cleared again in OnRenderObject, so they are only visible to readers
    /// within the same frame.
    /// </summary>
    internal RMFXCore.EventBits eventMask = RMFXCore.EventBits.NONE;
    /// <summary>
    /// Manufactured bits wait here and are merged into eventMask at the next Update, so they never
    /// land in a frame that is already being cleared.
    /// </summary>
    internal RMFXCore.EventBits pendingEventMask = RMFXCore.EventBits.NONE;

    internal IMotorRMFX  liveMotor;

    /// <summary>
    /// During character warmups, alert the implant that the warmup has been scheduled...
    /// </summary>
    protected EffectResponderRMFX warmupResponder = null;
    /// <summary>
    /// Zero whenever BeginWarmupPhase found no registered responder to warm up.
    /// </summary>
    protected float warmupDuration = 0.0f;

    /// <summary>
    /// Called on awakening of the character's implant object so that we can initialize our state...
    /// </summary>
#pragma warning disable 0108
    protected virtual void OnAwake ()
    {
    }

    /// <summary>
    /// Called on initial frame start of the character's implant object so that we can set up our state...
    /// </summary>
    protected virtual void OnStart ()
    {
    }

    protected virtual void Awake ()
    {

        // Throws if effectResponders was never assigned; null slots are skipped.
        foreach (EffectResponderRMFX responder in effectResponders)
            if (responder != null)
                effectRespondersDict[responder.effectName] = responder;

        // Resolved once here, so swapping characterMotor later has no effect until this runs
        // again.
        resolveCharacterMotor ();

        OnAwake ();
    }

    protected virtual void Start ()
    {
        OnStart ();
    }
#pragma warning restore 0108

    private bool wasJumping = false;
    private void Update() {

        //  If we have any event bits pending, flush them now
        eventMask |= pendingEventMask;
        // Pending bits are consumed exactly once.
        pendingEventMask = RMFXCore.EventBits.NONE;

        if (liveMotor != null)
        {
            // A landing is raised on the first frame the motor stops being airborne after having
            // been airborne.
            if (wasJumping && !liveMotor.IsAirborne())
            {
                eventMask |= RMFXCore.EventBits.LANDING;
                wasJumping = false;
            }
            else
            if (!wasJumping && liveMotor.IsAirborne())
            {
                wasJumping = true;
            }
        }
    }

    private void OnRenderObject() {
        //  Clear all event bits at the completion of a frame...
        eventMask = RMFXCore.EventBits.NONE;
    }

    private void OnDestroy()
    {
        DestroyRegisteredResponders();
    }

    //-----------------------------    Public Methods    --------------------------//

    public bool HasMatchingEffectResponder (string effectName)
    {
        return effectRespondersDict.ContainsKey (effectName);
    }

    /// <summary>
    /// Returns true if something in the character's response chart can respond appropriately
    /// to the effect given the effect target.
    /// </summary>
    /// <param name="effectName">This is the name of the effect being responded to.</param>
    /// <param name="effectTarget">This is the game object in the scene that is the object of the effect.</param>
    /// <param name="effectObject">The effect being considered by the responder.</param>
    public bool IsValidEffectResponder(string effectName, GameObject effectTarget, GameObject effectObject)
    {
        EffectResponderRMFX effectResponder;

        //  Determine if the incoming effect has a valid effect responder registered here with the implant
        return effectRespondersDict.TryGetValue (effectName, out effectResponder)
            &&  effectResponder.IsValidEffectResponder (this, effectTarget);
    }

    public void OnBeginEffect (string effectName, GameObject effectTarget, GameObject effectObject)
    {
        //  Determine if the incoming effect has a valid effect responder registered here with the implant
        EffectResponderRMFX effectResponder;
        // Only prefab responders registered in Awake can answer; unknown names log and do nothing.
        if (!effectRespondersDict.TryGetValue (effectName, out effectResponder))
        {
			//  If no effect responders are found that match the effect name, then beware and log this
			Debug.LogWarning(this.GetType().Name + ": No matching responder for \"" + effectName + "\". => " + this.name);
			return;
        }

        //  Otherwise, we have an effect to respond to. So instantiate an instance of the parent EffectResponderRMFX
        //  selected which will use the instantiated components of the effect to perform its actions
        EffectResponderRMFX instantiatedResponder = Instantiate(effectRespondersDict[effectName], transform.position, transform.rotation) as EffectResponderRMFX;

        if (instantiatedResponder == null)
        {
			//  If we have failed to instantiate the selected responder, then beware and log this
			Debug.LogWarning(this.GetType().Name + ": Failed to instantiate responder for \"" + effectName + "\". => " + this.name);
			return;
        }

        // Hiding is skipped when hideResponderInstances is off or RMFXCore asks for effects to
        // stay visible.
        if (hideResponderInstances && !RMFXCore.DoNotHideEffects())
            instantiatedResponder.gameObject.hideFlags = instantiatedResponder.gameObject.hideFlags | HideFlags.HideInHierarchy;

        instantiatedResponder.primaryTarget = effectTarget;
        instantiatedResponder.primaryEffect = effectObject;
        instantiatedResponder.liveResponderImplant = this;

        //  Register each new responder on our effectsByName and effectsByTag dictionaries...
        RegisterResponder(effectName, instantiatedResponder);

        instantiatedResponder.BeginEffectResponse (this, effectTarget, effectObject);
    }

    public void OnEndEffect (string effectName, GameObject effectObject)
    {
        //  The effect responder instance for the effect is the one registered under it's name and
        //  effect instance, since this is a safer tuple than the effect target which can be removed, destroyed or whatever...
        EffectResponderRMFX effectResponder = GetRegisteredResponder(effectName, effectObject);
        UnregisterResponder (effectName, effectObject);

        if (effectResponder != null)
        {
            effectResponder.EndEffectResponse (this);
        }

		//  We do not destroy the responder or effect in this method, since it happens in the lifecycle
		//  of the effect responder and cannot be terminated with the effect...
	}

    public void OnEndEffect (string effectName, GameObject effectTarget, GameObject effectObject)
    {
        OnEndEffect (effectName, effectObject);
    }

    public void BeginWarmupPhase (string effectName, GameObject effectObject, float duration)
    {
        warmupResponder = GetRegisteredResponder(effectName, effectObject);
        // The duration is only kept when a matching responder exists; otherwise it reads as zero.
        warmupDuration = warmupResponder != null ? duration : 0.0f;
    }

    public void EndWarmupPhase (string effectName, GameObject effectObject)
    {
        //  If we're successfully warming up and we match this effect in name and effect object, then clear the warmup block
        if (warmupResponder != null &&
            warmupResponder.effectName == effectName &&
            warmupResponder.primaryEffect.GetInstanceID() == effectObject.GetInstanceID())
        {
            warmupResponder = null;
        }
    }

    /// <summary>
    /// Stop effect warmup when interrupted...
    /// </summary>
    public void InterruptEffectWarmup()
    {
        if (warmupResponder != null)
        {
            // Unregistered before being told of the interruption, so the interrupted responder is
            // no longer reported as active.
            UnregisterResponder(warmupResponder.effectName, warmupResponder.primaryEffect);
            warmupResponder.InterruptEffectResponse(this);
            warmupResponder = null;
        }
    }

    //-----------------------------    Supporting Public Methods    --------------------------//

	public Transform GetConstraintTransform (string effectName, string constraintName)
	{
		EffectResponderRMFX effectResponder;
		return effectRespondersDict.TryGetValue (effectName, out effectResponder) ?
			effectResponder.GetConstraintTransform(this, constraintName) : null;
	}

    public UnityEngine.Object GetExtendedConstraintData (string effectName, string constraintName)
    {
        EffectResponderRMFX effectResponder;
        return effectRespondersDict.TryGetValue (effectName, out effectResponder) ?
			effectResponder.GetExtendedConstraintData (this, constraintName) : null;
    }

    public bool ModifyEffectParameters(string effectName, System.Object paramObject)
    {
        EffectResponderRMFX effectResponder;
        return effectRespondersDict.TryGetValue(effectName, out effectResponder) ?
            effectResponder.ModifyEffectParameters(this, paramObject) : false;
    }

    public bool SetMissileTransform(string effectName, Transform missileTransform, GameObject effectObject)
    {
        EffectResponderRMFX effectResponder = GetRegisteredResponder(effectName, effectObject) ;
        return effectResponder != null && effectResponder.SetMissileTransform(this, missileTransform);
    }

    public SwappableMaterialImplantRMFX[] GetSwappableMaterials(string effectName, string categoryString)
    {
        EffectResponderRMFX effectResponder;
        return effectRespondersDict.TryGetValue (effectName, out effectResponder) ?
            effectResponder.GetSwappableMaterials(categoryString) : GetSwappableMaterialsGeneric(categoryString);
    }

    public SwappableMaterialImplantRMFX[] GetSwappableMaterialsGeneric(string categoryString)
    {
        // Includes inactive children.
        SwappableMaterialImplantRMFX[] swappableMaterials = GetComponentsInChildren<SwappableMaterialImplantRMFX>(true);

        // "Any" returns every swappable material without filtering.
        if (categoryString == "Any")
            return swappableMaterials;

        List<SwappableMaterialImplantRMFX> filteredMaterials = new List<SwappableMaterialImplantRMFX>();
        foreach (SwappableMaterialImplantRMFX material in swappableMaterials)
        {
            if (material.categoryString == categoryString)
                filteredMaterials.Add(material);
        }

        return filteredMaterials.ToArray();
    }

	public int GetActiveEffectCountByName (string effectName)
	{
		List<EffectResponderRMFX> effects;
		return effectsByName.TryGetValue (effectName, out effects) ? effects.Count : 0;
	}

    public EffectResponderRMFX GetActiveEffectByName(string effectName)
    {
        List<EffectResponderRMFX> effects;
        return effectsByName.TryGetValue (effectName, out effects) && effects.Count > 0 ? effects[0] : null;
    }

    public EffectResponderRMFX[] GetActiveEffectsByName(string effectName)
    {

        List<EffectResponderRMFX> effects;
        // Returns null rather than an empty array when nothing is active.
        return effectsByName.TryGetValue (effectName, out effects) && effects.Count > 0 ? effects.ToArray() : null;
    }

	public int GetEffectCountByTag (string effectTag)
	{
		List<EffectResponderRMFX> effects;
		return effectsByTag.TryGetValue (effectTag, out effects) ? effects.Count : 0;
	}

    public EffectResponderRMFX GetActiveEffectByTag(string effectTag)
    {
        List<EffectResponderRMFX> effects;
        return effectsByTag.TryGetValue (effectTag, out effects) && effects.Count > 0 ? effects[0] : null;
    }

    public EffectResponderRMFX[] GetActiveEffectsByTag(string effectTag)
    {
        List<EffectResponderRMFX> effects;
        return effectsByTag.TryGetValue (effectTag, out effects) && effects.Count > 0 ? effects.ToArray() : null;
    }

    public void PauseActiveEffectsByTag (string tag)
    {
        EffectResponderRMFX[] effects = GetActiveEffectsByTag (tag);
        if (effects != null)
        {
            foreach (EffectResponderRMFX effects1 in effects)
            {
                NamedEffectRMFX namedEffect = effects1.primaryEffect.GetComponent<NamedEffectRMFX>();
                if (namedEffect != null)
                    namedEffect.PauseEffect();
            }
        }
    }

    public void UnpauseActiveEffectsByTag  (string tag)
    {
        EffectResponderRMFX[] effects = GetActiveEffectsByTag (tag);
        if (effects != null)
        {
            foreach (EffectResponderRMFX effects1 in effects)
            {
                NamedEffectRMFX namedEffect = effects1.primaryEffect.GetComponent<NamedEffectRMFX>();
                if (namedEffect != null)
                    namedEffect.UnpauseEffect();
            }
        }
    }

    //-------------------------    Private Methods    --------------------------//

    private void RegisterResponder(string effectName, EffectResponderRMFX responder)
    {
        List<EffectResponderRMFX> effectsForName;
        if (!effectsByName.TryGetValue(effectName, out effectsForName))
        {
            effectsForName = new List<EffectResponderRMFX>();
            effectsByName[effectName] = effectsForName;
        }
        effectsForName.Add(responder);

        //  Register the responder with the effectsByTag
        string effectTag = responder.primaryEffect.tag;

        if (!effectsByTag.TryGetValue(effectTag, out effectsForName))
        {
            effectsForName = new List<EffectResponderRMFX>();
            effectsByTag[effectTag] = effectsForName;
        }

        effectsForName.Add(responder);
    }

    private void UnregisterResponder (string effectName, GameObject primaryEffect)
    {
        List<EffectResponderRMFX> effectsForName;
        if (effectsByName.TryGetValue(effectName, out effectsForName))
        {
            for (int i = 0; i < effectsForName.Count; ++i)
            {
                // Matching is by the effect object's instance ID, and only the first match for
                // each name and tag is removed.
                if (effectsForName[i].primaryEffect.GetInstanceID() == primaryEffect.GetInstanceID())
                {
                    effectsForName.RemoveAt(i);
                    break;
                }
            }
        }

        string effectTag = primaryEffect.tag;
        if (effectsByTag.TryGetValue(effectTag, out effectsForName))
        {
            for (int i = 0; i < effectsForName.Count; ++i)
            {
                if (effectsForName[i].primaryEffect.GetInstanceID() == primaryEffect.GetInstanceID())
                {
                    effectsForName.RemoveAt(i);
                    break;
                }
            }
        }
    }

    private EffectResponderRMFX GetRegisteredResponder (string effectName, GameObject primaryEffect)
    {
        List<EffectResponderRMFX> effectsForName;
        if (effectsByName.TryGetValue(effectName, out effectsForName))
        {
            for (int i = 0; i < effectsForName.Count; ++i)
            {
                if (effectsForName[i].primaryEffect.GetInstanceID() == primaryEffect.GetInstanceID())
                    return effectsForName[i];
            }
        }

        return null;
    }

    private void DestroyRegisteredResponders ()
    {
        // Only instances in the by-name lists are destroyed; the by-tag lists hold the same
        // instances and are just cleared.
        foreach (List<EffectResponderRMFX> effectResponders in effectsByName.Values) {
            foreach (EffectResponderRMFX responder in effectResponders) {
                if (responder != null && responder.gameObject != null) {
                    Destroy (responder.gameObject);
                }
            }
        }

        effectsByName.Clear();
        effectsByTag.Clear();
    }

    //-------------------------    Public Effect Data Methods    --------------------------//

    public bool GetEffectData(string key, out object data)
    {
        return effectDataDict.TryGetValue (key, out data);
    }

    public void SetEffectData(string key, object data)
    {
        effectDataDict[key] = data;
    }

    public void ClearEffectData(string key)
    {
        effectDataDict.Remove (key);
    }

    public bool InWarmupPhase ()
    {
        return warmupResponder != null;
    }

    public string GetWarmupEffectName ()
    {
        return warmupResponder != null ? warmupResponder.effectName : null;
    }

    public GameObject GetWarmupEffectObject ()
    {
        return warmupResponder != null ? warmupResponder.primaryEffect : null;
    }

    public float GetWarmupPhaseDuration ()
    {
        return warmupDuration;
    }

    //-----------------------  Character State Event Accessors  --------------------//

    public void OnFootstepEvent(string which) {
        // Footsteps are dropped while the motor reports airborne; with no motor, footsteps always
        // count. Only "LF" and "RT" are recognised.
        if (liveMotor == null || !liveMotor.IsAirborne()) {
            if (which == "LF")
                eventMask |= RMFXCore.EventBits.LEFT_FOOTSTEP;
            else
            if (which == "RT")
                eventMask |= RMFXCore.EventBits.RIGHT_FOOTSTEP;
        }
    }

    public void OnLandingEvent() {
        eventMask |= RMFXCore.EventBits.LANDING;
    }

    public void OnImpactEvent() {
        eventMask |= RMFXCore.EventBits.IMPACT;
    }
    
    public void OnReleaseEvent() {
        eventMask |= RMFXCore.EventBits.RELEASE;
    }
    
    public void OnActionEvent() {
        eventMask |= RMFXCore.EventBits.ACTION;
    }

    //  -----------------------  Character State Event Manufacture  -----------------------

    public void ManufactureFootstepEvent(string which) {
        // Same airborne and "LF"/"RT" rules as OnFootstepEvent, but deferred to the next Update.
        if (liveMotor == null || !liveMotor.IsAirborne()) {
            if (which == "LF")
                pendingEventMask |= RMFXCore.EventBits.LEFT_FOOTSTEP;
            else
            if (which == "RT")
                pendingEventMask |= RMFXCore.EventBits.RIGHT_FOOTSTEP;
        }
    }
    
    public void ManufactureLandingEvent() {
        pendingEventMask |= RMFXCore.EventBits.LANDING;
    }

    public void ManufactureImpactEvent() {
        pendingEventMask |= RMFXCore.EventBits.IMPACT;
    }
    
    public void ManufactureReleaseEvent() {
        pendingEventMask |= RMFXCore.EventBits.RELEASE;
    }
    
    public void ManufactureActionEvent() {
        pendingEventMask |= RMFXCore.EventBits.ACTION;
    }

    //---------------------------  Character Interface Methods  -----------------------//

    private void resolveCharacterMotor () {

        //  Find a component that implements the IMotor interface...
        liveMotor = null;
        // Picks the first MonoBehaviour implementing IMotorRMFX on characterMotor, or on this
        // object when none is set.
        foreach (Component component in (characterMotor != null ? characterMotor : gameObject).GetComponents<MonoBehaviour>()) {
            if ((liveMotor = component as IMotorRMFX) != null)
                break;
        }
    }

    public void DisengageCharacterMotor ()
    {
        if (liveMotor != null)
            liveMotor.SetSuspendedState (true);
    }

    public void EngageCharacterMotor ()
    {
        if (liveMotor != null)
            liveMotor.SetSuspendedState (false);
    }

    //------------------------  Static Helper Methods  --------------------------//

    /// <summary>
    /// During animation setup, each animation clip can be fitted with an event stream
    /// that to which we can fit these special effects.
    /// </summary>
    /// <param name="clip">Animation clip.</param>
    /// <param name="functionName">Function name.</param>
    /// <param name="eventFrame">Event frame.</param>
    public static void AddAnimationEvent(AnimationClip clip, string functionName, float eventFrame) {
        AnimationEvent evt = new AnimationEvent();
        evt.functionName = functionName;
        // Frames become seconds; e.g. frame 15 at 30 fps gives an event time of 0.5 s.
        evt.time = eventFrame / clip.frameRate;
        clip.AddEvent(evt);
    }

    /// <summary>
    /// During animation setup, each animation clip can be fitted with right and left
    /// footstep events to which we can fit these special effects.
    /// </summary>
    /// <param name="clip">Animation clip.</param>
    /// <param name="rightStepFrame">Right footstep frame.</param>
    /// <param name="leftStepFrame">Left footstep frame.</param>
    public static void AddFootstepEvents(AnimationClip clip, float rightStepFrame, float leftStepFrame) {
        //  Add foot-step events to this clip animation...
        AnimationEvent rightStepEvent = new AnimationEvent();
        // The names must match OnFootstepEvent and its "RT"/"LF" keys, or Unity will not deliver
        // the events.
        rightStepEvent.functionName = "OnFootstepEvent";
        rightStepEvent.stringParameter = "RT";
        rightStepEvent.time = rightStepFrame / clip.frameRate;
        clip.AddEvent(rightStepEvent);

        AnimationEvent leftStepEvent = new AnimationEvent();
        leftStepEvent.functionName = "OnFootstepEvent";
        leftStepEvent.stringParameter = "LF";
        leftStepEvent.time = leftStepFrame / clip.frameRate;
        clip.AddEvent(leftStepEvent);
    }

    public void DebugLogActiveEffects ()
    {
        Debug.Log("EffectResponderImplantRMFX[" + name + "]\n");

        Debug.Log("  Active Effects By Name...\n");
        foreach (KeyValuePair<string, List<EffectResponderRMFX>> effectList in effectsByName)
        {
            Debug.Log("    Effect[" + effectList.Key + "]\n");
            foreach (EffectResponderRMFX effect in effectList.Value)
            {
                Debug.Log("      Instance<" + effect.primaryEffect.name + "," + effect.name + ">\n");
            }
        }

        Debug.Log("  Active Effects By Tag...\n");
        foreach (KeyValuePair<string, List<EffectResponderRMFX>> effectList in effectsByTag)
        {
            Debug.Log("    Effect[" + effectList.Key + "]\n");
            foreach (EffectResponderRMFX effect in effectList.Value)
            {
                Debug.Log("      Instance<" + effect.primaryEffect.name + "," + effect.name + ">\n");
            }
        }
    }

}
