/*
 * Plots one scalar series as a scrolling line over a fixed-width time window, either sampled live
 * from ServerData or read from a recorded session through a playback provider. Every sample goes
 * through SetPointData, which stores the raw time/value pair, a 0..1 normalised copy and a
 * pixel-space copy inside graphRect. The data array, dataIndex (how many samples to draw) and
 * lastDrawnPoint (drawn in place of the final sample) are shared by both modes and both renderers.
 * In live mode Update appends samples and resets the buffer when the window is passed or it fills.
 * In review mode FillPlaybackDataBuffer loads the window once and each position change only moves
 * dataIndex and interpolates lastDrawnPoint.
 */
using System;
using TeldeTix.Data;
using TeldeTix.Diagnostics;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;

using UnityEngine;
using Font = TeldeTix.UnityEngine.Font;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Line = TeldeTix.Math.Line;
using Range = TeldeTix.Math.Range;

[RequireComponent(typeof(Camera))]
public class LineGraph : MonoBehaviour
{

	/// <summary>
	/// 0 feeds the points to the attached LineRenderer in Update; 1 draws them with GL in
	/// OnPostRender.
	/// </summary>
	public int renderType = 1;

	/// <summary>
	/// Recomputed by resetData and FillPlaybackDataBuffer, so the inspector value is overwritten
	/// before any sample is stored.
	/// </summary>
	public int maxPoints = 1000;

	/// <summary>
	/// Pixel rectangle used directly under GL.LoadPixelMatrix; OnGUI converts it with
	/// Calc.RectToGUI before using it as a GUI group.
	/// </summary>
	public Rect graphRect = new Rect(0f, 100f, 1000f, 150f);

	/// <summary>
	/// When true, incoming y values are taken as already in 0..1 and only clamped; live values come
	/// from GetRangedProp and playback values from InverseLerp.
	/// </summary>
	public bool preRangedY = true;
	public float maxY = 1f;
	public float minY = 0f;

	/// <summary>
	/// When false, x is normalised against minX..maxX, and add may shift the window forward by
	/// rangeX.
	/// </summary>
	public bool preRangedX = false;
	public float maxX = 120f;
	public float minX = 0f;

	//terms to describe scaling of graph relative to viewport
	public float vertScale = 0.7f; //percentage of total vertical height that graph uses


	//controls rendering of the graph line
	public Color lineColor = new Color(1.0f, 0.5f, 0.0f, 0.55f);

	//label details
	public Color labelColor = new Color(0.247f, 0.247f, 0.247f, 0.77f);
	public Font labelFont;
	public Texture labelBackground;
	public bool doubleThick = true;

	public string labelText = "";
	public float labelSize = 50f;

	/// <summary>
	/// Only fetched in Start when renderType is 0.
	/// </summary>
	LineRenderer LR;

	/// <summary>
	/// Eased toward targetOpacity in Update; OnGUI covers the graph with opacityCover at alpha 1 -
	/// opacity.
	/// </summary>
	float opacity = 1f;
	public float targetOpacity = 1f;

	/// <summary>
	/// Window width captured once in Awake from the inspector minX/maxX; every later window shift
	/// keeps this width.
	/// </summary>
	float rangeX;

	/// <summary>
	/// originalValue is the raw (time, value) pair, rangedValue the clamped 0..1 position after
	/// vertScale, transformedValue the pixel position in graphRect.
	/// </summary>
	struct DataSample {
		public Vector2 originalValue;
		public Vector2 rangedValue;
		public Vector2 transformedValue;
		public Color color;
		public DataSample(Color _color) {
			color = _color;
			originalValue = new Vector2(0, 0);
			rangedValue = new Vector2(0, 0);
			transformedValue = new Vector2(0, 0);
		}
	}

	/// <summary>
	/// Live mode fills it from index 0 up to dataIndex; review mode holds the whole window, one
	/// slot per provider sample.
	/// </summary>
	DataSample[] data;
	/// <summary>
	/// Count of samples to draw; the sample at dataIndex - 1 is replaced by lastDrawnPoint when
	/// rendering.
	/// </summary>
	int dataIndex;

