/*
 * Draws the graph backdrop with GL in screen pixels after the camera renders: a four-quad
 * gradient, a border of lineWidth pixels, and grid lines every boxSize pixels, all tinted by
 * ContentColor and scaled by opacity. It also owns the static gridMaterial that LineGraph uses for
 * its line. OnGUI fades the whole rect by drawing opacityCover on top, and Update moves opacity
 * toward targetOpacity each frame.
 */
using UnityEngine;
using TeldeTix.UnityEngine;
using Vec3 = UnityEngine.Vector3;

namespace TeldeTix
{
	[RequireComponent (typeof (Camera))]
	public class LineGraphGrid: MonoBehaviour
	{



		public Rect graphRect = new Rect(0, 100, 1000, 150);
		public Color lineColor = new Color (0.698f, 0.698f, 0.698f, 1);
		public float boxSize = 50;
		public bool drawBorder = true;
		public int lineWidth = 1;

		/// <summary>
		/// Shared by every grid and LineGraph; the first Start that finds it null creates it.
		/// </summary>
		public static Material gridMaterial;

		float opacity=1f;
		public float targetOpacity=1f;

		public bool drawBackground = true;
		public Color StartingColor = new Color(0.274f, 0.337f, 0.376f, 1f);
		public Color TargetColor = new Color(0f, 0.455f, 0.839f, 1f);

		void Start () {
			if (gridMaterial == null) { CreateLineMaterial (); }
		}
		
		void Update () {
			if (opacity!=targetOpacity) {
				opacity = Calc.TargetOpacity (opacity, targetOpacity);
			}
		}

		public static void CreateLineMaterial() {
			// Built-in coloured shader set to standard alpha blending, no face culling and no
			// depth writes, so GL lines and quads blend over the scene in any winding.
			// HideAndDontSave keeps it out of scenes and alive across scene loads.
			gridMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));

			gridMaterial.hideFlags = HideFlags.HideAndDontSave;
			gridMaterial.SetInt("_SrcBlend", (int)global::UnityEngine.Rendering.BlendMode.SrcAlpha);
			gridMaterial.SetInt("_DstBlend", (int)global::UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			gridMaterial.SetInt("_Cull", (int)global::UnityEngine.Rendering.CullMode.Off);
            gridMaterial.SetInt("_ZWrite", 0);
            
            gridMaterial.hideFlags = HideFlags.HideAndDontSave;
			gridMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
		}

		public bool SkipOnPostRender { get; set; } = false;
		void OnPostRender () {
			if (SkipOnPostRender) { return; }
			Render();
		}
		
