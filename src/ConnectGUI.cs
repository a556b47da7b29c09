/*
 * Unity component that, on start, marks the Connect section as current and looks up the
 * ServerConnection object's ServerConnect component.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TeldeTix;

#pragma warning disable CS0618

public class ConnectGUI : MonoBehaviour
{
  void Start()
  {
    Nav.instance.SetCurrentSection(Nav.Section.Connect);
    ServerConnect srvConnect = GameObject.Find("ServerConnection").GetComponent<ServerConnect>();
  }

  void Update()
  {
  }
}