	public Texture opacityCover;
	GUIStyle fontStyle;
	Camera attachedCam;

	/// <summary>
	/// The timer must exist before resetData, which restarts it.
	/// </summary>
	private void Awake()
	{
		timer = new StopWatch();
		ShowLabel = true;
		rangeX = maxX - minX;
		resetData();
	}

	/// <summary>
	/// Review mode is defined by a provider being attached, not by the last Configure call made.
	/// </summary>
	public bool SessionReviewMode
	{
		get
		{
			return playbackDataProvider != null;
		}
	}

	//data to plot
	public ServerData.LinkProperty linkProp;

	/// <summary>
	/// Switches back to live sampling of linkProp, dropping any playback subscription; in live mode
	/// a call with the same pair of properties changes nothing.
	/// </summary>
	public void Configure(ServerData.LinkProperty linkProp, ServerData.LinkProperty errorLinkProp = ServerData.LinkProperty.MAX) {
		if (playbackDataProvider != null) {
			playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
			playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
			playbackDataProvider = null;
			playbackControl = null;
			playbackDataChannel = null;
			playbackErrorDataChannel = null;
			playbackDataBufferStartIndex = 0;
			playbackDataChannelMeasurementId = null;

			this.linkProp = linkProp;
			this.errorLinkProp = errorLinkProp;
			resetData();
			graphLineVisible = true;

			return;
		}

		// Skipping here keeps the collected live series instead of clearing it.
		if (linkProp == this.linkProp && errorLinkProp == this.errorLinkProp) {
			return;
		}
		graphLineVisible = true;

		this.linkProp = linkProp;
		this.errorLinkProp = errorLinkProp;
		resetData();
	}

	/// <summary>
	/// Attaches a recorded session; on any missing argument or unknown measurement it returns with
	/// an empty buffer and no provider, so the graph stays in live mode.
	/// </summary>
	public void Configure(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, string measurementId, string errorMeasurementId = null) {

		// Unsubscribe first so the old control no longer drives this graph after the switch.
		if (this.playbackControl != null) {
			this.playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
			this.playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
		}

		this.playbackDataProvider = null;
		this.playbackControl = null;
		playbackDataChannel = null;
		playbackErrorDataChannel = null;
		playbackDataBufferStartIndex = 0;
		playbackDataChannelMeasurementId = null;
		// MAX is the marker for no property, which also disables the error check in live Update.
		linkProp = ServerData.LinkProperty.MAX;
		errorLinkProp = ServerData.LinkProperty.MAX;

		maxPoints = 0;
		data = Array.Empty<DataSample>();
		dataIndex = 0;

		// Restarts the timer at zero while keeping an existing pause.
		timer.Start(0);
		if (paused) {
			timer.Pause();
		}

		lastDrawnPoint = default;

		graphLineVisible = true;

		if (playbackDataProvider == null || playbackControl == null || String.IsNullOrEmpty(measurementId)) {
			return;
		}

		IScalarDataChannel dataChannel = playbackDataProvider.GetScalarDataChannel(measurementId);
		if (dataChannel == null) {
			return;
		}

		this.playbackDataProvider = playbackDataProvider;
		this.playbackControl = playbackControl;
		this.playbackDataChannel = dataChannel;
		playbackErrorDataChannel = !String.IsNullOrEmpty(errorMeasurementId) ? playbackDataProvider.GetScalarDataChannel(errorMeasurementId) : null;
		playbackDataChannelMeasurementId = measurementId;
		if (this.playbackControl.IsPlaybackPaused) {
			timer.Pause();
		}

		// Aligns the first window with the first recorded timestamp, keeping the width captured in
		// Awake.
		minX = 0;
		if (this.playbackDataProvider.TimeStamps.Count > 0) {
			minX = this.playbackDataProvider.TimeStamps[0];
		}
		maxX = minX + rangeX;

		// The buffer must exist before the forced position change indexes into it, and the
		// subscription comes last so no event arrives before the graph is set up.
		FillPlaybackDataBuffer();
		OnPlaybackPositionChange(this.playbackControl.PlaybackPosition, true);

		this.playbackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
		this.playbackControl.PauseStateChanged += OnPlaybackPauseStateChange;
	}

