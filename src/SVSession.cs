using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TeldeTix;
using TeldeTix.Activation;
using static TeldeTix.Math;
using TeldeTix.SessionReview;
using UnityEngine;
using Range = TeldeTix.Math.Range;

public class SVSession
{
	public struct SessionMarker : IComparable<SessionMarker>
	{
		public enum MarkerState
		{
			None,
			Added,
			Removed
		}

		public string Name;

		public float TimeStamp;

		public float OriginalTimeStamp;

		public bool IsSubsession;

		public MarkerState State;

		public int CompareTo(SessionMarker other)
		{
			if (TimeStamp == other.TimeStamp)
			{
				OriginalTimeStamp.CompareTo(other.OriginalTimeStamp);
			}
			return TimeStamp.CompareTo(other.TimeStamp);
		}
	}

	public struct DataSample
	{
		public float value;

		public Color color;

		public DataSample(float _value, Color _color)
		{
			value = _value;
			color = _color;
		}

		public DataSample(float _value)
		{
			value = _value;
			color = Color.clear;
		}
	}

	private class EnumeratorWrapper1<T> : IEnumerator<T>, IDisposable, IEnumerator
	{
		private readonly IEnumerator<T> wrappedEnumerator;

		public T Current => wrappedEnumerator.Current;

		object IEnumerator.Current => wrappedEnumerator.Current;

		public EnumeratorWrapper1(IEnumerator<T> wrappedEnumerator)
		{
			this.wrappedEnumerator = wrappedEnumerator;
		}

		public bool MoveNext()
		{
			return wrappedEnumerator.MoveNext();
		}

		public void Reset()
		{
			wrappedEnumerator.Reset();
		}

		public void Dispose()
		{
			wrappedEnumerator.Dispose();
		}
	}

	private class EnumeratorWrapper2<T, U> : IEnumerator<U>, IDisposable, IEnumerator where T : U
	{
		private readonly IEnumerator<T> wrappedEnumerator;

		public U Current => wrappedEnumerator.Current;

		object IEnumerator.Current => wrappedEnumerator.Current;

		public EnumeratorWrapper2(IEnumerator<T> wrappedEnumerator)
		{
			this.wrappedEnumerator = wrappedEnumerator;
		}

		public bool MoveNext()
		{
			return wrappedEnumerator.MoveNext();
		}

		public void Reset()
		{
			wrappedEnumerator.Reset();
		}

		public void Dispose()
		{
			wrappedEnumerator.Dispose();
		}
	}

	private class ConcreteTrends : Trends
	{
		private readonly Dictionary<string, SessionTrend> trends = new Dictionary<string, SessionTrend>();

		/// <summary>
		/// A missing trend id gives null instead of throwing.
		/// </summary>
		public override SessionTrend? this[string trendId]
		{
			get
			{
				if (trends.TryGetValue(trendId, out var trend))
				{
					return trend;
				}
				return null;
			}
		}

		public override int Count => trends.Count;

		public override IEnumerator<SessionTrend> GetEnumerator()
		{
			return new EnumeratorWrapper1<SessionTrend>(trends.Values.GetEnumerator());
		}

		/// <summary>
		/// The exception is rethrown with the duplicate id in its message. Callers here catch
		/// ArgumentException and only log it.
		/// </summary>
		public void Add(SessionTrend trend)
		{
			try
			{
				trends.Add(trend.ID, trend);
			}
			catch (ArgumentException)
			{
				throw new ArgumentException("Trend " + trend.ID + " already exists");
			}
		}
	}

	private class ConcreteSpectrumBars : SpectrumBars
	{
		private readonly DefaultSpectrumBarComparer barComparer = new DefaultSpectrumBarComparer();

		private readonly List<SpectrumBar> bars = new List<SpectrumBar>();

		public override SpectrumBar this[int barIndex]
		{
			get
			{
				if (barIndex < 0 || barIndex >= bars.Count)
				{
					throw new IndexOutOfRangeException();
				}
				return bars[barIndex];
			}
		}

		public void Add(SpectrumBar bar)
		{
			// The list is kept sorted by the bar comparer, so the indexer can binary-search it. An
			// equal frequency is rejected instead of inserted.
			int index = bars.BinarySearch(bar, barComparer);
			if (index >= 0)
			{
				string prefix = "Duplicate frequency ";
				SpectrumBar spectrumBar = bars[index];
				throw new ArgumentException(prefix + spectrumBar.Frequency + " detected");
			}
			bars.Insert(~index, bar);
		}

		/// <summary>
		/// This returns the bar with exactly this frequency, or otherwise the first bar above it,
		/// or null when every bar lies lower.
		/// </summary>
		public override SpectrumBar? this[LowerBoundFrequency freq]
		{
			get
			{
				SpectrumBar item = new SpectrumBar
				{
					Frequency = (float)freq
				};
				int index = bars.BinarySearch(item, barComparer);
				if (index >= 0)
				{
					return bars[index];
				}
				if (~index < bars.Count)
				{
					return bars[~index];
				}
				return null;
			}
		}

		public override int Count => bars.Count;

		public override IEnumerator<SpectrumBar> GetEnumerator()
		{
			return new EnumeratorWrapper1<SpectrumBar>(bars.GetEnumerator());
		}
	}

	private class ConcreteSpectralMeasurementSegment : SpectralMeasurementSegment
	{
		public string id;

		public string name;

		public float startTime;

		public float endTime;

		public ConcreteTrends trends = new ConcreteTrends();

		public override string ID => id;

		public override string Name => name;

		public override float StartTime => startTime;

		public override float EndTime => endTime;

		public override Trends Trends => trends;
	}

	private class ConcreteSpectralMeasurementSegments : SpectralMeasurementSegments
	{
		private List<ConcreteSpectralMeasurementSegment> segments = new List<ConcreteSpectralMeasurementSegment>();

		public override SpectralMeasurementSegment this[int index]
		{
			get
			{
				if (0 <= index && index < segments.Count)
				{
					return segments[index];
				}
				return null;
			}
		}

		public override int Count => segments.Count;

		public override IEnumerator<SpectralMeasurementSegment> GetEnumerator()
		{
			return new EnumeratorWrapper2<ConcreteSpectralMeasurementSegment, SpectralMeasurementSegment>(segments.GetEnumerator());
		}

		public void Add(ConcreteSpectralMeasurementSegment segment)
		{
			segments.Add(segment);
		}

		public void Clear()
		{
			segments.Clear();
		}
	}

	private class ConcreteSpectralMeasurement : SpectralMeasurement
	{
		protected string id;

		protected string name;

		protected readonly ConcreteSpectralMeasurementSegments segmentsPerMarker = new ConcreteSpectralMeasurementSegments();

		protected readonly ConcreteSpectralMeasurementSegments oneMinuteSegments = new ConcreteSpectralMeasurementSegments();

		protected readonly ConcreteSpectralMeasurementSegments twoMinuteSegments = new ConcreteSpectralMeasurementSegments();

		protected readonly ConcreteTrends trends = new ConcreteTrends();

		protected readonly ConcreteSpectrumBars bars = new ConcreteSpectrumBars();

