/*
 * Plots a scrolling line graph of one live value against elapsed time inside a pixel rectangle of
 * the attached camera's screen. Update samples linkProp every updateInterval seconds and passes
 * each sample to add, which slides the x window and clears the buffer when needed.
 * TransformDataPoint then turns the sample into rect pixels, dropping points that moved under one
 * pixel. Render draws the kept points with GL after the camera renders, or Update feeds them to a
 * LineRenderer when renderType is 0. DrawGUI draws the label and an opacity cover. Pause, Resume
 * and the enable callbacks share one stopwatch.
 */
using TeldeTix.Diagnostics;
using TeldeTix.UnityEngine;
using TeldeTix.Links;
using UnityEngine;

using Vec3 = UnityEngine.Vector3;
using Vec2 = UnityEngine.Vector2;
using Font = TeldeTix.UnityEngine.Font;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;


namespace TeldeTix
{
	[RequireComponent (typeof (Camera))]
	public class LineGraph : MonoBehaviour
	{
		//If this is true, values given to [add] are treated as [0,1] and will not be scaled
		public bool preRangedX = false;
		public float minY = 0;
		public float minX = 0;
	

	
	
		[SerializeField] private Font labelFont;
		/// <summary>
		/// Created lazily on first read with size 13; assigning it also updates fontStyle once
		/// Start has built it.
		/// </summary>
		public Font LabelFont { get { if (labelFont == null) { labelFont = Calc.DefaultFontProvider.GetFont (13);} return labelFont; } set { labelFont = value; if (fontStyle != null) { fontStyle.font = LabelFont; } } }
		public  Texture labelBackground;
		LineRenderer LR;
	
	
	
		/// <summary>
		/// One plotted sample; transformedValue is null when the point lies under one pixel from
		/// the last kept point and is not drawn.
		/// </summary>
		struct DataSample {
			public Vector2 originalValue; //The value we called [add] with
			public Vector2 rangedValue; //Both x and y values 0-1
			public Vector2? transformedValue; //Values in the rect space
			public Color color;
		
			public DataSample (Color _color) {
				color = _color;
				originalValue = new Vector2 (0, 0);
				rangedValue = new Vector2 (0, 0);
				transformedValue = new Vector2 (0, 0);
			}
		}
		/// <summary>
		/// Window width on the x axis, taken from maxX - minX at Start and reused whenever add
		/// slides the window.
		/// </summary>
		float rangeX;
		//--> Data
		DataSample[] data;
		/// <summary>
		/// Elapsed time used as the x value of each sample; resetData restarts it.
		/// </summary>
		StopWatch currentTime;
		int dataIndex=0;
		public Color? ContentColor { get; set; } = null;

		//<-- Data

		public int renderType = 1; //0 - Line Renderer. 1 - Calculation and GL.
		public int maxPoints = 1000;
		public Rect graphRect = new Rect(0, 100, 1000, 150);
		public bool preRangedY = true;
		public float maxY = 1; //Unless preRangedY, the y-axis value that gets ranged to 1.
		public float maxX = 120; //Same as maxY, but for the x-axis
		public float vertScale = 0.7f;
		public Color lineColor = new Color(1f, 0.5f, 0f, 0.55f);
		public Color labelColor = new Color (0.247f, 0.247f, 0.247f, 0.77f);
		public int lineThickness = 2;
		[SerializeField] private bool doubleThick = true;
		public string externalLabelText = "";

		GUIStyle fontStyle;
		float opacity=1f;
		public float targetOpacity=1f;

		public float updateInterval = 0.033f;
		public Color lineErrorColor = Color.red;


		#region Unity Functions
		void Awake()
        {
			ShowLabel = true;
        }
		