	/// <summary>
	/// Loads the provider samples covering minX..maxX into data, keeping one sample past each edge
	/// when available, so playbackDataBufferStartIndex + i is the provider index of data[i].
	/// </summary>
	private void FillPlaybackDataBuffer() {

		if (playbackDataProvider.TimeStamps.Count == 0) {
			playbackDataBufferStartIndex = 0;
			maxPoints = 0;
			data = Array.Empty<DataSample>();
			return;
		}

		// Any window that starts after the last timestamp or ends before the first leaves an empty
		// buffer.
		IndexRange bufferRange = IndexRange.Empty;
		IndexRange xRange = playbackDataProvider.GetIndexRange(minX);

		if (xRange.IsEmpty || xRange.IsRightUnbounded) {
			playbackDataBufferStartIndex = 0;
			maxPoints = 0;
			data = Array.Empty<DataSample>();
			return;
		}

		// A bounded left side means Start lies at or before minX and is kept so the line can be
		// cut exactly at the left edge.
		bufferRange.Start = !xRange.IsLeftUnbounded ? xRange.Start : xRange.End; //skip the first one if this one is from old data

		xRange = playbackDataProvider.GetIndexRange(maxX);

		if (xRange.IsEmpty || xRange.IsLeftUnbounded) {
			playbackDataBufferStartIndex = 0;
			maxPoints = 0;
			data = Array.Empty<DataSample>();
			return;
		}

		// With timestamps 0,1,2,3,4 and a window 1.5..3.5 this keeps indices 1..4, so maxPoints is
		// 4 and both edge samples get interpolated onto the edges.
		bufferRange.End = !xRange.IsRightUnbounded ? xRange.End : xRange.Start; //replace the last one with the first one if the second one is from outside of the range

		maxPoints = bufferRange.End - bufferRange.Start + 1;
		if (data == null || data.Length != maxPoints) {
			data = new DataSample[maxPoints];
		}

		playbackDataBufferStartIndex = bufferRange.Start;

		// Measurement range used to turn raw values into 0..1 with InverseLerp.
		Range space = playbackDataProvider.GetMeasurementRange(playbackDataChannelMeasurementId);
		for (int i = bufferRange.Start; i <= bufferRange.End; ++i) {

			// A sample is coloured as an error when the error channel has a value greater than
			// zero at the same index.
			bool isError = false;
			if (playbackErrorDataChannel != null) {
				float errorT;
				DataChannelValue error = playbackErrorDataChannel.GetValue(i, out errorT);
				isError = error.IsSet && error.Get(0) > 0;
			}

			float t;
			DataChannelValue value = playbackDataChannel.GetValue(i, out t);
			// A sample left of the window is replaced by the line to the next sample evaluated at
			// minX; with no usable neighbour it becomes a transparent point.
			if (t < minX) {
				if (value.IsSet && i != bufferRange.End) {
					float nextT;
					DataChannelValue nextValue = playbackDataChannel.GetValue(i + 1, out nextT);
					if (nextValue.IsSet) {
						Line offLeftScreenLine = new Line(new Vector2(t, value.Get(0.0f)), new Vector2(nextT, nextValue.Get(0.0f)));
						float offLeftScreenValue = offLeftScreenLine[minX];
						//clamp the value to on-screen-left
						PutPoint(i - bufferRange.Start, new Vector2(minX, space.InverseLerp(offLeftScreenValue)), isError ? lineErrorColor : lineColor);
					} else {
						//out of range, no data
						PutPoint(i - bufferRange.Start, new Vector2(minX, 0), Color.clear);
					}
				} else {
					//out of range, no data
					PutPoint(i - bufferRange.Start, new Vector2(minX, 0), Color.clear);
				}
			} else if (t > maxX) {
				// Mirror of the left edge: the line from the previous sample is evaluated at maxX.
				if (value.IsSet && i != bufferRange.Start) {
					float prevT;
					DataChannelValue prevValue = playbackDataChannel.GetValue(i - 1, out prevT);
					if (prevValue.IsSet) {
						Line offRightScreenLine = new Line(new Vector2(prevT, prevValue.Get(0.0f)), new Vector2(t, value.Get(0.0f)));
						float offRightScreenValue = offRightScreenLine[maxX];
						//clamp the value to on-screen-right
						PutPoint(i - bufferRange.Start, new Vector2(maxX, space.InverseLerp(offRightScreenValue)), isError ? lineErrorColor : lineColor);
					} else {
						//out of range, no data
						PutPoint(i - bufferRange.Start, new Vector2(maxX, 0), Color.clear);
					}
				} else {
					//out of range, no data
					PutPoint(i - bufferRange.Start, new Vector2(maxX, 0), Color.clear);
				}
			} else if (value.IsSet) {
				// Missing values inside the window become transparent points at y 0 so indices
				// stay aligned with the provider.
				PutPoint(i - bufferRange.Start, new Vector2(t, space.InverseLerp(value.Get(0.0f))), isError ? lineErrorColor : lineColor);
			} else {
				//no data, clamp to zero
				PutPoint(i - bufferRange.Start, new Vector2(t, 0), Color.clear);
			}
		}
	}

