/*
 * Keeps a list of points sorted by TimeLineTime plus a sorted list of pause ranges, for playback
 * that can run forward or backward. InsertPause only sets a flag. The next valid AddPoint turns
 * that flag into a range from the last stored point to the new one, then merges it into an
 * overlapping stored range or inserts it in order. A range end may be NaN, meaning open on that
 * side. RangeComparer treats overlapping ranges as equal, so List.BinarySearch finds the range
 * that holds a time. Reset empties both lists and drops any pending pause.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using TeldeTix;
using Debug = UnityEngine.Debug;
using Mathf = UnityEngine.Mathf;

public class TimeLine<T> where T : struct, ITimeLinePoint {

    /// <summary>
    /// AddPoint builds ranges with startTime &lt;= endTime. A NaN end marks the range as unbounded
    /// on that side, which is how RangeComparer and ExtendFrom read it.
    /// </summary>
    private struct Range {

        public float startTime;
        public float endTime;

        public bool Includes(float time) {
            return time >= this.startTime && time <= this.endTime;
        }

        // Pauses are added at the end of each interval
        // for "back-to-front" time lines we add the time to the
        // appropriate end, start or end time, depending on which is Nan
        public void Add(float time) {
            if (float.IsNaN(time)) {
                Debug.LogError("Cannot add " + time);
                return;
            }

            var added = false;

            if (!float.IsNaN(this.startTime)) {
                this.startTime = Mathf.Min(time, this.startTime);
                added = true;
            }

            if (!float.IsNaN(this.endTime)) {
                this.endTime = Mathf.Max(time, this.endTime);
                added = true;
            }

            if (!added) {
                Debug.LogError("Cannot add " + time + " to " + this);
            }
        }

        // IMPORTANT: Here we must be careful of start/end ordering because a newer range
        // can be earlier or later than an older one, depending on whether we are
        // playing back forward or backward
        public void ExtendFrom(Range other) {
            // Merges other into this in place, growing each end to cover both. Example: 5..8
            // extended from 7..10 becomes 5..10. With 9..10 there is no overlap, so it only logs
            // an error and leaves this unchanged.
            if (!float.IsNaN(other.startTime) &&
                !float.IsNaN(other.endTime)) {
                // The other is a fully formed range
                if (!float.IsNaN(this.startTime) &&
                    !float.IsNaN(this.endTime)) {
                    if (other.endTime >= this.startTime &&
                        other.startTime <= this.endTime) {
                        this.startTime = Mathf.Min(other.startTime, this.startTime);
                        this.endTime = Mathf.Max(other.endTime, this.endTime);
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else if (!float.IsNaN(this.startTime)) {
                    if (other.endTime >= this.startTime) {
                        this.startTime = Mathf.Min(other.startTime, this.startTime);
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else if (!float.IsNaN(this.endTime)) {
                    if (other.startTime <= this.endTime) {
                        this.endTime = Mathf.Max(other.endTime, this.endTime);
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else {
                    Debug.LogError("Cannot extend " + this);
                }
            }
            else if (!float.IsNaN(other.startTime)) {
                if (!float.IsNaN(this.startTime) &&
                    !float.IsNaN(this.endTime)) {
                    if (other.startTime <= this.endTime) {
                        this.startTime = Mathf.Min(other.startTime, this.startTime);
                        this.endTime = float.NaN;
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else if (!float.IsNaN(this.startTime)) {
                    this.startTime = Mathf.Min(other.startTime, this.startTime);
                }
                else if (!float.IsNaN(this.endTime)) {
                    if (other.startTime <= this.endTime) {
                        this.startTime = other.startTime;
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else {
                    Debug.LogError("Cannot extend " + this);
                }
            }
            else if (!float.IsNaN(other.endTime)) {
                if (!float.IsNaN(this.startTime) &&
                    !float.IsNaN(this.endTime)) {
                    if (this.startTime <= other.endTime) {
                        this.endTime = Mathf.Max(other.endTime, this.endTime);
                        this.startTime = float.NaN;
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else if (!float.IsNaN(this.startTime)) {
                    if (this.startTime <= other.endTime) {
                        this.endTime = other.endTime;
                    }
                    else {
                        Debug.LogError("Cannot extend " + this + " from " + other);
                    }
                }
                else if (!float.IsNaN(this.endTime)) {
                    this.endTime = Mathf.Max(other.endTime, this.endTime);
                }
                else {
                    Debug.LogError("Cannot extend " + this);
                }
            }
            else {
                Debug.LogError("Cannot extend from " + other);
            }
        }

        public override string ToString() {
            return string.Format("{0}..{1}", this.startTime, this.endTime);
        }
    }

    // A comparer class that returns 0 if the range is encapsulated partially or fully by
    // one of the intervals that has been added to this time line. This is because we need to
    // find points within a pause
    // Since the ranges added to a time line may have a forward or backward orientation
    // we must be careful of always comparing the samller to larger ends of the ranges
    private class RangeComparer : IComparer<Range> {

        /// <summary>
        /// List.BinarySearch passes the stored range as x and the searched one as y. The result is
        /// 0 whenever the two overlap, with a NaN start read as minus infinity and a NaN end as
        /// plus infinity. Example: stored 10..12 against 11..11 gives 0, and against 13..13 gives
        /// -1.
        /// </summary>
        public int Compare(Range x, Range y) {

            if (!float.IsNaN(x.startTime) &&
                !float.IsNaN(x.endTime)) {
                // x is a fully formed range
                if (!float.IsNaN(y.startTime) &&
                    !float.IsNaN(y.endTime)) {
                    // y is fully formed
                    if (x.endTime < y.startTime) return -1;
                    if (x.startTime > y.endTime) return 1;
                    return 0;
                }

                if (!float.IsNaN(y.startTime)) {
                    if (y.startTime > x.endTime) return -1;
                    else return 0;
                }

                if (!float.IsNaN(y.endTime)) {
                    if (y.endTime < x.startTime) return 1;
                    else return 0;
                }

                return 1;
            }

            if (!float.IsNaN(x.startTime)) {
                // x has only a start time
                if (!float.IsNaN(y.startTime) &&
                    !float.IsNaN(y.endTime)) {
                    if (x.startTime > y.endTime) return 1;
                    else return 0;
                }

                if (!float.IsNaN(y.startTime)) return 0;
                
                if (!float.IsNaN(y.endTime)) {
                    if (x.startTime <= y.endTime) return 0;
                    else return 1;
                }

                return 1;
            }

            if (!float.IsNaN(x.endTime)) {
                // x has only an end time
                if (!float.IsNaN(y.startTime) &&
                    !float.IsNaN(y.endTime)) {
                    if (x.endTime < y.startTime) return -1;
                    else return 0;
                }

                if (!float.IsNaN(y.startTime)) {
                    if (y.startTime <= x.endTime) return 0;
                    else return -1;
                }

                if (!float.IsNaN(y.endTime)) return 0;

                return 1;
            }

            else {
                // Ranges created with no times
                if (!float.IsNaN(y.startTime) ||
                    !float.IsNaN(y.endTime))
                    return -1;

                return 0;
            }
        }
    }

    // Compares two points
    private class PointComparer : IComparer<T> {

        /// <summary>
        /// Equal times compare as 0, so BinarySearch on points may land on any of several points
        /// that share a time.
        /// </summary>
        public int Compare(T x, T y) {

            if (x.TimeLineTime < y.TimeLineTime) return -1;
            else if (x.TimeLineTime > y.TimeLineTime) return 1;
            else return 0;
        }
    }

    private static readonly RangeComparer rangeComparer = new RangeComparer();
    private static readonly PointComparer pointComparer = new PointComparer();

    /// <summary>
    /// AddPoint keeps this list in ascending TimeLineTime order, and points with equal times stay
    /// in arrival order.
    /// </summary>
    private List<T> points;
    /// <summary>
    /// Sorted by RangeComparer; null until the first pause is recorded.
    /// </summary>
    private List<Range> pauseRanges;
    /// <summary>
    /// Set by InsertPause and cleared by the next valid AddPoint, so repeated calls before a point
    /// still record a single gap.
    /// </summary>
    private bool isPaused;

    public bool IsPause(float time) {
        if (float.IsNaN(time) || this.pauseRanges == null) return false;
        // A zero-length range at the given time matches any stored range that covers it, ends
        // included. With a pause of 10..12, times 10, 11 and 12 are pauses and 12.5 is not.
        var binarySearchTime = new Range { startTime = time, endTime = time };
        var found = this.pauseRanges.BinarySearch(binarySearchTime, rangeComparer);
        var ret = found >= 0;
        
        return ret;
    }

    public void InsertPause() {
        this.isPaused = true;
    }

    public void AddPoint(T point) {
        // A NaN time is rejected before the pause flag is used, so a pending pause waits for the
        // next valid point.
        if (float.IsNaN(point.TimeLineTime)) {
            Debug.LogError("point.TimeLineTime is Nan");
            return;
        }
        
        if (this.isPaused) {
            
            // With no stored point the start is NaN, which gives an end-only range covering every
            // time up to the new point. The swap below is skipped because comparisons with NaN are
            // false.
            var pauseStartTime = (this.points != null && this.points.Count > 0) ?
                                   this.points[this.points.Count - 1].TimeLineTime :
                                   float.NaN;
            var pauseEndTime = point.TimeLineTime;
            // Backward playback gives an earlier new point, so the ends are ordered here.
            if (pauseStartTime > pauseEndTime) {
                pauseEndTime = pauseStartTime;
                pauseStartTime = point.TimeLineTime;
            }
            
            if (this.pauseRanges == null) {
                
                this.pauseRanges = new List<Range>();
                this.pauseRanges.Add(new Range { startTime = pauseStartTime, endTime = pauseEndTime });
            }
            else {
                
                var range = new Range { startTime = pauseStartTime, endTime = pauseEndTime };
                var found = this.pauseRanges.BinarySearch(range, rangeComparer);
                // An overlapping range is widened and written back, because Range is a struct and
                // the list indexer returns a copy.
                if (found >= 0) {
                    
                    var foundRange = this.pauseRanges[found];
                    foundRange.ExtendFrom(range);
                    this.pauseRanges[found] = foundRange;
                }
                else {
                    
                    // ~found is the insertion index that BinarySearch reports for a missing item,
                    // so the list stays sorted.
                    this.pauseRanges.Insert(~found, range);
                }
            }

            this.isPaused = false;
        }

        if (this.points == null) {
            
            this.points = new List<T>();
        }

        // A point no earlier than the last one is appended without a search, which covers forward
        // playback in order.
        if (this.points.Count == 0 || this.points[this.points.Count - 1].TimeLineTime <= point.TimeLineTime) {            
            
            this.points.Add(point);
        }            
        else {
            
            var index = this.points.BinarySearch(point, pointComparer);
            if (index < 0) {

                this.points.Insert(~index, point);
            }
            else {
                
                // The scan moves past every point with an equal time and inserts after the last
                // one. Example: times 1,2,2,3 plus a new 2 put it just before 3.
                for (++index; index < this.points.Count; ++index) {
                    if (this.points[index].TimeLineTime > point.TimeLineTime) break;
                }
                this.points.Insert(index, point);
            }
        }
    }

    public void Reset() {
        // The lists are emptied rather than discarded, so later adds reuse them.
        if (this.points != null) this.points.Clear();
        if (this.pauseRanges != null) this.pauseRanges.Clear();
        this.isPaused = false;
    }

    /// <summary>
    /// The TimeLineTime of point is the query. On an exact match, point is replaced with a stored
    /// point at that time. Otherwise point becomes the nearest earlier point and extraPoint the
    /// next later one. Example: with stored 1,3,5, a query of 4 gives 3 and 5. Queries of 0 or 6
    /// fall outside, return false and leave point unchanged.
    /// </summary>
    public bool TryGetPoint(ref T point, out T? extraPoint) {

        extraPoint = null;
        
        if (this.points == null) return false;

        // Uses binary search to find the point that occurs beforehand, and one that 
        // occurs right after, points[lastIndex] could be less than point.TimeLineTime and
        // points[lastIndex + 1] will be greater than point.TimeLineTime
        var index = this.points.BinarySearch(point, pointComparer);
        if (index >= 0) {
            
            // Exact match
            point = this.points[index];
            return true;
        }

        index = ~index;
        
        if (index > 0 && index < this.points.Count) {

            point = this.points[index - 1];
            extraPoint = this.points[index];
            return true;
        }

        return false;
    }

    public int PointCount {

        get {
            if (this.points == null) return 0;
            return this.points.Count;
        }
    }

    /// <summary>
    /// Returns null instead of throwing. It does so silently when nothing has been added, and with
    /// an error log when index is outside 0..PointCount-1.
    /// </summary>
    public T? this[int index] {

        get {
            if (this.points == null) return null;
            if (index < 0 || index >= this.points.Count) {
                Debug.LogError("index " + index + " out of range");
                return null;
            }
            
            return this.points[index];
        }
    }
}