		void Start ()
		{
            
            currentTime = new StopWatch();
            // Pause may be called before Start; the new stopwatch then starts paused so that
            // request is kept.
            if (pauseRequestedExternally)
            {
                currentTime.Pause();
            }
            updateTimer = new StopWatch();
			
			rangeX = maxX - minX;
			attachedCam = GetComponent<Camera> ();
			resetData();
			
			if (renderType==0) {
				LR = gameObject.GetComponent<LineRenderer> ();
			} else if (renderType==1) {
				// The GL path needs the shared material that LineGraphGrid owns, so it is built
				// here if no grid has done it yet.
				if (LineGraphGrid.gridMaterial == null) { LineGraphGrid.CreateLineMaterial (); }
			}

			fontStyle = new GUIStyle ();
			fontStyle.font = LabelFont;
			fontStyle.normal.textColor = labelColor;

			
		}
		
		Camera attachedCam;
		public ILinkProperty linkProp;
		StopWatch updateTimer;
		ILinkProperty _errorLinkProp;
        public ILinkProperty errorLinkProp
        {
            get { return _errorLinkProp; }
            set { _errorLinkProp = value;
                // Setting an error property hides the line until Render reads a non-negative
                // NonRangedResult from it; clearing it shows the line again.
                lineIsShown = _errorLinkProp == null;
            }
        }
		int lastTransformedDataIndex = 0;
		bool lineIsShown = true;
		void Update () {
			// Sampling waits at least updateInterval between samples and stops while paused.
			// Without a linkProp or a result the sample value is 0, and a positive ranged error
			// result colours the segment with lineErrorColor.
			if (updateTimer.Time > updateInterval && !currentTime.IsPaused) {
				bool isError = false;
				if (errorLinkProp != null) {
					if (errorLinkProp.RangedResult != null) {
						isError = errorLinkProp.RangedResult.Value > 0;
					}
				}



				float input = linkProp != null && linkProp.RangedResult != null ? linkProp.RangedResult.Value : 0;


				add(new Vector2(currentTime.Time, input), isError);
				// Starts updateTimer again so the next sample waits another interval.
				updateTimer.Start();
			}

			if (opacity!=targetOpacity) {
				opacity = Calc.TargetOpacity (opacity, targetOpacity);
			}
			

			// LineRenderer path: only kept points become vertices, each moved from screen pixels
			// to a world position on the near clip plane.
			if (renderType==0) {
				int vertexCount = 0;
				for (int i = 0; i < dataIndex; i++) {
					if (data[i].transformedValue != null) {
						vertexCount++;
					}
				}
				LR.SetVertexCount(vertexCount);
				int vertex = 0;
				for (int i = 0; i < dataIndex; i++) {
					Vector2? calcedPoint = data[i].transformedValue;
					if (calcedPoint != null) {
						Vector3 worldPoint = attachedCam.ScreenToWorldPoint(new Vector3 (calcedPoint.Value.x, calcedPoint.Value.y, attachedCam.nearClipPlane));
						LR.SetPosition(vertex, worldPoint); //sets the next kept vertex
						vertex++;
					}
				}
			}
		}

		public void resetData() {

            // Sizes the buffer to hold one full window of samples plus ten spare slots,
            // overwriting any maxPoints set in the inspector. Example: minX 0, maxX 120, interval
            // 0.033 gives 3636.36, rounded up to 3637, plus 10, so 3647 slots.
            maxPoints = Mathf.CeilToInt((maxX - minX) / updateInterval) + 10;
            data = new DataSample[maxPoints];
			dataIndex = 0;
			lastTransformedDataIndex = 0;

            
            if (currentTime!=null)
            {
                // The stopwatch restarts from zero but keeps its paused state.
                bool wasPaused = currentTime.IsPaused;
                currentTime.Start();
                if (wasPaused)
                {
                    currentTime.Pause();
                }
            }
            

			// Asks Render to clear the camera's target texture once, so old lines are removed.
			clearScreen = true;
		}

		public void LayoutAll() {
			for (int i = 0; i < dataIndex; i++) {
				TransformDataPoint(i);
			}
		}

