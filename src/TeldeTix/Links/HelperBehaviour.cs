/*
 * A Unity component whose Start hook does nothing when it runs.
 */
using UnityEngine;

namespace TeldeTix.Links {
    public class HelperBehaviour : MonoBehaviour {
        void Start() {
        }
    }
}
