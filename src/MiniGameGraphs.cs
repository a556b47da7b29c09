using TeldeTix;
using TeldeTix.Biofeedback;
using static TeldeTix.Biofeedback.GenericDevice;
using TeldeTix.Widgets.Primitives;
using UnityEngine;

public class MiniGameGraphs : MonoBehaviour
{

	// Use this for initialization
	void Start ()
	{
	}

	// Update is called once per frame
	void Update()
	{
        // Called every frame, so all graph elements are shown again even if something else hides
        // them.
        GraphLayoutBase.instance.ShowAllElements(true);
    }
}