		/// <summary>
		/// Maps a sample into [0,1] on both axes, clamps it, then squeezes y into the middle
		/// vertScale of the rect. With vertScale 0.7 a y of 1 becomes 0.85 and 0 becomes 0.15. The
		/// result is then scaled into graphRect pixels.
		/// </summary>
		void TransformDataPoint(int index) {
			Vector2 newValue = data[index].originalValue;

			if (!preRangedY) {
				newValue.y = (newValue.y-minY) / (maxY-minY);
			}
			if (!preRangedX) {
				newValue.x = (newValue.x-minX) / (maxX-minX);
			}

			newValue.x = Mathf.Clamp01(newValue.x);
			newValue.y = Mathf.Clamp01(newValue.y);

			newValue.y = newValue.y * vertScale + (1f - vertScale) / 2f;
			// Kept so ApplyOffset can move points later without going back to the original values.
			data[index].rangedValue = new Vector2(newValue.x, newValue.y); //Needed if the size changes
		




			//Expand the value such that it's between the top left and lower right corners of the rect
			newValue.x = graphRect.x + newValue.x * graphRect.width;
			newValue.y = graphRect.y + newValue.y * graphRect.height;





			// The first sample is always kept, so lastTransformedDataIndex always points at a
			// non-null transformedValue.
			if (index==0) {
				data[index].transformedValue = newValue; //If its the first value , it doesn't have a prior to check
				lastTransformedDataIndex = index;
			} else {
				Vector2 lastNewValue = data[lastTransformedDataIndex].transformedValue.Value;
				// Decimation: a point is kept only if it moved at least one pixel on either axis
				// from the last kept point. Example: a 1000 px wide rect showing 120 s moves about
				// 8.33 px per second, so about 0.275 px per 0.033 s sample. On a flat line roughly
				// every fourth sample is kept.
				if (Mathf.Abs(newValue.x-lastNewValue.x) >= 1 || Mathf.Abs(newValue.y-lastNewValue.y) >= 1) { //If the value is different enough, store it
					data[index].transformedValue = newValue;
					lastTransformedDataIndex = index;
				} else {
					data[index].transformedValue = null;
				}
			}
		}

		/// <summary>
		/// Draws the kept points as one triangle strip. Each segment adds four vertices: both ends
		/// plus the thickened partners from CalcClippedThickSegment. Each segment is coloured by
		/// its starting sample.
		/// </summary>
		void RenderThickLine() {
			GL.Begin(GL.TRIANGLE_STRIP);
			float thickness = lineThickness;

			bool isFirst = true;

			DataSample? lastDataPoint = null;
			for (int i = 0; i < dataIndex; i++) {
				Vector2? calcedPoint = data[i].transformedValue;
				if (calcedPoint != null) {
					if (lastDataPoint == null) {
						lastDataPoint = data[i];
					} else {
						Vector3 from = (Vector3)lastDataPoint.Value.transformedValue.Value; //As Vector3
						Vector3 to = (Vector3)calcedPoint.Value; //As Vector 3
						
						if (isFirst) {
							GL.End();
							GL.Begin(GL.TRIANGLE_STRIP);
							
							Vector3 from2 = from;
							Vector3 to2 = to;
							CalcClippedThickSegment(graphRect, ref from, out from2, ref to, out to2, thickness);
							GL.Color (lastDataPoint.Value.color);
							GL.Vertex (from2);
							GL.Vertex (from);
							GL.Vertex (to2);
							GL.Vertex (to);
							
							isFirst = false;
						} else {
							Vector3 from2 = from;
							Vector3 to2 = to;
							CalcClippedThickSegment(graphRect, ref from, out from2, ref to, out to2, thickness);
							GL.Color (lastDataPoint.Value.color);
							GL.Vertex (from2);
							GL.Vertex (from);
							GL.Vertex (to2);
							GL.Vertex (to);
						}
						
						lastDataPoint = data[i];
					}
				}
			}
			GL.End();
		}
		