	/// <summary>
	/// Builds the font style once so OnGUI does no per-frame allocation.
	/// </summary>
	void Start()
	{
		//set up a default font and assess some colors
		labelFont = Calc.DefaultFontProvider.GetFont(13);

		if (renderType == 0) {
			LR = gameObject.GetComponent<LineRenderer>();
			attachedCam = gameObject.GetComponent<Camera>();
		}
		else if (renderType == 1 && LineGraphGrid.gridMaterial == null) {
			// The GL material is static and shared, so it is created only by the first graph that
			// needs it.
			LineGraphGrid.CreateLineMaterial();
		}

		//layout the font style -> because we construct a guistyle only once, avoid runtime alloc
		fontStyle = new GUIStyle();
		fontStyle.font = labelFont;
		fontStyle.normal.textColor = labelColor;
	}

	//update the clients linkData time vars and update linkData
	float updateTimer = 0;

	/// <summary>
	/// Seconds between live samples; also sets the buffer size in resetData.
	/// </summary>
	public float updateInterval = 0.033f;
	public ServerData.LinkProperty errorLinkProp = ServerData.LinkProperty.MAX;
	public Color lineErrorColor = Color.red;

	/// <summary>
	/// Holds the graph time: the x of each live sample and the playback position in review mode.
	/// </summary>
	StopWatch timer;

	//update the linegraph for a new frame; should be called once per frame. The linegraph relies on the linkdata logged in the server
	protected virtual void Update()
	{
		// In review mode the running timer drives the position, and the forced call recomputes the
		// drawn points even when the time has not moved.
		if (playbackDataProvider != null) {
			if (!IsPaused) {
				OnPlaybackPositionChange(timer.Time, true);
			}
		} else {

			updateTimer += Time.deltaTime;

			bool isError = false;
			graphLineVisible = true;

			// With an error property set, a ranged value above zero marks the sample as an error
			// and a negative raw value hides the line.
			if (errorLinkProp != ServerData.LinkProperty.MAX) {
				isError = ServerData.GetRangedProp(errorLinkProp) > 0;
				graphLineVisible = ServerData.GetNonRangedProp(errorLinkProp) >= 0.0f;
			}

			//stop the data collection if paused
			if (updateTimer > updateInterval && !IsPaused)
			{
				// Samples are taken only after more than updateInterval has passed, and the
				// counter restarts at zero, so leftover time is dropped.
				if (ServerData.HasPropValue(linkProp))
				{
					add(new Vector2(timer.Time,
						ServerData.GetRangedProp(linkProp)), isError);
				}

				updateTimer = 0;
			}
		}

		if (opacity != targetOpacity) {
			opacity = Calc.TargetOpacity(opacity, targetOpacity);
		}

		// Screen-space points are pushed to the LineRenderer at the near clip plane of the
		// attached camera.
		if (renderType == 0)
		{
			LR.SetVertexCount(dataIndex);
			for (int i = 0; i < dataIndex; i++)
			{
				Vector3 nPoint = attachedCam.ScreenToWorldPoint(new Vector3(data[i].transformedValue.x, data[i].transformedValue.y, attachedCam.nearClipPlane));
				LR.SetPosition(i, nPoint); //show the position of data partway along the path							
			}
		}
	}

