/*
 * Splits an observable graph line into chunks. Each chunk is a run of consecutive points inside
 * the Bounds rectangle, together with the outside points where the line enters or leaves it. A
 * chunk keeps its raw points in its GraphLine base and, index for index, a parallel list of ranged
 * points. Each ranged point holds the point or boundary crossing mapped through the axis ranges,
 * plus the fraction of the adjoining segment that lies inside the bounds. Changing Bounds or
 * GraphLine only marks the chunks stale; they are rebuilt when ChunkCount or the indexer is next
 * read. Removing a point rebuilds at once, and appending a point extends only the last chunk.
 */
using TeldeTix.Graphing.Generic.Extensions;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeldeTix.Graphing.Generic
{
    public class GraphLineClipper<TPoint> : IGraphLineClipper<TPoint>
        where TPoint : struct, IGraphLinePoint
    {
        #region Nested Types

        /// <summary>
        /// Holds one clipped run. Configure must set its bounds before any point is fed, and once a
        /// point leaves the bounds the chunk accepts nothing more until it is cleared.
        /// </summary>
        private class GraphLineChunk : GraphLine<TPoint>, IGraphLineChunk<TPoint>
        {
            #region Fields

            /// <summary>
            /// Set from the bounds by Configure; every inside test and every mapping of a point
            /// uses these two ranges.
            /// </summary>
            private Math.Range xAxisRange;

            private Math.Range yAxisRange;

            /// <summary>
            /// Set when an outside point follows a stored point; from then on TryAddPoint refuses
            /// every point until Clear.
            /// </summary>
            private bool isComplete = false;

            /// <summary>
            /// Parallel to the base point list, with one entry per stored point, so a removal can
            /// use the same index in both lists.
            /// </summary>
            private List<RangedGraphLinePoint> rangedPoints = new List<RangedGraphLinePoint>();

            /// <summary>
            /// The latest rejected point; it becomes the outside end of the entry segment when the
            /// first inside point arrives.
            /// </summary>
            private TPoint? previousPoint = null;

            #endregion

            #region Constructors

            public GraphLineChunk()
            {
                // Grown is raised by default; Rebuild turns this off while refilling a chunk and
                // raises Rebuilt once at the end instead.
                SendEvents = true;
            }

            #endregion

            #region Events

            public event GraphLineChunkGrownDelegate Grown;

            public event GraphLineChunkRebuiltDelegate Rebuilt;

            #endregion
            
            #region Properties

            public bool SendEvents { get; set; }

            #endregion

            #region Methods

            public void SendRebuilt()
            {
                if (Rebuilt != null)
                    Rebuilt(this);
            }

            #endregion

            #region IGraphLineComponent<TPoint>

            public bool IsComplete => isComplete;

            /// <summary>
            /// Euclidean distance, used to turn a crossing's position along a segment into a
            /// fraction of that segment.
            /// </summary>
            private static float GetDistance(Vector2 first, Vector2 second)
            {
                var xDiff = first.x - second.x;
                var yDiff = first.y - second.y;

                var xSquared = xDiff * xDiff;
                var ySquared = yDiff * yDiff;


                return Mathf.Sqrt(xSquared + ySquared);
            }

            /// <summary>
            /// Inclusive test that works whichever of a and b is larger; for example, IsBetween(1,
            /// 2, 0.5) is true.
            /// </summary>
            private static bool IsBetween(float value, float a, float b)
            {
                return value >= Mathf.Min(a, b) && value <= Mathf.Max(a, b);
            }

            /// <summary>
            /// Tries the edges in order left, right, bottom, top and returns the first edge where
            /// the line gives a non-NaN coordinate inside the other axis range and on the segment.
            /// NaN in both parts means no crossing was found.
            /// </summary>
            private Vector2 FindIntersection(TPoint first, TPoint second)
            {
                Math.Line line = new Math.Line(new Vector2(first.X, first.Y), new Vector2(second.X, second.Y));

                Vector2 result;

                result.x = xAxisRange.Min;
                result.y = line.GetY(result.x);
                if (!float.IsNaN(result.y) && yAxisRange.Contains(result.y) && IsBetween(result.x, first.X, second.X))
                    return result;

                result.x = xAxisRange.Max;
                result.y = line.GetY(result.x);
                if (!float.IsNaN(result.y) && yAxisRange.Contains(result.y) && IsBetween(result.x, first.X, second.X))
                    return result;

                result.y = yAxisRange.Min;
                result.x = line.GetX(result.y);
                if (!float.IsNaN(result.x) && xAxisRange.Contains(result.x) && IsBetween(result.y, first.Y, second.Y))
                    return result;

                result.y = yAxisRange.Max;
                result.x = line.GetX(result.y);
                if (!float.IsNaN(result.x) && xAxisRange.Contains(result.x) && IsBetween(result.y, first.Y, second.Y))
                    return result;


                return new Vector2(float.NaN, float.NaN);
            }

            /// <summary>
            /// Returns true only when the given point itself was stored; an entry crossing can
            /// still be stored even when this point is then rejected.
            /// </summary>
            public override bool TryAddPoint(TPoint point)
            {
                if (isComplete)
                    return false;

                // The newest stored point, if any; whether it exists decides if an outside point
                // closes the chunk or is only remembered.
                var lastPoint = this[PointCount - 1];

                if (!xAxisRange.Contains(point.X) || !yAxisRange.Contains(point.Y))
                {
                    if (lastPoint.HasValue)
                    {
                        var intersection = FindIntersection(lastPoint.Value, point);
                        // The chunk is closed before the crossing is checked, so when no crossing
                        // is found it still ends and the outside point is not stored.
                        isComplete = true;

                        if (float.IsNaN(intersection.x) || float.IsNaN(intersection.y))
                            return false;

                        // The outside point itself is stored so the segment stays drawable; its
                        // ranged entry holds the crossing instead of the point.
                        if (!base.TryAddPoint(point))
                            return false;

                        var measurement = GetDistance(new Vector2(lastPoint.Value.X, lastPoint.Value.Y), new Vector2(point.X, point.Y));
                        var intersectionDistance = GetDistance(new Vector2(lastPoint.Value.X, lastPoint.Value.Y), new Vector2(intersection.x, intersection.y));
                        var intersectionValueX = xAxisRange.InverseLerp(intersection.x);
                        var intersectionValueY = yAxisRange.InverseLerp(intersection.y);
                        // The fraction is the inside share of the segment: from (0.5,0.5) to
                        // (2,0.5) with the crossing at (1,0.5), it is 0.5 / 1.5 ≈ 0.33.
                        rangedPoints.Add(new RangedGraphLinePoint(new Vector2(intersectionValueX, intersectionValueY), intersectionDistance / measurement));

                        if (SendEvents && Grown != null)
                            Grown(this);

                        return true;
                    }

                    // No point is stored yet, so the outside point is remembered as the start of a
                    // later entry segment.
                    previousPoint = point;

                    return false;
                }

                // On the first inside point after an outside one, the outside point is stored
                // first with the entry crossing, so the chunk starts at the boundary.
                if (PointCount == 0 && previousPoint.HasValue && (xAxisRange.Contains(previousPoint.Value.X) == false || yAxisRange.Contains(previousPoint.Value.Y) == false))
                {
                    var intersection = FindIntersection(previousPoint.Value, point);
                    if (!float.IsNaN(intersection.x) && !float.IsNaN(intersection.y) && base.TryAddPoint(previousPoint.Value))
                    {
                        var measurement = GetDistance(new Vector2(previousPoint.Value.X, previousPoint.Value.Y), new Vector2(point.X, point.Y));
                        var intersectionDistance = GetDistance(new Vector2(previousPoint.Value.X, previousPoint.Value.Y), new Vector2(intersection.x, intersection.y));
                        var intersectionValueX = xAxisRange.InverseLerp(intersection.x);
                        var intersectionValueY = yAxisRange.InverseLerp(intersection.y);
                        // The distance is measured from the outside point, so one minus the ratio
                        // gives the inside share: from (-1,0.5) to (0.5,0.5) crossing at (0,0.5),
                        // it is 1 - 1/1.5 ≈ 0.33.
                        rangedPoints.Add(new RangedGraphLinePoint(new Vector2(intersectionValueX, intersectionValueY), 1 - intersectionDistance / measurement));
                        if (SendEvents && Grown != null)
                            Grown(this);
                    }
                }
                if (base.TryAddPoint(point))
                {
                    var valueX = xAxisRange.InverseLerp(point.X);
                    var valueY = yAxisRange.InverseLerp(point.Y);
                    // A point inside the bounds carries a fraction of 1.
                    rangedPoints.Add(new RangedGraphLinePoint(new Vector2(valueX, valueY), 1));

                    if (SendEvents && Grown != null)
                        Grown(this);

                    return true;
                }

                // A rejected inside point is also remembered, but the entry check above only uses
                // a remembered point that lies outside.
                previousPoint = point;

                return false;
            }

            public override TPoint? TryRemovePoint(int index)
            {
                var removedPoint = base.TryRemovePoint(index);
                if (!removedPoint.HasValue)
                    return removedPoint;

                // Keeps the ranged list in step with the base list so that ranged indices match
                // point indices.
                rangedPoints.RemoveAt(index);

                return removedPoint;
            }

            public override void Clear()
            {
                base.Clear();

                rangedPoints.Clear();
                // Clearing also forgets completion and the remembered point, so a reused chunk
                // starts fresh.
                isComplete = false;
                previousPoint = null;
            }

            #endregion

            public void Configure(Rect bounds)
            {
                // Clears first, so existing points are dropped rather than read against the new
                // ranges.
                Clear();

                xAxisRange = new Math.Range(bounds.xMin, bounds.xMax);
                yAxisRange = new Math.Range(bounds.yMin, bounds.yMax);
            }

            /// <summary>
            /// Returns the ranged point at a stored point's index, or null when the index is
            /// outside the list.
            /// </summary>
            RangedGraphLinePoint? IGraphLineChunk.this[int index]
            {
                get
                {
                    if (index < 0 || index >= rangedPoints.Count)
                        return null;

                    return rangedPoints[index];
                }
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Number of chunks in use; chunks past this index stay in the list, cleared, for reuse.
        /// </summary>
        private int chunkCount = 0;

        private List<GraphLineChunk> chunks = new List<GraphLineChunk>();

        /// <summary>
        /// Starts as a zero-size rectangle until Bounds is set.
        /// </summary>
        private Rect bounds = new Rect(0, 0, 0, 0);

        private IObservableGraphLine<TPoint> graphLine = null;

        /// <summary>
        /// Set by the Bounds and GraphLine setters and cleared by whichever path performs the
        /// rebuild.
        /// </summary>
        private bool needsRebuild = false;

        #endregion

        #region Methods

        /// <summary>
        /// Clears every pooled chunk, then feeds the line's points in order and moves to the next
        /// chunk each time the current one completes.
        /// </summary>
        private void Rebuild()
        {
            foreach (var v in chunks)
            {
                v.Clear();
                // With no line, no chunk is refilled, so each cleared chunk is announced as
                // rebuilt while empty.
                if (graphLine == null)
                    v.SendRebuilt();
            }

            chunkCount = 0;

            if (graphLine == null)
            {
                if (Updated != null)
                    Updated(this);

                return;
            }

            GraphLineChunk currentChunk = null;

            for (int i = 0; i < graphLine.PointCount; i++)
            {
                if (currentChunk == null)
                {
                    if (chunkCount >= chunks.Count)
                    {
                        currentChunk = new GraphLineChunk();
                        chunks.Add(currentChunk);
                    }
                    else
                        currentChunk = chunks[chunkCount];

                    currentChunk.Configure(bounds);
                    // Grown is silenced while the chunk is refilled; a single Rebuilt is raised
                    // when the chunk is done.
                    currentChunk.SendEvents = false;
                    // Feeding the preceding point lets the new chunk find its entry crossing. For
                    // points in, in, out, out, in, the first chunk takes three points and closes.
                    // The next chunk remembers the third point, replaces it with the fourth, and
                    // enters on the segment from the fourth point to the fifth.
                    if (i > 0)
                        currentChunk.TryAddPoint(graphLine[i - 1].Value);
                }

                var point = graphLine[i].Value;
                currentChunk.TryAddPoint(point);
                if (currentChunk.IsComplete)
                {
                    currentChunk.SendEvents = true;
                    currentChunk.SendRebuilt();

                    currentChunk = null;
                    chunkCount++;
                }
            }
            // An unfinished last chunk is still counted, even when every point fed to it lay
            // outside and it holds none.
            if (currentChunk != null)
            {
                currentChunk.SendEvents = true;
                currentChunk.SendRebuilt();
                chunkCount++;
            }

            if (Updated != null)
                Updated(this);
        }

        private void OnGraphLinePointRemoved(IGraphLine<TPoint> sender, int index, TPoint point)
        {
            // A removal can change any chunk, so everything is rebuilt at once and the pending
            // flag is cleared.
            needsRebuild = false;
            Rebuild();
        }

        /// <summary>
        /// Extends only the last chunk and raises ChunkUpdated rather than Updated.
        /// </summary>
        private void OnGraphLinePointAdded(IGraphLine sender)
        {
            GraphLineChunk newChunk = null;
            // Opens the next chunk when none is in use or the last one is closed, reusing a pooled
            // chunk where one exists.
            if (chunkCount == 0 || chunks[chunkCount - 1].IsComplete)
            {
                chunkCount++;

                if (chunkCount > chunks.Count)
                {
                    newChunk = new GraphLineChunk();
                    chunks.Add(newChunk);
                }
                else
                    newChunk = chunks[chunkCount - 1];

                newChunk.Configure(bounds);
                // The point before the new one gives the fresh chunk the start of its entry
                // segment.
                if (graphLine.PointCount > 1)
                    newChunk.TryAddPoint(graphLine[graphLine.PointCount - 2].Value);
            }
            else
                newChunk = chunks[chunkCount - 1];


            newChunk.TryAddPoint(graphLine[graphLine.PointCount - 1].Value);

            if (ChunkUpdated != null)
                ChunkUpdated(this, chunkCount - 1);
        }

        #endregion
        
        #region IGraphLineClipper<TPoint>

        public event GraphLineClipperUpdatedDelegate Updated;
        public event GraphLineChunkUpdatedDelegate ChunkUpdated;

        public Rect Bounds
        {
            get => bounds;
            set
            {
                // Uses a tolerant comparison so tiny float differences do not force a rebuild; a
                // real change only marks the chunks stale.
                if (!Mathf.Approximately(bounds.x, value.x)
                    || !Mathf.Approximately(bounds.y, value.y)
                    || !Mathf.Approximately(bounds.width, value.width)
                    || !Mathf.Approximately(bounds.height, value.height))
                {
                    bounds = value;
                    needsRebuild = true;
                }
            }
        }

        IGraphLine IGraphLineClipper.GraphLine => graphLine;
        public IObservableGraphLine<TPoint> GraphLine
        { 
            get => graphLine;
            set
            {
                // Moves the point event subscriptions from the old line to the new one and marks
                // the chunks stale; assigning the same line does nothing.
                if (graphLine != value)
                {
                    if (graphLine != null)
                    {
                        graphLine.PointRemoved -= OnGraphLinePointRemoved;
                        graphLine.PointAdded -= OnGraphLinePointAdded;
                    }

                    graphLine = value;
                    needsRebuild = true;

                    if (graphLine != null)
                    {
                        graphLine.PointRemoved += OnGraphLinePointRemoved;
                        graphLine.PointAdded += OnGraphLinePointAdded;
                    }

                }
            }
        }

        public int ChunkCount
        {
            get
            {
                // The flag is cleared before Rebuild so that an Updated or Rebuilt handler which
                // reads ChunkCount again does not trigger a second rebuild.
                if (needsRebuild)
                {
                    needsRebuild = false;

                    Rebuild();
                }
                
                return chunkCount;
            }
        }

        public IGraphLineChunk<TPoint> this[int index]
        {
            get
            {
                if (needsRebuild)
                {
                    needsRebuild = false;
                    Rebuild();
                }

                // Bounded by chunkCount, so pooled chunks that are not in use are never handed
                // out.
                if (index < 0 || index >= chunkCount)
                    return null;

                return chunks[index];
            }
        }

        /// <summary>
        /// Forwards to the generic indexer, so this path also runs a pending rebuild.
        /// </summary>
        IGraphLineChunk IGraphLineClipper.this[int index] => this[index];

        #endregion
    }
}
