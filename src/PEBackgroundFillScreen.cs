/*
 * Scales a sprite so it exactly covers the main orthographic camera's view, and rescales it
 * whenever the screen size changes.
 */
using UnityEngine;

public class PEBackgroundFillScreen : MonoBehaviour
{
    int screenWidth;
    int screenHeight;

    void Resize()
    {
        SpriteRenderer sr = GetComponent<SpriteRenderer>();

        float height = Camera.main.orthographicSize * 2.0f;
        // The view height in world units is twice the orthographic size; e.g. size 5 at 1920x1080
        // gives 10 by about 17.78 units.
        float width = (height / Screen.height) * Screen.width;

        transform.localScale = new Vector3(width / sr.sprite.bounds.size.x,
                                           height / sr.sprite.bounds.size.y, 1);

        screenWidth = Screen.width;
        screenHeight = Screen.height;
    }

    // Use this for initialization
    void Start()
    {
        Resize();
    }

    // Update is called once per frame
    void Update()
    {
        if (screenWidth != Screen.width || screenHeight != Screen.height)
        {
            Resize();
        }
    }
}