		/// <summary>
		/// Appends one sample. When x passes the window, the window restarts at x with the same
		/// width and the buffer is cleared. When the buffer is full it is also cleared. Example:
		/// with width 120 and window 0 to 120, a sample at x 120.5 gives a window of 120.5 to 240.5
		/// and becomes the first point.
		/// </summary>
		void add(Vector2 vec, bool isError) {
			if (!preRangedX) { //Do recentering
				if (vec.x > maxX) {
					minX = vec.x;
					maxX = minX + rangeX;
					resetData();
				}
			}
			
			if (dataIndex+1 >= maxPoints) {
				resetData();
			}

			if (vec.x > maxX || vec.x < minX) {
				// This local shadows the field and holds the current window width.
				float preRangedX = maxX - minX;
				minX = vec.x;
				maxX = minX + preRangedX;
				
				
				resetData();
			}


			// After a reset the first sample sets the window start, unless x values are already in
			// [0,1].
			if (!preRangedX && dataIndex == 0) { //The first value sets the minX / maxX
				minX = vec.x;
				maxX = minX + rangeX;
			}




			data [dataIndex].originalValue = vec;
			data [dataIndex].color = (isError ? lineErrorColor : lineColor);
			if (ContentColor != null) {
				// ContentColor tints each sample's colour by component-wise multiplication.
				data [dataIndex].color *= ContentColor.Value;
			}

			TransformDataPoint(dataIndex);


			dataIndex++;
		}

		public bool SkipOnPostRender { get; set; } = false;
		void OnPostRender () {
			if (SkipOnPostRender) { return; }
			Render();
		}

		public void Render() {
			// Clears colour and depth to transparent black once after resetData, only when drawing
			// into a render texture.
			if (clearScreen && attachedCam != null && attachedCam.targetTexture != null) {
				clearScreen = false;

				GL.Clear(true, true, new Color(0,0,0,0));
			}

			if (errorLinkProp != null) {
				if (errorLinkProp.NonRangedResult != null) {
					lineIsShown = errorLinkProp.NonRangedResult.Value >= 0;
				}
			}

			// The pixel matrix makes x and y equal screen pixels, matching transformedValue. At
			// least two samples are needed to form a segment.
			if (renderType==1 && dataIndex>1 && lineIsShown) {
				LineGraphGrid.gridMaterial.SetPass(0);
				GL.PushMatrix();
				GL.LoadPixelMatrix();

				if (lineThickness > 1) {
					RenderThickLine();
				} else {
					DataSample? lastDataPoint = null;
					GL.Begin(GL.LINES);
						

					for (int i = 0; i < dataIndex; i++) {
						Vector2? calcedPoint = data[i].transformedValue;
						if (calcedPoint != null) {
							if (lastDataPoint == null) {
								lastDataPoint = data[i];
							} else {
								// GL.LINES takes vertex pairs; each pair joins the previous kept
								// point to this one, in the previous point's colour.
								GL.Color (lastDataPoint.Value.color);
								GL.Vertex3 (lastDataPoint.Value.transformedValue.Value.x, lastDataPoint.Value.transformedValue.Value.y, 0);
								GL.Vertex3 (calcedPoint.Value.x, calcedPoint.Value.y, 0);
								
								lastDataPoint = data[i];
							}
						}
					}
					GL.End();
				}
				
				GL.PopMatrix();
			}
		}
		
		public bool SkipOnGUI { get; set; } = false;
		public bool RenderToCameraTargetTexture { get; set; }