		public override string ID => id;

		public override string Name => name;

		public override Trends Trends => trends;

		public override SpectrumBars SpectrumBars => bars;

		public override SpectralMeasurementSegments SegmentsPerMarker => segmentsPerMarker;

		public override SpectralMeasurementSegments OneMinuteSegments => oneMinuteSegments;

		public override SpectralMeasurementSegments TwoMinuteSegments => twoMinuteSegments;
	}

	/// <summary>
	/// The new members are hidden redeclarations that expose settable ID and Name and the concrete
	/// collections to the parser. Code holding the base type still sees the read-only overrides,
	/// which read the same fields.
	/// </summary>
	private sealed class FinalConcreteSpectralMeasurement : ConcreteSpectralMeasurement
	{
		public new string ID
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		public new string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public new ConcreteTrends Trends => trends;

		public new ConcreteSpectrumBars SpectrumBars => bars;

		public new ConcreteSpectralMeasurementSegments SegmentsPerMarker => segmentsPerMarker;

		public new ConcreteSpectralMeasurementSegments OneMinuteSegments => oneMinuteSegments;

		public new ConcreteSpectralMeasurementSegments TwoMinuteSegments => twoMinuteSegments;
	}

	private class ConcreteSpectralMeasurements : SpectralMeasurements
	{
		protected readonly Dictionary<string, FinalConcreteSpectralMeasurement> measurements = new Dictionary<string, FinalConcreteSpectralMeasurement>();

		public override SpectralMeasurement this[string measurementId]
		{
			get
			{
				if (measurements.TryGetValue(measurementId, out var measurement))
				{
					return measurement;
				}
				return null;
			}
		}

		public override int Count => measurements.Count;

		public override IEnumerator<SpectralMeasurement> GetEnumerator()
		{
			return new EnumeratorWrapper2<FinalConcreteSpectralMeasurement, SpectralMeasurement>(measurements.Values.GetEnumerator());
		}

		public void Add(FinalConcreteSpectralMeasurement measurement)
		{
			try
			{
				measurements.Add(measurement.ID, measurement);
			}
			catch (ArgumentException)
			{
				throw new ArgumentException("Measurement " + measurement.ID + " already exists");
			}
		}

		public void Clear()
		{
			measurements.Clear();
		}
	}

	private sealed class FinalConcreteSpectralMeasurements : ConcreteSpectralMeasurements
	{
		public new FinalConcreteSpectralMeasurement this[string measurementId]
		{
			get
			{
				if (measurements.TryGetValue(measurementId, out var measurement))
				{
					return measurement;
				}
				return null;
			}
		}
	}

	public struct ArtifactDataSection : IComparable<ArtifactDataSection>
	{
		public float StartTime;

		public float EndTime;

		public float Duration => EndTime - StartTime;

		public bool Contains(float timestamp)
		{
			if (StartTime <= timestamp)
			{
				return timestamp < EndTime;
			}
			return false;
		}

		public int CompareTo(ArtifactDataSection other)
		{
			if (StartTime == other.StartTime)
			{
				return EndTime.CompareTo(other.EndTime);
			}
			return StartTime.CompareTo(other.StartTime);
		}
	}

	public class MeasurementDataEnumerator : IEnumerator<MeasurementDataEnumerator.Data>, IDisposable, IEnumerator
	{
		public struct Data
		{
			public DataSample sample;

			public float timestamp;
		}

		private int position = -1;

		private Data? currentData;

		private List<float> timestamps;

		private List<DataSample> samples;

		private IEnumerable<ArtifactDataSection> artifactSections;

		private IEnumerator<ArtifactDataSection> currentArtifactSection;

		private float timeOffset;

		private int startPoint;

		private int endPoint;

		object IEnumerator.Current => Current;

		public Data Current
		{
			get
			{
				if (samples == null || position < startPoint || position >= Mathf.Min(endPoint, samples.Count))
				{
					throw new InvalidOperationException();
				}
				if (!currentData.HasValue)
				{
					// Data is built lazily and cached until the next MoveNext. The timestamp is
					// shifted left by the artifact time skipped so far, so charts show gaps closed
					// up.
					currentData = new Data
					{
						sample = samples[position],
						timestamp = timestamps[position] - timeOffset
					};
				}
				return currentData.Value;
			}
		}

		public MeasurementDataEnumerator(SVSession session, List<DataSample> samples, bool showArtifacts = false)
			: this(session, samples, default(Range), showArtifacts)
		{
		}

		public MeasurementDataEnumerator(SVSession session, List<DataSample> samples, Range timestampsRange, bool showArtifacts = false)
		{
			if (session != null)
			{
				timestamps = session.GetTimeStamps();
				this.samples = samples;
				// With showArtifacts set, no sections are tracked. All samples are then returned
				// and timeOffset stays 0.
				artifactSections = (showArtifacts ? null : session.ArtifactSections);
			}
			InitRange(timestampsRange);
			Reset();
		}

		/// <summary>
		/// This translates a range given in artifact-free time into sample indexes. timeOffset
		/// collects the duration of every artifact section that ends at or before the current raw
		/// timestamp.
		/// </summary>
		private void InitRange(Range timestampsRange)
		{
			startPoint = 0;
			endPoint = ((timestamps != null) ? timestamps.Count : 0);
			if (timestamps == null || timestampsRange.Type == RangeType.Empty)
			{
				return;
			}
			InitArtifactsEnumerator();
			// Min and Max may arrive in either order. A default Range is expected to be Unlimited,
			// which keeps the full span.
			float min = Mathf.Min(timestampsRange.Min, timestampsRange.Max);
			float max = Mathf.Max(timestampsRange.Min, timestampsRange.Max);
			position = 0;
			int lastValidPosition = 0;
			while (position < timestamps.Count)
			{
				float timestamp = timestamps[position];
				while (currentArtifactSection != null && currentArtifactSection.Current.EndTime <= timestamp)
				{
					timeOffset += currentArtifactSection.Current.Duration;
					if (!currentArtifactSection.MoveNext())
					{
						currentArtifactSection = null;
					}
				}
				// The start test compares the shifted time with min. For example, with timestamps
				// 0..5 and an artifact [1,3), the offset becomes 2 at raw 3, and raw 4 is the
				// first value where 4-2 >= 2.
				if (timestamp - timeOffset >= min)
				{
					break;
				}
				// Only samples outside the current artifact count as a fallback start. In the
				// example above, that is index 3, the last one before min.
				if (currentArtifactSection == null || currentArtifactSection.Current.StartTime > timestamp)
				{
					lastValidPosition = position;
				}
				position++;
			}
			// Unlike the test above, this one uses the raw timestamp. When the first reached
			// sample lies past min, the range starts one valid sample earlier, so a chart line can
			// enter from the left edge.
			if (position < timestamps.Count && timestamps[position] > min)
			{
				startPoint = lastValidPosition;
			}
			else
			{
				startPoint = position;
			}
			while (position < timestamps.Count)
			{
				float timestamp = timestamps[position];
				while (currentArtifactSection != null && currentArtifactSection.Current.EndTime <= timestamp)
				{
					timeOffset += currentArtifactSection.Current.Duration;
					if (!currentArtifactSection.MoveNext())
					{
						currentArtifactSection = null;
					}
				}
				if (timestamp - timeOffset >= max)
				{
					break;
				}
				position++;
			}
			// endPoint includes the first sample at or past max, for the same reason of drawing up
			// to the edge. It is capped at the sample count.
			endPoint = Mathf.Min(timestamps.Count, position + 1);
		}