	public bool IsEmpty
	{
		get
		{
			return data == null || data.Length == 0;
		}
	}

	/// <summary>
	/// Live-mode buffer clear, sized for a full window plus slack; 120 s at 0.033 s gives
	/// ceil(3636.4) + 10 = 3647 slots.
	/// </summary>
	public void resetData()
	{
		if (playbackDataProvider != null) {
			Debug.LogError("resetData method not supported in session review mode");
			return;
		}

		maxPoints = Mathf.CeilToInt((maxX - minX) / updateInterval) + 10;
		// Reallocates only when the size changes, so repeated resets reuse the array.
		if (data == null || data.Length != maxPoints) {
			data = new DataSample[maxPoints];
		}
		dataIndex = 0;

		// The timer restarts at zero, so later live samples are timed from this reset.
		timer.Start(0);
		if (paused) {
			timer.Pause();
		}

		lastDrawnPoint = default;
	}

	//recalculates location of all data based on the graphRect
	public void LayoutAll()
	{
		// After graphRect moves, recomputes pixel positions from the stored 0..1 values without
		// re-normalising.
		int count = playbackDataProvider != null ? data.Length : dataIndex;
		for (int i = 0; i < count; i++)
		{
			var tVec2 = data[i].rangedValue;
			tVec2.x = graphRect.x + tVec2.x * graphRect.width;
			tVec2.y = graphRect.y + tVec2.y * graphRect.height;

			data[i].transformedValue = tVec2;
		}

		// lastDrawnPoint is a copy, not a reference into data, so it needs its own update.
		if (dataIndex != 0) {
			var tVec2 = lastDrawnPoint.rangedValue;
			tVec2.x = graphRect.x + tVec2.x * graphRect.width;
			tVec2.y = graphRect.y + tVec2.y * graphRect.height;

			lastDrawnPoint.transformedValue = tVec2;
		}
	}

	/// <summary>
	/// Appends a live sample after three checks in order: shift the window forward by rangeX when x
	/// passes maxX, clear when the buffer is nearly full, and restart the window at x when it still
	/// falls outside.
	/// </summary>
	void add(Vector2 vec, bool isError)
	{
		if (!preRangedX && vec.x > maxX) //if we need to update graphs bound min/maxX
		{
			minX += rangeX;
			maxX += rangeX;
			resetData();
		}

		// Clearing one slot early keeps dataIndex inside the array.
		if (dataIndex + 1 >= maxPoints)
		{
			resetData();
		}

		if (vec.x > maxX || vec.x < minX)
		{
			//maintain the time series as an ever increasing sample of time
			float currRange = maxX - minX;

			minX = vec.x;
			maxX = minX + currRange;

			resetData();
		}

		PutPoint(dataIndex, vec, isError ? lineErrorColor : lineColor);
		// The newest sample is also the endpoint the renderers use for the last segment.
		lastDrawnPoint = data[dataIndex];

		dataIndex++;
	}

