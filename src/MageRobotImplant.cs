/*
 * Filters footstep animation events before forwarding them to OnFootstepEvent. Walk events pass
 * only when Speed is at most 0.6, and run events only when it is above 0.6. Near-straight
 * Direction, strictly between -0.6 and 0.6, passes plain LF and RT events, while turning passes
 * LFT and RTT, mapped to LF and RT.
 */
using UnityEngine;

[AddComponentMenu("")]
public class MageRobotImplant : EffectResponderImplantRMFX 
{
	int speedID = Animator.StringToHash("Speed");
	int directionID = Animator.StringToHash("Direction"); 

	Animator mecanim;

	protected override void OnStart()
	{
		mecanim = GetComponent<Animator>(); 
	}

	public void OnWalkFootstepEvent(string which)
	{
		// A set footstep bit in eventMask drops the matching plain event; the turning variants are
		// not checked here.
		if ((eventMask & RMFXCore.EventBits.LEFT_FOOTSTEP) != 0 && which == "LF")
			return; 
		else if ((eventMask & RMFXCore.EventBits.RIGHT_FOOTSTEP) != 0 && which == "RT")
			return; 
		
		if (mecanim != null)
		{
			if (mecanim.GetFloat(speedID) <= 0.6f)
			{
				var direction = mecanim.GetFloat(directionID); 
				if ((direction > -0.6f) && (direction < 0.6f))
				{
					if (which == "LF" || which == "RT")
						OnFootstepEvent(which);
				}
				else if (which == "LFT")
					OnFootstepEvent("LF");
				else if (which == "RTT")
					OnFootstepEvent("RT");
			}
		}
	}

	public void OnRunFootstepEvent(string which)
	{
		if ((eventMask & RMFXCore.EventBits.LEFT_FOOTSTEP) != 0 && which == "LF")
			return; 
		else if ((eventMask & RMFXCore.EventBits.RIGHT_FOOTSTEP) != 0 && which == "RT")
			return; 
		
		if (mecanim != null)
		{
			if (mecanim.GetFloat(speedID) > 0.6f)
			{
				var direction = mecanim.GetFloat(directionID); 
				if ((direction > -0.6f) && (direction < 0.6f))
				{
					if (which == "LF" || which == "RT")
						OnFootstepEvent(which);
				}
				else if (which == "LFT")
					OnFootstepEvent("LF");
				else if (which == "RTT")
					OnFootstepEvent("RT");
			}
		}
	}
}