		RenderTexture previousActiveTexture;
		/// <summary>
		/// Only Repaint events draw, so RenderTexture.active is redirected only then;
		/// EndRenderTextureGUI restores it in the same kind of event.
		/// </summary>
		void BeginRenderTextureGUI (RenderTexture targetTexture) {
			if (Event.current.type == EventType.Repaint) {
				previousActiveTexture = RenderTexture.active;
				
				if (targetTexture != null) {
					RenderTexture.active = targetTexture;
				}
			}
		}
		void EndRenderTextureGUI() {
			if (Event.current.type== EventType.Repaint) { RenderTexture.active = previousActiveTexture; }
		}

		void OnGUI () {
			if (SkipOnGUI) { return; }
			DrawGUI();
		}
		public bool ShowLabel { get; set; }
		public void DrawGUI() {
			// When RenderToCameraTargetTexture is set, the label is drawn into the camera's render
			// texture instead of the screen.
			RenderTexture targetTexture = RenderToCameraTargetTexture ? attachedCam.targetTexture : null;
			if (targetTexture != null) {
				BeginRenderTextureGUI (targetTexture);
			}
			
			// GUI y runs down from the top, so the rect is flipped first; label coordinates below
			// are relative to the group.
			Rect correctedRect = RectToGUI (graphRect);
			global::UnityEngine.GUI.BeginGroup(correctedRect);
			
			fontStyle.normal.textColor = labelColor;
			string label = linkProp != null ? linkProp.Label : string.Empty;
			// A non-empty externalLabelText overrides the linked property's label.
			if (!string.IsNullOrEmpty (externalLabelText)) {
				label = externalLabelText;
			}
			Vector2 desiredDim = fontStyle.CalcSize (new GUIContent (label));
			// The label box is padded by half a line height and is at least 100 by 20 pixels.
			desiredDim.x = Mathf.Max (desiredDim.x + fontStyle.lineHeight/2, 100);
			desiredDim.y = Mathf.Max (desiredDim.y + fontStyle.lineHeight/2, 20);


			if (ContentColor!=null) {
				global::UnityEngine.GUI.color = ContentColor.Value;
			}


			if (ShowLabel) {
				if (labelBackground != null) {
					global::UnityEngine.GUI.DrawTexture (new Rect (0, 0, desiredDim.x, desiredDim.y), labelBackground); //Visible area
				}

				global::UnityEngine.GUI.Label (new Rect (0, 0, desiredDim.x, desiredDim.y), label, fontStyle.Internal); //Visible area
			}
			global::UnityEngine.GUI.EndGroup ();

			if (opacity != 1) {
				// Fades by drawing opacityCover on top with alpha 1 - opacity; opacity 0.25 gives
				// a cover at alpha 0.75.
				global::UnityEngine.GUI.color = new Color (1f, 1f, 1f, 1 - opacity);
				global::UnityEngine.GUI.DrawTexture (correctedRect, opacityCover);
			}

			if (targetTexture != null) {
				EndRenderTextureGUI();
			}
		}

		public Texture opacityCover;

        /// <summary>
        /// Set only by Pause and Resume, so disabling and re-enabling the component does not undo a
        /// pause made by a caller.
        /// </summary>
        bool pauseRequestedExternally = false;
        public void Pause()
        {
            pauseRequestedExternally = true;
            DoPause();
        }

        /// <summary>
        /// Automatically pauses the currentTime, but doesn't alter the external flag
        /// </summary>
        bool DoPause()
        {
            bool success = false;
            if (currentTime!=null && !currentTime.IsPaused)
            {
                success = true;
                currentTime.Pause();
            }

            return success;
        }

        public void Resume()
        {
            pauseRequestedExternally = false;
            // A disabled component stays paused; OnEnable resumes it later.
            if (enabled)
            {
                DoResume();
            }

        }

        /// <summary>
        /// Automatically resumes the currentTime, but doesn't alter the external flag
        /// </summary>
        bool DoResume()
        {
            bool success = false;
            if (currentTime!=null && currentTime.IsPaused)
            {
                success = true;
                currentTime.Resume();
            }

            return success;
        }


