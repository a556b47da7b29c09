/*
 * Containers for per-session analysis results. SegmentStats holds spectral trends and
 * per-measurement scalar statistics for one named time segment. SessionSegments keeps segments in
 * start-time order with one entry per ID. SessionStats holds whole-session spectrum data plus
 * per-measurement display attributes and legends. A segment's ID joins its name with its start
 * time rounded to the nearest integer, so two segments with the same name whose starts round alike
 * replace each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static PlotGraph;
using TeldeTix.Biofeedback;
using TeldeTix.Project;
using TeldeTix.SessionReview;
using UnityEngine;
using ProjectConfig = TeldeTix.Project.Config;
using Resource = TeldeTix.Resources;

public class SegmentStats
{
    public static string GetID(string name, float startTime)
    {
        // Example: start times 59.6 and 60.4 both round to 60 and give the same ID for a given
        // name, while 59.4 rounds to 59 and gives a different one.
        return string.Format("{0} {1}", name, Calc.GetTimeLabel(Mathf.RoundToInt(startTime)));
    }

    public SegmentStats(string name, float startTime, float endTime)
    {
        this.name = name;
        this.startTime = startTime;
        this.endTime = endTime;
        this.id = GetID(name, startTime);

        spectralTrends = new SpectralTrends();

        scalarStats = new Dictionary<MeasurementsType, SegmentMeasurementStats>();
    }

    public string ID { get { return id; } }
    public string Name { get { return name; } }
    public float StartTime { get { return startTime; } }
    public float EndTime { get { return endTime; } }
    public float Duration { get { return endTime - startTime; } }

    public SpectralTrends SpectralTrends { get { return spectralTrends; } set { spectralTrends = value; } }

    /// <summary>
    /// The getter returns null when the measurement has no entry, and a dictionary holds at most
    /// one matching pair. Assigning null removes the entry.
    /// </summary>
    public SegmentMeasurementStats? this[MeasurementsType measurement]
    {
        get
        {
            return
                scalarStats.Where(pair => pair.Key == measurement)
                .Select(pair => pair.Value)
                .Cast<SegmentMeasurementStats?>()
                .SingleOrDefault();
        }
        set
        {
            if (value.HasValue)
            {
                scalarStats[measurement] = value.Value;
            }
            else
            {
                scalarStats.Remove(measurement);
            }
        }
    }

    /// <summary>
    /// Shares rather than copies: both segments then reference the same spectral trends object and
    /// the same scalar dictionary, so later indexer writes through either show up in both.
    /// </summary>
    public void CopyStatsFrom(SegmentStats src)
    {
        spectralTrends = src.spectralTrends;
        scalarStats = src.scalarStats;
    }

    readonly string id;
    readonly string name;
    readonly float startTime;
    readonly float endTime;

    SpectralTrends spectralTrends;

    Dictionary<MeasurementsType, SegmentMeasurementStats> scalarStats;
}

public class SessionSegments : IEnumerable<SegmentStats>
{
    public SessionSegments()
    {
        segments = new List<SegmentStats>();
    }

    /// <summary>
    /// Rebuilds the ID from name and start time, so any start time that rounds the same finds the
    /// segment; returns null when none matches.
    /// </summary>
    public SegmentStats GetSegment(string name, float startTime)
    {
        string id = SegmentStats.GetID(name, startTime);
        return segments.Where(s => s.ID == id).SingleOrDefault();
    }

    /// <summary>
    /// Replaces a segment with the same ID in place; otherwise inserts before the first segment
    /// that starts strictly later, keeping start-time order. Example: with starts 0, 30 and 60, a
    /// new segment at 45 goes in at index 2, and one at exactly 30 goes after the existing 30.
    /// </summary>
    public void AddSegment(SegmentStats segment)
    {
        bool foundSegment = false;

        int insertIndex = segments.Count;
        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i].ID == segment.ID)
            {
                segments[i] = segment;
                foundSegment = true;
                break;
            }
            else if (insertIndex > i && segments[i].StartTime > segment.StartTime)
            {
                insertIndex = i;
            }
        }

        if (!foundSegment)
        {
            segments.Insert(insertIndex, segment);
        }
    }

    public int Count { get { return segments.Count; } }

    List<SegmentStats> segments;

    #region IEnumerable<SegmentStats> Members

    public IEnumerator<SegmentStats> GetEnumerator()
    {
        return segments.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion
}

public class SessionStats
{
    /// <summary>
    /// Each setter raises its own flag, so SetAttributes can tell a property that was set on
    /// purpose from one left at its default.
    /// </summary>
    public struct MeasurementAttributes
    {
        public MeasurementAttributes.Flag Flags { get; private set; }

        public string Title
        {
            get { return title; }
            set { title = value; Flags |= Flag.Title; }
        }
        public string Units
        {
            get { return units; }
            set { units = value; Flags |= Flag.Units; }
        }
        public string ShortUnits
        {
            get { return shortUnits; }
            set { shortUnits = value; Flags |= Flag.ShortUnits; }
        }

		// Returns true if any of the properties have been set
        public bool Set { get { return Flags != Flag.None; } }
        
		[Flags]
        public enum Flag : uint
        {
            None = 0,
            Title = 1 << 0,
            Units = 1 << 1,
            ShortUnits = 1 << 2,

            /// <summary>
            /// Sets every bit, including bits that no property uses.
            /// </summary>
            All = uint.MaxValue
        }

        string title;
        string units;
        string shortUnits;
    }

    public SessionStats()
    {
        spectralTrends = new SpectralTrends();

        measurementAttributes = new Dictionary<MeasurementsType, MeasurementAttributes>();
        measurementLegends = new Dictionary<MeasurementsType, string>();
    }

    public SpectrumBars SpectrumBars { get { return spectrumBars; } set { spectrumBars = value; } }
    public SpectralTrends SpectralTrends { get { return spectralTrends; } set { spectralTrends = value; } }

    /// <summary>
    /// Returns a default struct with no flags when the measurement has nothing stored.
    /// </summary>
    public MeasurementAttributes GetAttributes(MeasurementsType meas)
    {
        MeasurementAttributes attributes;
        measurementAttributes.TryGetValue(meas, out attributes);
        return attributes;
    }

    /// <summary>
    /// Merges property by property. A property flagged in the new attributes replaces the old one
    /// when non-empty, and is left unset when empty, dropping the old value. An unflagged property
    /// keeps the previous value. Example: old title A with new attributes that flag only Units
    /// keeps A and takes the new units. (flags | bit) == flags tests whether that bit is set.
    /// </summary>
    public void SetAttributes(MeasurementsType meas, MeasurementAttributes newAttributes)
    {
        MeasurementAttributes prevAttrs;
        measurementAttributes.TryGetValue(meas, out prevAttrs);

        MeasurementAttributes attributes = new MeasurementAttributes();
        if ((newAttributes.Flags | MeasurementAttributes.Flag.Title) == newAttributes.Flags)
        {
            if (!string.IsNullOrEmpty(newAttributes.Title))
            {
                attributes.Title = newAttributes.Title;
            }
        }
        else if ((prevAttrs.Flags | MeasurementAttributes.Flag.Title) == prevAttrs.Flags)
        {
            attributes.Title = prevAttrs.Title;
        }

        if ((newAttributes.Flags | MeasurementAttributes.Flag.Units) == newAttributes.Flags)
        {
            if (!string.IsNullOrEmpty(newAttributes.Units))
            {
                attributes.Units = newAttributes.Units;
            }
        }
        else if ((prevAttrs.Flags | MeasurementAttributes.Flag.Units) == prevAttrs.Flags)
        {
            attributes.Units = prevAttrs.Units;
        }

        if ((newAttributes.Flags | MeasurementAttributes.Flag.ShortUnits) == newAttributes.Flags)
        {
            if (!string.IsNullOrEmpty(newAttributes.ShortUnits))
            {
                attributes.ShortUnits = newAttributes.ShortUnits;
            }
        }
        else if ((prevAttrs.Flags | MeasurementAttributes.Flag.ShortUnits) == prevAttrs.Flags)
        {
            attributes.ShortUnits = prevAttrs.ShortUnits;
        }

        measurementAttributes[meas] = attributes;
    }

    /// <summary>
    /// Null when no legend was set for the measurement.
    /// </summary>
    public string GetLegend(MeasurementsType meas)
    {
        return
            measurementLegends.Where(pair => pair.Key == meas)
            .Select(pair => pair.Value)
            .SingleOrDefault();
    }

    public void SetLegend(MeasurementsType meas, string legend)
    {
        measurementLegends[meas] = legend;
    }

    SpectrumBars spectrumBars;
    SpectralTrends spectralTrends;

    /// <summary>
    /// readonly fixes only the reference; SetAttributes still changes the dictionary's contents.
    /// </summary>
    readonly Dictionary<MeasurementsType, MeasurementAttributes> measurementAttributes;
    Dictionary<MeasurementsType, string> measurementLegends;
}
