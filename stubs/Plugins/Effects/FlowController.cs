// Stand-in for a third-party flow shader asset: scrolls the main texture of the object's material at the given speed, so the surface seems to flow.
using UnityEngine;

public class FlowController : MonoBehaviour
{
    /// <summary>
    /// Texture offset per second along the texture's x axis.
    /// </summary>
    public float speed = 0.1f;

    private void Update()
    {
        Renderer renderer = GetComponent<Renderer>();
        if (renderer != null)
        {
            Material material = renderer.material;
            Vector2 offset = material.GetTextureOffset("_MainTex");
            offset.x = Mathf.Repeat(offset.x + speed * Time.deltaTime, 1f);
            material.SetTextureOffset("_MainTex", offset);
        }
    }
}