		/// <summary>
		/// Each call skips samples that fall inside an artifact section. The artifact enumerator
		/// only moves forward, so timestamps must not decrease.
		/// </summary>
		public bool MoveNext()
		{
			currentData = null;
			position++;
			while (position < endPoint)
			{
				float timestamp = timestamps[position];
				while (currentArtifactSection != null && currentArtifactSection.Current.EndTime <= timestamp)
				{
					timeOffset += currentArtifactSection.Current.Duration;
					if (!currentArtifactSection.MoveNext())
					{
						currentArtifactSection = null;
					}
				}
				if (currentArtifactSection == null || timestamp < currentArtifactSection.Current.StartTime)
				{
					break;
				}
				position++;
			}
			if (samples != null)
			{
				// The samples list may be shorter than timestamps. Enumeration stops at whichever
				// ends first, and a missing samples list yields nothing.
				return position < Mathf.Min(endPoint, samples.Count);
			}
			return false;
		}

		public void Reset()
		{
			// Reset restarts from startPoint with a fresh artifact enumerator and zero offset. It
			// does not run InitRange again, so the range boundaries are reused.
			position = startPoint - 1;
			timeOffset = 0f;
			InitArtifactsEnumerator();
		}

		private void InitArtifactsEnumerator()
		{
			if (artifactSections != null)
			{
				currentArtifactSection = artifactSections.GetEnumerator();
				if (!currentArtifactSection.MoveNext())
				{
					currentArtifactSection = null;
				}
			}
			else
			{
				currentArtifactSection = null;
			}
		}

		public void Dispose()
		{
		}
	}

	public class MeasurementData : IEnumerable<MeasurementDataEnumerator.Data>, IEnumerable
	{
		private SVSession session;

		private bool showArtifacts;

		private Range timestampsRange;

		private List<DataSample> samples;

		public MeasurementData(SVSession session, bool showArtifacts = false)
			: this(session, default(Range), showArtifacts)
		{
		}

		public MeasurementData(SVSession session, Range timestampsRange, bool showArtifacts = false)
		{
			this.session = session;
			this.showArtifacts = showArtifacts;
			this.timestampsRange = timestampsRange;
		}

		public void SetSamples(List<DataSample> samples)
		{
			this.samples = samples;
		}

