/*
 * Draws a border and a square grid over graphRect with immediate-mode GL lines after this camera
 * renders, and fades it using an opacity value eased toward targetOpacity each frame. The static
 * material built here is shared by every grid and by the line graph's GL drawing, so whichever
 * Start runs first creates it.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class LineGraphGrid : MonoBehaviour {

	public Rect graphRect = new Rect(0,100,1000,150);

	public Color lineColor = new Color(.698f, .698f, .698f, 1f);

	public float boxSize = 50f;

	public bool drawBorder = true;

	float opacity = 1f;
	public float targetOpacity = 1f;
	void Start(){
		if (gridMaterial == null) {
			CreateLineMaterial();
		}
	}

	void Update(){
		if (opacity != targetOpacity) {
			opacity = Calc.TargetOpacity(opacity, targetOpacity);
        }
    }

    /// <summary>
    /// Static, so one material serves all instances; created lazily and hidden from saving.
    /// </summary>
    public static Material gridMaterial;
    public Texture opacityCover;
    public static void CreateLineMaterial() {
		if (gridMaterial != null) {
			return;
		}
		// This built-in shader draws with the colors given through GL.Color, which the blend
		// settings below then alpha-blend.
		gridMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
		gridMaterial.hideFlags = HideFlags.HideAndDontSave;

		// Turn on alpha blending
		gridMaterial.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.SrcAlpha);
		gridMaterial.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

		// Turn backface culling off
		gridMaterial.SetInt("_Cull", (int) UnityEngine.Rendering.CullMode.Off);

		// Turn off depth writes
		gridMaterial.SetInt("_ZWrite", 0);

		gridMaterial.hideFlags = HideFlags.HideAndDontSave;
		gridMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
	}

	void OnPostRender() { // Graphics
		gridMaterial.SetPass(0);
		GL.PushMatrix();
		GL.LoadPixelMatrix();

		// GL.LINES consumes vertices in pairs, so each border edge repeats its shared corner.
		GL.Begin(GL.LINES);
		if (opacity == 1f) {
			GL.Color(lineColor);
		} else {
			GL.Color(lineColor * opacity);
		}

		// Border
		if (drawBorder) {
			GL.Vertex3(graphRect.x, graphRect.y, 0);
			GL.Vertex3(graphRect.x + graphRect.width, graphRect.y, 0);
			GL.Vertex3(graphRect.x + graphRect.width, graphRect.y, 0);
			GL.Vertex3(graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0);
			GL.Vertex3(graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0);
			GL.Vertex3(graphRect.x, graphRect.y + graphRect.height, 0);
			GL.Vertex3(graphRect.x, graphRect.y + graphRect.height, 0);
			GL.Vertex3(graphRect.x, graphRect.y, 0);
		}

		// Grid
		int gridNumVertical = Mathf.FloorToInt(graphRect.height / boxSize);
		int gridNumHorizontal = Mathf.FloorToInt(graphRect.width / boxSize);
		// A partial last box still gets a line: height 160 with boxSize 50 gives 3.2, floor 3,
		// bumped to 4, drawing lines at 50, 100, 150; height 150 gives exactly 3 and lines at 50,
		// 100 only.
		if ((Mathf.Approximately(graphRect.height / boxSize, (float) gridNumVertical)) == false) {
			gridNumVertical++;
		}
		if ((Mathf.Approximately(graphRect.width / boxSize, (float) gridNumHorizontal)) == false) {
			gridNumHorizontal++;
		}
        // Starting at 1 and stopping before the count skips the edges already covered by the
        // border.
        for (int i = 1; i < gridNumVertical; i++) {
			GL.Vertex3(graphRect.x, graphRect.y + i * boxSize, 0);
			GL.Vertex3(graphRect.x + graphRect.width, graphRect.y + i * boxSize, 0);
		}
		for (int i = 1; i < gridNumHorizontal; i++) {
			GL.Vertex3(graphRect.x + i * boxSize, graphRect.y, 0);
			GL.Vertex3(graphRect.x + i * boxSize, graphRect.y + graphRect.height, 0);
		}

		GL.End();
		GL.PopMatrix();
	}
	void OnGUI() {
		// A cover texture with alpha 1 - opacity is laid over the rect; opacity 0.25 gives a cover
		// alpha of 0.75.
		if (opacity != 1f) {
			GUI.color = new Color(1f, 1f, 1f, 1f - opacity);//alpha
			GUI.DrawTexture(Calc.RectToGUI(graphRect), opacityCover);
		}
	}

}