	//stores a raw datapoint on the graph fixing the scale parameters to the graphs max and min
	void SetPointData(ref DataSample ds, Vector2 vec, Color color)
	{
		// The raw pair is kept so playback interpolation can work on real times and values.
		ds.originalValue = vec;
		ds.color = color;

		if (!preRangedY) //optimization to avoid doing operation twice for most cases
			vec.y = (vec.y - minY) / (maxY - minY);

		if (!preRangedX) //i.e. from 0 to 1 rather then 1 to 100
			vec.x = (vec.x - minX) / (maxX - minX);

		// Clamping pins out-of-window samples to the edges instead of drawing outside the
		// rectangle.
		vec.x = Mathf.Clamp01(vec.x); //clamp from 0 to 1 to kill any previous indices outside of the new range; deactivate during time series update
		vec.y = Mathf.Clamp01(vec.y);

		// Centres the line vertically; with vertScale 0.7, y 0 maps to 0.15 and y 1 to 0.85.
		vec.y = (vec.y * vertScale) + (1.0f - vertScale) / 2.0f;

		ds.rangedValue = vec;

		// With the default rect (0,100,1000,150), a ranged point (0.5, 0.5) lands at pixel (500,
		// 175).
		vec.x = graphRect.x + vec.x * graphRect.width;
		vec.y = graphRect.y + vec.y * graphRect.height;

		ds.transformedValue = vec;
	}

	void PutPoint(int dataIndex, Vector2 vec, Color color)
	{
		SetPointData(ref data[dataIndex], vec, color);
	}

	/// <summary>
	/// Draws the series as one triangle strip of quads, two vertices per segment end, each quad in
	/// the colour of its starting sample.
	/// </summary>
	void RenderThickLine()
	{
		if (dataIndex < 2) {
			return;
		}

		GL.Begin(GL.TRIANGLE_STRIP);
		float halfThickness = 2f;

		// data1 only advances when a segment is drawn, so skipped short segments merge into the
		// next one.
		var data1 = data[0];
		for (int i = 1; i <= dataIndex - 1; i++) {
			// The final segment always ends at lastDrawnPoint and is never skipped, so the line
			// reaches the current position.
			var data2 = i == dataIndex - 1 ? lastDrawnPoint : data[i];

			//skip too small segments
			if (i < dataIndex - 1 &&
				Mathf.Abs(data2.transformedValue.x - data1.transformedValue.x) < 1 &&
				Mathf.Abs(data2.transformedValue.y - data1.transformedValue.y) < 1) {
				continue;
			}

			var start = (Vector3)data1.transformedValue;
			var end = (Vector3)data2.transformedValue;
			var outStart = start;
			var outEnd = end;
			// start and end go in by ref and the outer vertices come back through outStart and
			// outEnd, offset by halfThickness within graphRect.
			TeldeTix.LineGraph.CalcClippedThickSegment(graphRect,
				ref start, out outStart,
				ref end, out outEnd,
				halfThickness);

			GL.Color(data1.color);
			GL.Vertex(outStart);
			GL.Vertex(start);
			GL.Vertex(outEnd);
			GL.Vertex(end);

			data1 = data2;
		}
		GL.End();
	}

	/// <summary>
	/// Drawn after the camera renders, using pixel coordinates so transformedValue values map
	/// straight to the screen.
	/// </summary>
	void OnPostRender()
	{
		if (renderType == 1 && dataIndex > 1 && graphLineVisible)
		{
			LineGraphGrid.gridMaterial.SetPass(0);
			GL.PushMatrix();
			// Load the identity matrix to set up a 2D orthogonal projection.
			GL.LoadPixelMatrix();

			if (doubleThick) {
				RenderThickLine();
			} else {
				// Thin mode pairs consecutive samples as separate line segments, ending the last
				// pair at lastDrawnPoint.
				GL.Begin(GL.LINES);
				for (int i = 0; i < dataIndex - 1; i++) {
					GL.Color(data[i].color);
					GL.Vertex3(data[i].transformedValue.x, data[i].transformedValue.y, 0);
					if (i + 1 < dataIndex - 1) {
						GL.Vertex3(data[i + 1].transformedValue.x, data[i + 1].transformedValue.y, 0);
					} else {
						GL.Vertex3(lastDrawnPoint.transformedValue.x, lastDrawnPoint.transformedValue.y, 0);
					}
				}
				GL.End();
			}

			GL.PopMatrix();
		}
	}