		public IEnumerator<MeasurementDataEnumerator.Data> GetEnumerator()
		{
			return new MeasurementDataEnumerator(session, samples, timestampsRange, showArtifacts);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	private class DifficultyLevelComparer : IComparer<DifficultyLevel>
	{
		public int Compare(DifficultyLevel x, DifficultyLevel y)
		{
			// NaN time stamps sort after every real value and equal each other. This lets untimed
			// levels collect at the end of the list without breaking BinarySearch.
			if (float.IsNaN(x.timeStamp))
			{
				if (float.IsNaN(y.timeStamp))
				{
					return 0;
				}
				return 1;
			}
			if (float.IsNaN(y.timeStamp))
			{
				if (float.IsNaN(x.timeStamp))
				{
					return 0;
				}
				return -1;
			}
			if (x.timeStamp < y.timeStamp)
			{
				return -1;
			}
			if (x.timeStamp > y.timeStamp)
			{
				return 1;
			}
			return 0;
		}
	}

	private struct ParsedSessionMeasurement
	{
		public string ErrorMeasurementId { get; set; }

		public List<DataSample> Data { get; set; }
	}

	private struct DifficultyLevel
	{
		public float timeStamp;

		public string name;
	}

	public struct ScalarMeasurement
	{
		public string ID;

		public string Name;

		public bool IsPercent;

		public List<DataSample> RawData;

		public ArrayList Trends;

		public bool Reverse;

		public string Units;

		public string ShortUnits;

		public bool ArbitraryUnits;
	}

	private struct SessionFeedback
	{
		public string type;

		public string name;
	}

	public static SVSession currentSession = null;

	private string m_Description = "";

	private string m_UserName = "";

	private string m_Date = "";

	private string m_Duration = "";

	private string m_SessionType = "";

	private string m_SessionSubType = "";

	private string m_FullPath = "";

	private readonly HashSet<string> m_Devices = new HashSet<string>();

	private HashSet<string> m_Games = new HashSet<string>();

	private readonly List<SessionFeedback> m_Feedbacks = new List<SessionFeedback>();

	private List<SessionMarker> m_Markers = new List<SessionMarker>();

	private List<float> m_TimeStamps = new List<float>();

	private SortedList<string, ScalarMeasurement> m_Measurements = new SortedList<string, ScalarMeasurement>();

	private readonly List<DifficultyLevel> m_DifficultyLevels = new List<DifficultyLevel>();

	private string m_DifficultyLevelsString = "";

	private readonly FinalConcreteSpectralMeasurements spectralMeasurements = new FinalConcreteSpectralMeasurements();

	private SessionTrend nullTrend;

	private bool m_TimeX = true;

	private List<ArtifactDataSection> m_ArtifactSections = new List<ArtifactDataSection>();

	private float m_AllArtifactsDuration;

	private static readonly DifficultyLevelComparer difficultyLevelComparer = new DifficultyLevelComparer();

	private static readonly Color movementErrorColor = new Color(0.824f, 0.176f, 0.176f, 1f);

	public string PrimaryFeedback
	{
		get
		{
			if (m_Feedbacks.Count == 0)
			{
				return null;
			}
			return m_Feedbacks[0].type;
		}
	}

	public string FullPath => m_FullPath;

	/// <summary>
	/// nullTrend is the fallback for GetTrendValue. Its empty id and zero value are set once here.
	/// </summary>
	public SVSession()
	{
		Reset();
		nullTrend.ID = "";
		nullTrend.Name = "";
		nullTrend.Value = 0f;
	}

	/// <summary>
	/// Parsing adds to the current state instead of replacing it. Call Reset first to load a
	/// different session into the same object.
	/// </summary>
	public bool ParseXML(string theSession, string fullPath)
	{
		XmlDocument xmlDocument = new XmlDocument();
		try
		{
			xmlDocument.LoadXml(theSession);
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			return false;
		}
		if (xmlDocument.DocumentElement == null)
		{
			return false;
		}
		return ParseXML(xmlDocument.DocumentElement, fullPath);
	}

	public bool ParseXML(XmlElement rootElement, string fullPath)
	{
		if (rootElement == null)
		{
			return false;
		}
		XmlNode xmlNode = rootElement.SelectSingleNode("Data");
		if (xmlNode == null)
		{
			return false;
		}
		m_FullPath = fullPath ?? "";
		XmlAttribute attribute = rootElement.Attributes["Description"];
		if (attribute != null)
		{
			m_Description = attribute.Value ?? "";
		}
		attribute = rootElement.Attributes["UserName"];
		if (attribute != null)
		{
			m_UserName = attribute.Value ?? "";
		}
		attribute = rootElement.Attributes["Date"];
		if (attribute != null)
		{
			m_Date = attribute.Value ?? "";
		}
		attribute = rootElement.Attributes["Duration"];
		if (attribute != null)
		{
			m_Duration = attribute.Value ?? "";
		}
		attribute = rootElement.Attributes["SessionType"];
		if (attribute != null)
		{
			m_SessionType = attribute.Value ?? "";
		}
		attribute = rootElement.Attributes["SessionSubType"];
		if (attribute != null)
		{
			m_SessionSubType = attribute.Value ?? "";
		}
		xmlNode = rootElement.SelectSingleNode("Devices");
		if (xmlNode != null)
		{
			foreach (XmlNode deviceNode in xmlNode.ChildNodes)
			{
				if (deviceNode.Attributes["Name"] != null)
				{
					m_Devices.Add(deviceNode.Attributes["Name"].Value);
				}
			}
		}
		xmlNode = rootElement.SelectSingleNode("Games");
		if (xmlNode != null)
		{
			foreach (XmlNode gameNode in xmlNode.ChildNodes)
			{
				if (gameNode.Attributes["Name"] != null)
				{
					m_Games.Add(gameNode.Attributes["Name"].Value);
				}
			}
		}
		xmlNode = rootElement.SelectSingleNode("Feedback");
		if (xmlNode != null)
		{
			foreach (XmlNode feedbackNode in xmlNode.ChildNodes)
			{
				SessionFeedback feedback = default(SessionFeedback);
				XmlAttribute nameAttribute = feedbackNode.Attributes["Name"];
				if (nameAttribute != null)
				{
					feedback.name = nameAttribute.Value;
				}
				XmlAttribute typeAttribute = feedbackNode.Attributes["Type"];
				if (typeAttribute != null)
				{
					feedback.type = typeAttribute.Value;
				}
				// A feedback with a type is de-duplicated by type, and one without a type by name.
				// An entry with neither is dropped. The first entry kept becomes PrimaryFeedback.
				if (!string.IsNullOrEmpty(feedback.type))
				{
					bool duplicateFound = false;
					for (int i = 0; i < m_Feedbacks.Count; i++)
					{
						if (m_Feedbacks[i].type == feedback.type)
						{
							duplicateFound = true;
							Debug.LogWarning("SVSession: multiple " + feedback.type + " feedbacks found");
							break;
						}
					}
					if (!duplicateFound)
					{
						m_Feedbacks.Add(feedback);
					}
				}
				else if (!string.IsNullOrEmpty(feedback.name))
				{
					bool duplicateFound = false;
					for (int j = 0; j < m_Feedbacks.Count; j++)
					{
						if (m_Feedbacks[j].name == feedback.name)
						{
							duplicateFound = true;
							Debug.LogWarning("SVSession: multiple \"" + feedback.name + "\" feedbacks found");
							break;
						}
					}
					if (!duplicateFound)
					{
						m_Feedbacks.Add(feedback);
					}
				}
			}
		}
		xmlNode = rootElement.SelectSingleNode("DifficultyLevels");
		if (xmlNode != null)
		{
			HashSet<string> levelNames = new HashSet<string>();
			foreach (XmlNode levelNode in xmlNode.ChildNodes)
			{
				XmlAttribute nameAttribute = levelNode.Attributes["Name"];
				if (nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value))
				{
					DifficultyLevel level = default(DifficultyLevel);
					level.name = nameAttribute.Value;
					level.timeStamp = float.NaN;
					XmlAttribute timeStampAttribute = levelNode.Attributes["TimeStamp"];
					if (timeStampAttribute != null && !string.IsNullOrEmpty(timeStampAttribute.Value) && !float.TryParse(timeStampAttribute.Value, out level.timeStamp))
					{
						level.timeStamp = float.NaN;
					}
					// Levels are appended while time stamps keep rising or are NaN, so NaN levels
					// end up after all timed ones. An earlier time stamp is inserted by binary
					// search instead.
					if (m_DifficultyLevels.Count == 0 || float.IsNaN(level.timeStamp) || (!float.IsNaN(m_DifficultyLevels[m_DifficultyLevels.Count - 1].timeStamp) && m_DifficultyLevels[m_DifficultyLevels.Count - 1].timeStamp <= level.timeStamp))
					{
						m_DifficultyLevels.Add(level);
					}
					else
					{
						int index = m_DifficultyLevels.BinarySearch(level, difficultyLevelComparer);
						if (index < 0)
						{
							m_DifficultyLevels.Insert(~index, level);
						}
						else
						{
							// On an exact time match the new level goes after every existing level
							// with the same time stamp, keeping file order among equals.
							for (index++; index < m_DifficultyLevels.Count && !float.IsNaN(m_DifficultyLevels[index].timeStamp) && !(m_DifficultyLevels[index].timeStamp > level.timeStamp); index++)
							{
							}
							m_DifficultyLevels.Insert(index, level);
						}
					}
					// The display string lists distinct names in HashSet enumeration order, which
					// need not match timeline order.
					levelNames.Add(level.name);
				}
			}
			StringBuilder stringBuilder = new StringBuilder();
			foreach (string levelName in levelNames)
			{
				if (stringBuilder.Length != 0)
				{
					stringBuilder.Append(", ");
				}
				stringBuilder.Append(levelName);
			}
			m_DifficultyLevelsString = stringBuilder.ToString() ?? "";
		}
		List<SessionMarker> subsessions = new List<SessionMarker>();
		xmlNode = rootElement.SelectSingleNode("Subsessions");
		if (xmlNode != null)
		{
			foreach (XmlNode subsessionNode in xmlNode.ChildNodes)
			{
				if (subsessionNode.Attributes["Name"] != null && subsessionNode.Attributes["StartTime"] != null)
				{
					SessionMarker subsession = default(SessionMarker);
					subsession.Name = subsessionNode.Attributes["Name"].Value;
					subsession.TimeStamp = float.Parse(subsessionNode.Attributes["StartTime"].Value);
					subsession.IsSubsession = true;
					subsessions.Add(subsession);
				}
			}
			subsessions = SortMarkers(subsessions).ToList();
		}
		xmlNode = rootElement.SelectSingleNode("Markers");
		if (xmlNode != null)
		{
			// Subsessions that no marker claims are dropped here. Only subsessions whose start
			// time and name match a marker reach m_Markers.
			ParseMarkers(xmlNode, subsessions);
		}
		xmlNode = rootElement.SelectSingleNode("TimeStamps");
		if (xmlNode != null)
		{
			string timeStampList = xmlNode.Attributes["List"].Value;
			XmlAttribute separatorAttribute = xmlNode.Attributes["Separator"];
			// Timestamps are parsed only into an empty list. The second ParseList call passes null
			// just to count values, so that a conflicting non-empty list is reported instead of
			// appended.
			if (m_TimeStamps.Count == 0)
			{
				svCommon.ParseList(m_TimeStamps, separatorAttribute.Value[0], timeStampList);
			}
			else if (svCommon.ParseList(null, separatorAttribute.Value[0], timeStampList) > 0)
			{
				Debug.LogError("Cannot merge timestamps");
			}
		}
		// This runs after markers and before artifact sections. Artifact times are not shifted, so
		// they are expected to already be relative to the first timestamp.
		NormalizeTimeStampsToZeroStart();
		xmlNode = rootElement.SelectSingleNode("DataArtifacts");
		if (xmlNode != null)
		{
			foreach (XmlNode artifactNode in xmlNode.ChildNodes)
			{
				if (artifactNode.Attributes["StartTime"] != null && artifactNode.Attributes["EndTime"] != null)
				{
					ArtifactDataSection section = default(ArtifactDataSection);
					section.StartTime = float.Parse(artifactNode.Attributes["StartTime"].Value);
					section.EndTime = float.Parse(artifactNode.Attributes["EndTime"].Value);
					m_ArtifactSections.Add(section);
					// The total is the sum of section durations with no merging. Overlapping
					// sections are counted twice in GetFixedDuration.
					m_AllArtifactsDuration += section.Duration;
				}
			}
			// MeasurementDataEnumerator walks artifact sections in order alongside the timestamps,
			// so they must be sorted by start time.
			m_ArtifactSections.Sort();
		}
		// Each of these ids starts with no data. The first scalar measurement with a listed id
		// fills its slot, so later duplicates cannot replace it.
		Dictionary<string, List<DataSample>> errorMeasurements = new Dictionary<string, List<DataSample>>
		{
			{ "WDZ41", null },
			{ "WDBVPERROR", null },
			{ "WDZ41_D2", null },
			{ "WDBVPERROR_D2", null }
		};
		// Each listed measurement is tied to an error measurement. After all data is read, every
		// sample index where the error series is above zero is recoloured with movementErrorColor.
		Dictionary<string, ParsedSessionMeasurement> parsedMeasurements = new Dictionary<string, ParsedSessionMeasurement>
		{
			{
				"WDHRVLFP",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41"
				}
			},
			{
				"WDHRS",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41"
				}
			},
			{
				"WDHRVLFPRANGED",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41"
				}
			},
			{
				"WDHRVLFPRAW",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41"
				}
			},
			{
				"HR_HF_TO_OTHER_RATIO_MANUAL_RANGED",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41"
				}
			},
			{
				"WDZ28",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR"
				}
			},
			{
				"WDBVPRANGEP",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR"
				}
			},
			{
				"WDBVP",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR"
				}
			},
			{
				"WDZ17",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR"
				}
			},
			{
				"WDHRVLFP_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41_D2"
				}
			},
			{
				"WDHRS_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41_D2"
				}
			},
			{
				"WDHRVLFPRANGED_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41_D2"
				}
			},
			{
				"WDHRVLFPRAW_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDZ41_D2"
				}
			},
			{
				"WDZ28_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR_D2"
				}
			},
			{
				"WDBVPRANGEP_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR_D2"
				}
			},
			{
				"WDBVP_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR_D2"
				}
			},
			{
				"WDZ17_D2",
				new ParsedSessionMeasurement
				{
					ErrorMeasurementId = "WDBVPERROR_D2"
				}
			}
		};
		xmlNode = rootElement.SelectSingleNode("Data");
		if (xmlNode != null)
		{
			foreach (XmlNode measurementNode in xmlNode.ChildNodes)
			{
				ScalarMeasurement scalar = default(ScalarMeasurement);
				FinalConcreteSpectralMeasurement measurement = null;
				XmlAttribute spectralAttribute = measurementNode.Attributes["IsSpectral"];
				if (spectralAttribute != null && spectralAttribute.Value == "1")
				{
					// Scalar and spectral measurements are kept in separate tables. The same
					// element name can therefore exist once as each kind, and only a second one of
					// the same kind is rejected.
					if (spectralMeasurements[measurementNode.Name] != null)
					{
						Debug.LogError("Spectral measurement " + measurementNode.Name + " already exists");
						continue;
					}
					measurement = new FinalConcreteSpectralMeasurement();
				}
				else
				{
					if (m_Measurements.ContainsKey(measurementNode.Name))
					{
						Debug.LogError("Scalar measurement " + measurementNode.Name + " already exists");
						continue;
					}
					scalar = default(ScalarMeasurement);
				}
				if (measurement == null)
				{
					scalar.ID = measurementNode.Name;
					scalar.Name = measurementNode.Attributes["Name"].Value;
					// IsPercent is parsed as a short and converted, so any non-zero number means
					// true.
					scalar.IsPercent = measurementNode.Attributes["IsPercent"] != null && Convert.ToBoolean(short.Parse(measurementNode.Attributes["IsPercent"].Value));
					XmlAttribute unitsAttribute = measurementNode.Attributes["Units"];
					if (unitsAttribute != null)
					{
						scalar.Units = unitsAttribute.Value;
						// A Units attribute that is present but empty marks arbitrary units, which
						// also disables the WDSCL multiplier.
						scalar.ArbitraryUnits = scalar.Units.Length == 0;
						XmlAttribute shortUnitsAttribute = measurementNode.Attributes["ShortUnits"];
						if (shortUnitsAttribute != null)
						{
							scalar.ShortUnits = shortUnitsAttribute.Value;
						}
						else
						{
							scalar.ShortUnits = "";
						}
					}
					else
					{
						scalar.Units = "";
						scalar.ShortUnits = "";
						scalar.ArbitraryUnits = false;
					}
					int reverse = 0;
					XmlAttribute reverseAttribute = measurementNode.Attributes["Reverse"];
					// An unparsable Reverse value is logged and treated as 0, meaning not
					// reversed.
					if (reverseAttribute != null && !string.IsNullOrEmpty(reverseAttribute.Value) && !int.TryParse(reverseAttribute.Value, out reverse))
					{
						Debug.LogError("Invalid Reverse attribute value: " + reverseAttribute.Value);
					}
					scalar.Reverse = reverse > 0;
					scalar.RawData = new List<DataSample>();
				}
				else
				{
					measurement.ID = measurementNode.Name;
					measurement.Name = measurementNode.Attributes["Name"].Value;
				}
				XmlNode dataNode = measurementNode.SelectSingleNode("RawData");
				string rawList = dataNode.Attributes["List"].Value;
				List<float> rawData = new List<float>();
				try
				{
					svCommon.ParseList(rawData, dataNode.Attributes["Separator"].Value[0], rawList);
				}
				catch (OverflowException ex)
				{
					Debug.LogWarning("Error parsing raw data for " + measurementNode.Name);
					rawData = null;
					Debug.LogException(ex);
				}
				catch (FormatException ex2)
				{
					Debug.LogWarning("Error parsing raw data for " + measurementNode.Name);
					rawData = null;
					Debug.LogException(ex2);
				}
				if (rawData == null)
				{
					continue;
				}
				float valueMultiplier = 1f;
				// A multiplier is applied only to WDSCL and only when its units are not arbitrary.
				// Here scalar.ID is null for spectral measurements, so they always keep a
				// multiplier of 1.
				if (scalar.ID == "WDSCL" && !scalar.ArbitraryUnits)
				{
					valueMultiplier = SVClient.SkinConductanceValueMultiplier;
				}
				if (measurement == null)
				{
					for (int k = 0; k < rawData.Count; k++)
					{
						scalar.RawData.Add(new DataSample(rawData[k] * valueMultiplier));
					}
					scalar.Trends = new ArrayList();
				}
				else
				{
					// Spectral raw data is a flat list of frequency and amplitude pairs, for
					// example "8,2.5,9,3.1" gives two bars. An odd count skips the whole
					// measurement before anything is added.
					if (rawData.Count % 2 != 0)
					{
						Debug.LogWarning(measurementNode.Name + " rawData.Count is not twofold");
						continue;
					}
					for (int k = 0; k < rawData.Count; k += 2)
					{
						try
						{
							SpectrumBar bar = new SpectrumBar
							{
								Frequency = rawData[k],
								Amplitude = rawData[k + 1]
							};
							// A bar whose frequency is already present throws and is logged, and
							// the other bars are still kept.
							measurement.SpectrumBars.Add(bar);
						}
						catch (ArgumentException ex)
						{
							Debug.LogWarning(ex.Message);
						}
					}
				}
				dataNode = measurementNode.SelectSingleNode("Trends");
				if (measurement == null)
				{
					ParseTrends(dataNode, scalar.Trends, valueMultiplier);
				}
				else
				{
					ParseTrends(dataNode, measurement.Trends);
				}
				if (measurement != null)
				{
					dataNode = measurementNode.SelectSingleNode("Segments");
					if (dataNode != null)
					{
						foreach (XmlNode segmentNode in dataNode.ChildNodes)
						{
							ConcreteSpectralMeasurementSegment segment = new ConcreteSpectralMeasurementSegment();
							// A segment's ID and display name both come from its Name attribute.
							// Start or end times that cannot be parsed stay 0.
							segment.id = segment.name = segmentNode.Attributes["Name"].Value;
							float startTime = 0f;
							if (float.TryParse(segmentNode.Attributes["StartTime"].Value, out startTime))
							{
								segment.startTime = startTime;
							}
							float endTime = 0f;
							if (float.TryParse(segmentNode.Attributes["EndTime"].Value, out endTime))
							{
								segment.endTime = endTime;
							}
							XmlNode trendsNode = segmentNode.SelectSingleNode("Trends");
							ParseTrends(trendsNode, segment.trends);
							string segmentType = segmentNode.Attributes["Type"].Value;
							if (segmentType == "OneMinuteSegment")
							{
								measurement.OneMinuteSegments.Add(segment);
							}
							else if (segmentType == "TwoMinuteSegment")
							{
								measurement.TwoMinuteSegments.Add(segment);
							}
							else if (segmentType == "SegmentPerMarker" || string.IsNullOrEmpty(segmentType))
							{
								measurement.SegmentsPerMarker.Add(segment);
							}
						}
					}
				}
				if (measurement == null)
				{
					if (errorMeasurements.TryGetValue(scalar.ID, out var errorData) && errorData == null)
					{
						errorMeasurements[scalar.ID] = scalar.RawData;
					}
					if (parsedMeasurements.TryGetValue(scalar.ID, out var parsed) && parsed.Data == null)
					{
						// Data refers to the same list that goes into m_Measurements, so the
						// recolouring below shows up in the stored scalar measurement. The struct
						// is written back because TryGetValue returned a copy.
						parsed.Data = scalar.RawData;
						parsedMeasurements[scalar.ID] = parsed;
					}
					m_Measurements.Add(scalar.ID, scalar);
				}
				else
				{
					try
					{
						spectralMeasurements.Add(measurement);
					}
					catch (ArgumentException ex)
					{
						Debug.LogWarning(ex.Message);
					}
				}
			}
		}
		// Keys are copied to a new list because the loop reads the dictionary while the Data lists
		// it holds are changed in place.
		foreach (string measurementId in new List<string>(parsedMeasurements.Keys))
		{
			ParsedSessionMeasurement parsed = parsedMeasurements[measurementId];
			if (parsed.Data == null)
			{
				continue;
			}
			if (errorMeasurements.TryGetValue(parsed.ErrorMeasurementId, out var errorData) && errorData != null)
			{
				for (int i = 0; i < errorData.Count; i++)
				{
					// A positive error value marks the same index in the tied series. Indexes past
					// the end of the tied series are skipped, so series of different lengths do
					// not throw. The samples are structs, so each one is read, recoloured and
					// stored back.
					if (!(errorData[i].value <= 0f) && i < parsed.Data.Count)
					{
						DataSample sample = parsed.Data[i];
						sample.color = movementErrorColor;
						parsed.Data[i] = sample;
					}
				}
			}
		}
		return true;
	}

	private void ParseMarkers(XmlNode m_Elem, List<SessionMarker> subSessions)
	{
		foreach (XmlNode markerNode in m_Elem.ChildNodes)
		{
			if (markerNode.Attributes["Name"] != null && markerNode.Attributes["TimeStamp"] != null)
			{
				SessionMarker marker = default(SessionMarker);
				marker.Name = markerNode.Attributes["Name"].Value;
				marker.TimeStamp = marker.OriginalTimeStamp = float.Parse(markerNode.Attributes["TimeStamp"].Value);
				marker.IsSubsession = false;
				marker.State = SessionMarker.MarkerState.None;
				if (markerNode.Attributes["State"] != null && !string.IsNullOrEmpty(markerNode.Attributes["State"].Value))
				{
					try
					{
						marker.State = (SessionMarker.MarkerState)Enum.Parse(typeof(SessionMarker.MarkerState), markerNode.Attributes["State"].Value, ignoreCase: true);
					}
					catch (ArgumentException ex)
					{
						Debug.LogWarning("Can't parse marker state " + markerNode.Attributes["State"].Value + ": " + ex.Message);
					}
				}
				// OriginalTimeStamp falls back to TimeStamp when the attribute is absent. It is
				// copied onto adopted subsessions and onto markers flagged IsSubSession="1".
				float originalTimeStamp = ((markerNode.Attributes["OriginalTimeStamp"] != null) ? float.Parse(markerNode.Attributes["OriginalTimeStamp"].Value) : marker.TimeStamp);
				if (markerNode.Attributes["IsSubSession"] == null)
				{
					// The search key is this marker, compared by TimeStamp, so it finds a
					// subsession starting at the same time. The subsession list is sorted, so a
					// BinarySearch hit points at any one of possibly several subsessions with
					// equal start times.
					int index = subSessions.BinarySearch(marker);
					while (index >= 0)
					{
						SessionMarker subsession = subSessions[index];
						bool matched = false;
						// The subsession name must appear in the marker name as a whole ";
						// "-delimited item. For example, marker "A; Sub1; B" with subsession
						// "Sub1" finds position 3. The two characters before it and the two after
						// it are "; ", so it matches.
						int position = marker.Name.IndexOf(subsession.Name);
						while (position >= 0)
						{
							matched = true;
							// hasPrefix needs position > 1, so a name found at index 1 is treated
							// as having no prefix. hasSuffix likewise needs at least two
							// characters after the name.
							bool hasPrefix = position > 1;
							bool hasSuffix = position + subsession.Name.Length < marker.Name.Length - 1;
							if (matched && hasPrefix)
							{
								matched = marker.Name[position - 2] == ';' && marker.Name[position - 1] == ' ';
							}
							if (matched && hasSuffix)
							{
								matched = marker.Name[position + subsession.Name.Length] == ';' && marker.Name[position + subsession.Name.Length + 1] == ' ';
							}
							if (matched)
							{
								subsession.OriginalTimeStamp = originalTimeStamp;
								m_Markers.Add(subsession);
								// Removal takes the name plus one separator. In "A; Sub1; B" the
								// prefix "; " is taken, starting at index 1 with length 6, which
								// leaves "A; B". With no prefix, the trailing "; " goes instead.
								int removeStart = position;
								int removeLength = subsession.Name.Length;
								if (hasPrefix)
								{
									removeStart -= 2;
								}
								if (hasPrefix || hasSuffix)
								{
									removeLength += 2;
								}
								marker.Name = marker.Name.Remove(removeStart, removeLength);
								// The claimed subsession is removed from the list, so the
								// BinarySearch at the bottom of the loop can find another
								// subsession with the same start time. Once removed, a subsession
								// cannot be attached to a second marker.
								subSessions.RemoveAt(index);
								break;
							}
							position = marker.Name.IndexOf(subsession.Name, position + 1);
						}
						// On a miss the loop moves to the next list entry while it shares the
						// marker's time stamp. It stops at the first later time.
						if (!matched)
						{
							if (index + 1 >= subSessions.Count)
							{
								break;
							}
							index++;
							if (subSessions[index].TimeStamp == marker.TimeStamp)
							{
								continue;
							}
							break;
						}
						// After a removal the list has changed, so the search is repeated from
						// scratch instead of reusing the old index.
						index = subSessions.BinarySearch(marker);
					}
				}
				else if (markerNode.Attributes["IsSubSession"].Value == "1")
				{
					marker.IsSubsession = true;
					marker.OriginalTimeStamp = originalTimeStamp;
				}
				// Every "Feedback changed from ..." fragment moves into a separate marker at the
				// same time. Each fragment runs up to and including the next "; ", or to the end
				// of the name. The feedback marker is added before the remaining marker, and the
				// final sort decides their relative order.
				SessionMarker feedbackMarker = marker;
				feedbackMarker.Name = string.Empty;
				int feedbackIndex = marker.Name.IndexOf("Feedback changed from");
				while (feedbackIndex >= 0)
				{
					int length = marker.Name.Length - feedbackIndex;
					int separatorIndex = marker.Name.IndexOf("; ", feedbackIndex);
					if (separatorIndex >= 0)
					{
						length = separatorIndex - feedbackIndex + 2;
					}
					// Fragments are concatenated with their own "; " separators. Only the trailing
					// separator is trimmed below, so several changes read as "X; Y".
					feedbackMarker.Name += marker.Name.Substring(feedbackIndex, length);
					marker.Name = marker.Name.Remove(feedbackIndex, length);
					feedbackIndex = marker.Name.IndexOf("Feedback changed from");
				}
				if (!string.IsNullOrEmpty(feedbackMarker.Name))
				{
					if (feedbackMarker.Name.EndsWith("; "))
					{
						feedbackMarker.Name = feedbackMarker.Name.Remove(feedbackMarker.Name.Length - 2);
					}
					m_Markers.Add(feedbackMarker);
				}
				// The marker is added even when its name has become empty, for example when it
				// held only feedback changes or an adopted subsession name.
				if (marker.Name.EndsWith("; "))
				{
					marker.Name = marker.Name.Remove(marker.Name.Length - 2);
				}
				m_Markers.Add(marker);
			}
		}
		// SortMarkers orders by SessionMarker.CompareTo, which decides by TimeStamp.
		m_Markers = SortMarkers(m_Markers).ToList();
	}

	/// <summary>
	/// This overload gathers trends for scalar measurements into an ArrayList. Parsing through
	/// ConcreteTrends first means a duplicate trend id throws here as well.
	/// </summary>
	private void ParseTrends(XmlNode rootElement, ArrayList trends, float valueMultiplier = 1f)
	{
		if (trends == null)
		{
			return;
		}
		ConcreteTrends concreteTrends = new ConcreteTrends();
		ParseTrends(rootElement, concreteTrends, valueMultiplier);
		foreach (SessionTrend item in concreteTrends)
		{
			trends.Add(item);
		}
	}

	private void ParseTrends(XmlNode rootElement, ConcreteTrends trends, float valueMultiplier = 1f)
	{
		if (rootElement == null || trends == null)
		{
			return;
		}
		foreach (XmlNode childNode in rootElement.ChildNodes)
		{
			SessionTrend trend = default(SessionTrend);
			trend.ID = childNode.Name;
			trend.Name = childNode.Attributes["Name"].Value;
			float value = 0f;
			if (!float.TryParse(childNode.Attributes["Value"].Value, out value))
			{
				value = float.NaN;
			}
			trend.Value = value;
			// PercentChange, Points and any id starting with "%" are relative values, so the unit
			// multiplier is not applied to them. A Value that cannot be parsed becomes NaN and
			// stays NaN after scaling.
			if (trend.ID != "PercentChange" && trend.ID != "Points" && !trend.ID.StartsWith("%"))
			{
				trend.Value *= valueMultiplier;
			}
			trends.Add(trend);
		}
	}

	private void NormalizeTimeStampsToZeroStart()
	{
		// After normalising, the first timestamp is 0 and GetStartTime returns 0. With one or zero
		// timestamps nothing changes.
		if (m_TimeStamps.Count <= 1)
		{
			return;
		}
		float start = m_TimeStamps[0];
		for (int i = 0; i < m_TimeStamps.Count; i++)
		{
			m_TimeStamps[i] = m_TimeStamps[i] - start;
		}
	}

	/// <summary>
	/// Read or parse errors are logged and reported as false instead of thrown.
	/// </summary>
	public bool ParseXMLFromFile(string theFile)
	{
		if (!File.Exists(theFile))
		{
			Debug.LogError("File not found");
			return false;
		}
		try
		{
			string theSession = File.ReadAllText(theFile, Encoding.UTF8);
			return ParseXML(theSession, theFile);
		}
		catch (Exception exception)
		{
			Debug.Log(exception.Message);
		}
		return false;
	}

	public string GetDescription()
	{
		return m_Description;
	}

	public string GetUserName()
	{
		return m_UserName;
	}

	public string GetDate()
	{
		return m_Date;
	}

	public string GetDuration()
	{
		return m_Duration;
	}

	public string GetSessionType()
	{
		return m_SessionType;
	}

	public string GetSessionSubType()
	{
		return m_SessionSubType;
	}

	public string GetDevicesString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (string device in m_Devices)
		{
			if (stringBuilder.Length != 0)
			{
				stringBuilder.Append(", ");
			}
			stringBuilder.Append(device);
		}
		return stringBuilder.ToString() ?? "";
	}

	public string GetGamesString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (string game in m_Games)
		{
			if (stringBuilder.Length != 0)
			{
				stringBuilder.Append(", ");
			}
			stringBuilder.Append(game);
		}
		return stringBuilder.ToString() ?? "";
	}

	public string GetFeedbackString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (SessionFeedback feedback in m_Feedbacks)
		{
			if (stringBuilder.Length != 0)
			{
				stringBuilder.Append(", ");
			}
			stringBuilder.Append(feedback.name);
		}
		return stringBuilder.ToString() ?? "";
	}

	public int GetFeedbacks<T>(IFeedbackActivationManager feedbackActivationManager, T feedbacks) where T : class, ICollection<FeedbackClass>
	{
		return GetFeedbacks(feedbackActivationManager, feedbacks, (FeedbackClass fc) => fc);
	}

	public int GetFeedbacks<T, V>(IFeedbackActivationManager feedbackActivationManager, T feedbacks, Func<FeedbackClass, V> selector) where T : class, ICollection<V>
	{
		int count = 0;
		for (int i = 0; i < m_Feedbacks.Count; i++)
		{
			SessionFeedback sessionFeedback = m_Feedbacks[i];
			// A typed feedback is resolved by its type id only. An untyped one matches every
			// active class whose user-friendly name is equal ignoring case, so it can add more
			// than one entry.
			if (!string.IsNullOrEmpty(sessionFeedback.type))
			{
				FeedbackClass feedbackClass = feedbackActivationManager.FeedbackClassRegistry.FindFeedbackClass(sessionFeedback.type);
				if (feedbackClass != null && feedbackActivationManager.IsFeedbackClassActive(feedbackClass.Name))
				{
					// The feedbacks collection may be null, in which case only the count of
					// matching active classes is returned.
					feedbacks?.Add(selector(feedbackClass));
					count++;
				}
				continue;
			}
			for (int j = 0; j < feedbackActivationManager.FeedbackClassRegistry.FeedbackClassCount; j++)
			{
				FeedbackClass feedbackClassAt = feedbackActivationManager.FeedbackClassRegistry.GetFeedbackClassAt(j);
				if (string.Compare(feedbackClassAt.UserFriendlyName, sessionFeedback.name, ignoreCase: true) == 0 && feedbackActivationManager.IsFeedbackClassActive(feedbackClassAt.Name))
				{
					feedbacks?.Add(selector(feedbackClassAt));
					count++;
				}
			}
		}
		return count;
	}

	public IList<SessionMarker> GetMarkers()
	{
		return m_Markers;
	}

	public List<float> GetTimeStamps()
	{
		return m_TimeStamps;
	}

	public float GetStartTime()
	{
		if (m_TimeStamps.Count > 0)
		{
			return m_TimeStamps[0];
		}
		return 0f;
	}

	public float GetEndTime()
	{
		// A single timestamp gives an end time of 0, so GetOriginalDuration is 0 unless at least
		// two timestamps exist.
		if (m_TimeStamps.Count > 1)
		{
			return m_TimeStamps[m_TimeStamps.Count - 1];
		}
		return 0f;
	}

	/// <summary>
	/// The returned list is ordered by measurement id, because m_Measurements is a SortedList.
	/// </summary>
	public IList<ScalarMeasurement> GetMeasurements()
	{
		return m_Measurements.Values;
	}

	public bool TryGetMeasurement(string measurementId, out ScalarMeasurement result)
	{
		if (string.IsNullOrEmpty(measurementId))
		{
			result = default(ScalarMeasurement);
			return false;
		}
		return m_Measurements.TryGetValue(measurementId, out result);
	}

	public void Reset()
	{
		m_TimeX = true;
		m_Description = "";
		m_UserName = "";
		m_Date = "";
		m_Duration = "";
		m_SessionType = "";
		m_SessionSubType = "";
		m_FullPath = "";
		m_Devices.Clear();
		m_Games.Clear();
		m_Markers.Clear();
		m_Feedbacks.Clear();
		m_TimeStamps.Clear();
		m_Measurements.Clear();
		m_DifficultyLevels.Clear();
		spectralMeasurements.Clear();
		m_ArtifactSections.Clear();
		m_AllArtifactsDuration = 0f;
		m_DifficultyLevelsString = "";
	}

	public SessionTrend? GetTrend(string measurementID, string trendID)
	{
		if (measurementID == null)
		{
			return null;
		}
		if (!m_Measurements.TryGetValue(measurementID, out var measurement))
		{
			return null;
		}
		// If several trends share an id, the last one wins.
		int index = -1;
		for (int i = 0; i < measurement.Trends.Count; i++)
		{
			if (((SessionTrend)measurement.Trends[i]).ID == trendID)
			{
				index = i;
			}
		}
		if (index == -1)
		{
			return null;
		}
		return (SessionTrend)measurement.Trends[index];
	}

	public float GetTrendValue(string measurementID, string trendID)
	{
		SessionTrend? trend = GetTrend(measurementID, trendID);
		// A missing trend reads as 0 through nullTrend, so callers cannot tell it apart from a
		// real zero.
		return (trend ?? nullTrend).Value;
	}

	public bool GetTimeX()
	{
		return m_TimeX;
	}

	public string GetDifficultyLevelsString()
	{
		return m_DifficultyLevelsString;
	}

	public string GetActualDifficultyLevelAt(float timeStamp)
	{
		if (m_DifficultyLevels.Count == 0)
		{
			return null;
		}
		if (m_DifficultyLevels.Count == 1)
		{
			return m_DifficultyLevels[0].name;
		}
		// If the first level has no time stamp, none of the levels can be placed on the timeline,
		// so no level is reported. A single level, however, is returned for any time.
		if (float.IsNaN(m_DifficultyLevels[0].timeStamp))
		{
			return null;
		}
		// The probe has a real time stamp, so it always lands before any NaN levels at the tail.
		int index = m_DifficultyLevels.BinarySearch(new DifficultyLevel
		{
			timeStamp = timeStamp
		}, difficultyLevelComparer);
		if (index >= 0)
		{
			return m_DifficultyLevels[index].name;
		}
		// On a miss, ~index is the first level later than timeStamp, so the level just before it
		// is the one in force. A time before the first level gives null.
		index = ~index - 1;
		if (index < 0)
		{
			return null;
		}
		return m_DifficultyLevels[index].name;
	}

	public bool DeviceExists(string deviceName)
	{
		return m_Devices.Contains(deviceName);
	}

	public string FirstDeviceName => m_Devices.FirstOrDefault();

	public SpectralMeasurements SpectralMeasurements => spectralMeasurements;

	public float GetOriginalDuration()
	{
		return GetEndTime() - GetStartTime();
	}

	public float GetArtifactsDuration()
	{
		return m_AllArtifactsDuration;
	}

	public float GetFixedDuration()
	{
		return GetOriginalDuration() - GetArtifactsDuration();
	}

	public IEnumerable<ArtifactDataSection> ArtifactSections => m_ArtifactSections;

	public static IEnumerable<SessionMarker> SortMarkers(IEnumerable<SessionMarker> markers)
	{
		return from m in markers
			orderby m
			select m;
	}
}