        void OnDisable()
        {
            DoPause();
        }

        void OnEnable()
        {
            if (!pauseRequestedExternally)
            {
                DoResume();
            }
        }

        /// <summary>
        /// Moves the graph by offset pixels and rebuilds kept points from their ranged values;
        /// points dropped as under one pixel stay dropped.
        /// </summary>
        public void ApplyOffset(Vec2 offset)
        {
            graphRect.x += offset.x;
            graphRect.y += offset.y;

            for (int i = 0; i < dataIndex; i++)
            {
                Vector2? calcedPoint = data[i].transformedValue;
                if (calcedPoint != null)
                {
                    data[i].transformedValue = new Vector2(graphRect.x + data[i].rangedValue.x * graphRect.width, graphRect.y +data[i].rangedValue.y * graphRect.height);
                }
            }

            

            
        }
        int? screenHeight;
        /// <summary>
        /// A positive value overrides Screen.height; zero or a negative value falls back to
        /// Screen.height.
        /// </summary>
        public int ScreenHeight { get => screenHeight.GetValueOrDefault(Screen.height); set {
                if (value > 0)
                {
                    screenHeight = value;
                }
                else
                {
                    screenHeight = null;
                }
            } }

        /// <summary>
        /// Example: ScreenHeight 1080 and a rect at y 100 with height 150 give GUI y 1080 - 100 -
        /// 150 = 830.
        /// </summary>
        Rect RectToGUI(Rect screenRect)
        {
            screenRect.y = ScreenHeight - screenRect.y - screenRect.height;
            return screenRect;
        }
        
        private bool clearScreen=false;
        #endregion



        /// <summary>
        /// Fills pointFrom2 and pointTo2 with Calc.CalcThickSegment, then clamps all four points
        /// inside rect so a thick line never draws past the graph edges.
        /// </summary>
        public static void CalcClippedThickSegment (Rect rect, ref Vec3 pointFrom, out Vec3 pointFrom2, ref Vec3 pointTo, out Vec3 pointTo2, float thickness){
			Calc.CalcThickSegment(ref pointFrom, out pointFrom2, ref pointTo, out pointTo2, thickness);
			
			//Clamp to the rectangle
			if (pointFrom.x < rect.x) {
				pointFrom.x = rect.x;
			}
			if (pointFrom.y < rect.y) {
				pointFrom.y = rect.y;
			}
			if (pointFrom.x > rect.x+rect.width) {
				pointFrom.x = rect.x+rect.width;
			}
			if (pointFrom.y > rect.y+rect.height) {
				pointFrom.y = rect.y+rect.height;
			}
			
			if (pointFrom2.x < rect.x) {
				pointFrom2.x = rect.x;
			}
			if (pointFrom2.y < rect.y) {
				pointFrom2.y = rect.y;
			}
			if (pointFrom2.x > rect.x+rect.width) {
				pointFrom2.x = rect.x+rect.width;
			}
			if (pointFrom2.y > rect.y+rect.height) {
				pointFrom2.y = rect.y+rect.height;
			}
			
			if (pointTo.x < rect.x) {
				pointTo.x = rect.x;
			}
			if (pointTo.y < rect.y) {
				pointTo.y = rect.y;
			}
			if (pointTo.x > rect.x+rect.width) {
				pointTo.x = rect.x+rect.width;
			}
			if (pointTo.y > rect.y+rect.height) {
				pointTo.y = rect.y+rect.height;
			}
			
			if (pointTo2.x < rect.x) {
				pointTo2.x = rect.x;
			}
			if (pointTo2.y < rect.y) {
				pointTo2.y = rect.y;
			}
			if (pointTo2.x > rect.x+rect.width) {
				pointTo2.x = rect.x+rect.width;
			}
			if (pointTo2.y > rect.y+rect.height) {
				pointTo2.y = rect.y+rect.height;
			}
		}
	}
}