	/// <summary>
	/// When set, overrides GUI.depth so this label can be ordered against other GUI.
	/// </summary>
	public int? GUIDepth { get; set; }
	public bool ShowLabel { get; set; }

	void OnGUI()
	{
		if (GUIDepth != null) {
			GUI.depth = GUIDepth.Value;
		}

		var rect = Calc.RectToGUI(graphRect);
		GUI.BeginGroup(rect);

		fontStyle.normal.textColor = labelColor;

		// The label box gets half a line height of padding and is at least 100 by 20 pixels.
		Vector2 labelSize = fontStyle.CalcSize(new GUIContent(labelText));
		labelSize.x = Mathf.Max(labelSize.x + fontStyle.lineHeight / 2, 100f);
		labelSize.y = Mathf.Max(labelSize.y + fontStyle.lineHeight / 2, 20f);

		if (ShowLabel) {
			if (labelBackground != null) {
				GUI.DrawTexture(new Rect(0, 0, labelSize.x, labelSize.y), labelBackground);
			}

			GUI.Label(new Rect(0, 0, labelSize.x, labelSize.y), labelText, fontStyle.Internal);
		}

		GUI.EndGroup();

		// The cover is drawn outside the group, over the whole graph rectangle.
		if (opacity != 1) {
			GUI.color = new Color(1, 1, 1, 1 - opacity);
			if (opacityCover != null)
				GUI.DrawTexture(rect, opacityCover);
		}
	}

	/// <summary>
	/// Local pause only; IsPaused also counts a paused playback control.
	/// </summary>
	protected bool paused = false;

	//pause the data collection and time increment; graph continues to animate
	public bool Pause()
	{
		// Returns true only when the call changed the pause state.
		var paused = false;
		if (!this.paused) {
			this.paused = true;
			timer?.Pause();
			paused = true;
		}

		return paused;
	}

	/// <summary>
	/// Returns true only when the call changed the pause state; the timer restarts only if playback
	/// is not paused in review mode or the component is enabled in live mode.
	/// </summary>
	public bool Resume()
	{
		var paused = false;
		if (this.paused) {
			this.paused = false;
			if (playbackControl != null) {
				if (!playbackControl.IsPlaybackPaused) {
					timer?.Resume();
				}
			}
			else if (enabled) {
				timer?.Resume();
			}
			paused = true;
		}

		return paused;
	}

	ISessionPlaybackDataProvider playbackDataProvider;
	ISessionPlaybackControl playbackControl;
	IScalarDataChannel playbackDataChannel;
	IScalarDataChannel playbackErrorDataChannel;
	/// <summary>
	/// Provider index of data[0], used to turn provider indices into buffer indices.
	/// </summary>
	int playbackDataBufferStartIndex;
	string playbackDataChannelMeasurementId;

	/// <summary>
	/// Endpoint of the drawn line: a stored sample, or in review mode a point interpolated at the
	/// current time.
	/// </summary>
	DataSample lastDrawnPoint;

