/*
 * Plays spawned effects around showing and removing this object. Materialize spawns an effect and
 * hides the renderers for 0.1 s; Dematerialize spawns one and destroys the object once that
 * instance is gone.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("ReadyMade FX/Implants/DeMaterialize Implant")]
public class DeMaterializeImplantRMFX : MonoBehaviour {
	public NamedEffectRMFX materializeEffect;
	public NamedEffectRMFX dematerializeEffect;

	private NamedEffectRMFX liveEffect;

	public void Materialize() {
		ExecuteEffect(materializeEffect);
		HideRenderers();
		Invoke ("UnhideRenderers", 0.1f);
	}

	public void Dematerialize() {
		liveEffect = ExecuteEffect(dematerializeEffect);
		StartCoroutine(WaitAndDestroy_Routine());
	}

	IEnumerator WaitAndDestroy_Routine() {
		// Unity's null check turns true once the effect is destroyed; with no dematerialize effect
		// the loop is skipped and the object is destroyed at once.
		while (liveEffect != null) {
			yield return null;
		}
		HideRenderers();
		Destroy (gameObject);
	}

	NamedEffectRMFX ExecuteEffect(NamedEffectRMFX namedEffect) {
		if (namedEffect == null) {
			return null;
		}

		NamedEffectRMFX stampedEffect = (NamedEffectRMFX)Instantiate (namedEffect);
		if (stampedEffect != null) {
			if (stampedEffect && !RMFXCore.DoNotHideEffects ()) {
				stampedEffect.gameObject.hideFlags |= HideFlags.HideInHierarchy;
			}
			stampedEffect.effectSource = null;
			stampedEffect.effectTarget = gameObject;
		}
		return stampedEffect;
	}

	void HideRenderers() {
		Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();
		if (renderers.Length > 0) {
			foreach (Renderer r in renderers) {
				if (r.enabled) {
					r.enabled = false;
				}
			}
		}
	}

	void UnhideRenderers() {
		Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();
		if (renderers.Length > 0) {
			foreach (Renderer r in renderers) {
				// Enables every child renderer, including ones that were disabled before
				// Materialize.
				r.enabled = true;
			}
		}
	}
}
