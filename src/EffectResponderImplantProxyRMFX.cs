/*
 * Holds an inspector reference to an effect responder implant; no behaviour.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Implants/EffectResponder Implant Proxy")]
public class EffectResponderImplantProxyRMFX : MonoBehaviour {
	public EffectResponderImplantRMFX effectResponderImplant;
}