	/// <summary>
	/// Recomputes what is drawn for timer.Time in review mode, hiding the line until a sample at or
	/// before that time is found.
	/// </summary>
	void OnPlaybackPositionChange() {

		graphLineVisible = false;

		if (timer.Time < minX || timer.Time > maxX) {
			//shift window if timestamp became out of range
			float min = minX % rangeX;
			// Moves the window in whole steps of rangeX keeping its phase; with rangeX 120, minX 5
			// and time 300, minX becomes 5 + 2·120 = 245 and maxX 365.
			minX = min + Mathf.Floor((timer.Time - min) / rangeX) * rangeX;
			maxX = minX + rangeX;
			FillPlaybackDataBuffer();
		}

		if (data.Length == 0) {
			dataIndex = 0;
			lastDrawnPoint = default;
			return;
		}

		// A left-unbounded range means the time is before the first sample, so nothing is drawn.
		IndexRange dataRange = playbackDataProvider.GetIndexRange(timer.Time);
		if (dataRange.IsEmpty || dataRange.IsLeftUnbounded) {
			dataIndex = 0;
			lastDrawnPoint = default;
		} else if (dataRange.IsRightUnbounded) {
			dataIndex = data.Length;
			lastDrawnPoint = data[data.Length - 1];
		} else if (dataRange.Start == dataRange.End) {
			// An exact hit on a sample draws up to and including it.
			dataIndex = dataRange.Start - playbackDataBufferStartIndex + 1;
			lastDrawnPoint = data[dataIndex - 1];
		} else {
			//draw interpolated sample
			lastDrawnPoint = default;
			// Between two samples, the current point is interpolated from their raw values, and
			// dataIndex includes the End sample so lastDrawnPoint replaces it during drawing.
			Line line = new Line(data[dataRange.Start - playbackDataBufferStartIndex].originalValue, data[dataRange.End - playbackDataBufferStartIndex].originalValue);
			float value = line[timer.Time];
			SetPointData(ref lastDrawnPoint, new Vector2(timer.Time, value), data[dataRange.Start - playbackDataBufferStartIndex].color);
			dataIndex = dataRange.End - playbackDataBufferStartIndex + 1;
		}

		// The error channel sample at Start decides visibility: a negative value hides the line.
		if (!dataRange.IsEmpty && !dataRange.IsLeftUnbounded) {
			graphLineVisible = true;
			if (playbackErrorDataChannel != null) {
				float errorT;
				DataChannelValue error = playbackErrorDataChannel.GetValue(dataRange.Start, out errorT);
				if (error.IsSet) {
					graphLineVisible = error.Get(0) >= 0;
				}
			}
		}
	}

	public bool GraphLineVisible { get { return graphLineVisible; } }

	private bool graphLineVisible = true;

	/// <summary>
	/// In live mode the timer runs only while the component is enabled and not locally paused.
	/// </summary>
	private void OnEnable()
	{
		//start the timer if we're already in play mode
		if (playbackDataProvider == null && !paused) {
			timer.Resume();
		}
	}

	private void OnDisable()
	{
		if (playbackDataProvider == null) {
			timer.Pause();
		}
	}

	private void OnDestroy()
	{
		if (playbackControl != null) {
			playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
			playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
		}
	}

	/// <summary>
	/// Clamps the requested time to the recorded timestamps, then restarts the timer there with its
	/// pause state kept and redraws; unforced calls are ignored when the time has not changed.
	/// </summary>
	void OnPlaybackPositionChange(float currentTime, bool force = false) {

		if (playbackDataProvider.TimeStamps.Count == 0) {
			return;
		}

		float rangeMin = playbackDataProvider.TimeStamps[0];
		if (currentTime < rangeMin) {
			currentTime = rangeMin;
		}

		float rangeMax = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
		if (currentTime > rangeMax) {
			currentTime = rangeMax;
		}

		if (force || !Mathf.Approximately(currentTime, timer.Time)) {
			bool isPaused = timer.IsPaused;
			timer.Start(currentTime);
			if (isPaused) {
				timer.Pause();
			}
			OnPlaybackPositionChange();
		}
	}

	/// <summary>
	/// Handler for playback seek events; it is unforced, so an unchanged time does nothing.
	/// </summary>
	void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl) {
		OnPlaybackPositionChange(playbackControl.PlaybackPosition);
	}

	public bool IsPaused => paused || (playbackControl != null && playbackControl.IsPlaybackPaused);

	/// <summary>
	/// Makes the timer follow the playback pause, but a local pause still keeps it stopped on
	/// resume.
	/// </summary>
	void OnPlaybackPauseStateChange(ISessionPlaybackControl playbackControl) {
		if (playbackControl.IsPlaybackPaused) {
			timer.Pause();
		} else if (!paused) {
			timer.Resume();
		}
	}
}
