/*
 * Keeps the object under the mouse pointer on every GUI event, placing it on the main camera's
 * near clip plane.
 */
using UnityEngine;

public class MiniGameAttachToMouse : MonoBehaviour {

	void OnGUI()
	{
		
		Vector3 thePosition = new  Vector3();
		Camera thisCamera = Camera.main;
		Event textEvent = Event.current;
		Vector2 mousePos = new Vector2();
		mousePos.x = textEvent.mousePosition.x;
		// Event y counts from the top and screen y from the bottom, so y is flipped.
		mousePos.y = thisCamera.pixelHeight - textEvent.mousePosition.y;
		thePosition = thisCamera.ScreenToWorldPoint(new Vector3(mousePos.x, mousePos.y, thisCamera.nearClipPlane));
		transform.position = thePosition;
	}
}