		public void Render() {
			gridMaterial.SetPass(0);
            GL.PushMatrix ();
			GL.LoadPixelMatrix ();

			Color lineColor = this.lineColor;
			Color StartingColor = this.StartingColor;
			Color TargetColor = this.TargetColor;
			// ContentColor tints all three colours by component-wise multiplication.
			if (ContentColor != null) {
				lineColor = this.lineColor * ContentColor.Value;
				StartingColor = this.StartingColor * ContentColor.Value;
				TargetColor = this.TargetColor * ContentColor.Value;
			}

			if (drawBackground) {
				

				// Four quads, one per quarter of the rect. Each has TargetColor at the centre and
				// StartingColor at its other corners, so the gradient peaks in the middle.
				// Colours, alpha included, are multiplied by opacity.
				GL.Begin(GL.QUADS);

				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x, graphRect.y + graphRect.height / 2, 0);
				GL.Color (TargetColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y + graphRect.height / 2, 0);
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y, 0);
				GL.Vertex3 (graphRect.x, graphRect.y, 0);
				
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x, graphRect.y + graphRect.height / 2, 0);
				GL.Color (TargetColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y + graphRect.height / 2, 0);
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y + graphRect.height, 0);
				GL.Vertex3 (graphRect.x, graphRect.y + graphRect.height, 0);
				
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width, graphRect.y + graphRect.height / 2, 0);
				GL.Color (TargetColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y + graphRect.height / 2, 0);
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y + graphRect.height, 0);
				GL.Vertex3 (graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0);
				
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width, graphRect.y + graphRect.height / 2, 0);
				GL.Color (TargetColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y + graphRect.height / 2, 0);
				GL.Color (StartingColor * opacity);
				GL.Vertex3 (graphRect.x + graphRect.width / 2, graphRect.y, 0);
				GL.Vertex3 (graphRect.x + graphRect.width, graphRect.y, 0);


				GL.End ();
			}

			GL.Begin(GL.LINES);
			if (opacity==1f) {
				GL.Color (lineColor);
			} else {
				GL.Color (lineColor * opacity);
			}

			if (drawBorder) {
				// Draws lineWidth nested outlines, each one pixel further inside; the top edge
				// sits at height - i - 1 from the rect's y.
				for (int i=0; i < lineWidth; i++) {
					GL.Vertex3 (graphRect.x + i, graphRect.y + i, 0);
					GL.Vertex3 (graphRect.x + graphRect.width - i, graphRect.y + i, 0);
					
					GL.Vertex3 (graphRect.x + graphRect.width - i, graphRect.y + i, 0);
					GL.Vertex3 (graphRect.x + graphRect.width - i, graphRect.y + graphRect.height - i - 1, 0);
					
					GL.Vertex3 (graphRect.x + graphRect.width - i, graphRect.y + graphRect.height - i - 1, 0);
					GL.Vertex3 (graphRect.x + i, graphRect.y + graphRect.height - i - 1, 0);

					GL.Vertex3 (graphRect.x + i, graphRect.y + graphRect.height - i - 1, 0);
					GL.Vertex3 (graphRect.x + i, graphRect.y + i, 0);
				}
			}

			GL.End ();

			int horLines = Mathf.FloorToInt(graphRect.height / boxSize);
			int verLines = Mathf.FloorToInt(graphRect.width / boxSize);

			// Rounds the count up when the size is not an exact multiple. Example: height 150 with
			// boxSize 50 gives 3, so lines at y+50 and y+100. Height 160 gives 3.2, so 4, and
			// lines also at y+150. The loops start at 1 so no line falls on the rect's starting
			// edge.
			if (!Mathf.Approximately(graphRect.height/boxSize, horLines)) { horLines++; }
			if (!Mathf.Approximately(graphRect.width/boxSize, verLines)) { verLines++; }
			
			GL.Begin(GL.LINES);
			GL.Color (lineColor * opacity);
			
			for (int i=1; i < horLines; i++) {
				
				float currHeight = graphRect.y + i*boxSize;

				// A line of lineWidth pixels starts lineWidth - 1 above its position, capped at
				// the rect's far edge, and steps down one pixel per pass. Example: lineWidth 3 at
				// y 50 draws rows 52, 51 and 50.
				currHeight = Mathf.Min(currHeight + (lineWidth-1), graphRect.y + graphRect.height);

				Vec3 a = new Vec3 (graphRect.x, currHeight, 0);
				Vec3 b = new Vec3 (graphRect.x + graphRect.width, currHeight, 0);
				
				for (int j=0; j < lineWidth; j++) { //For multiple line widths
					a.y = currHeight;
					GL.Vertex (a);
					
					b.y = currHeight;
					GL.Vertex (b);
					
					currHeight -= 1f;
				}
			}
			
			for (int i=1; i < verLines; i++) {
				float currWidth = graphRect.x + i*boxSize;
				currWidth = Mathf.Min(currWidth + (lineWidth-1), graphRect.x + graphRect.width);
				
				Vec3 a = new Vec3 (currWidth, graphRect.y, 0);
				Vec3 b = new Vec3 (currWidth, graphRect.y + graphRect.height, 0);
				
				for (int j=0; j < lineWidth; j++) { //For multiple line widths
					a.x = currWidth;
					GL.Vertex (a);
					
					b.x = currWidth;
					GL.Vertex (b);
					
					currWidth -= 1f;
				}
			}
			
			GL.End();
				


			GL.PopMatrix ();
		}
		
		int? screenHeight;
        public Color? ContentColor { get; set; } = null;
        public int ScreenHeight { get => screenHeight.GetValueOrDefault(Screen.height); set { if (value > 0) { screenHeight = value; } else { screenHeight = null; } } }
		
		Rect RectToGUI (Rect screenRect) {
			screenRect.y = ScreenHeight - screenRect.y - screenRect.height;
			return screenRect;
		}
		
		public Texture opacityCover;
		void OnGUI () {
			// Same fade as LineGraph: a cover at alpha 1 - opacity over the rect after flipping it
			// to GUI coordinates.
			if (opacity != 1) {
				global::UnityEngine.GUI.color = new Color (1f, 1f, 1f, 1 - opacity);
				global::UnityEngine.GUI.DrawTexture (RectToGUI(graphRect), opacityCover);
			}
		}
	}
}
