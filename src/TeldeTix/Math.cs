/*
 * Provides 2D line geometry and scalar range mapping on floats. XCoord and YCoord wrap a value so
 * the PointAtDistance overloads can tell an x start from a y start; X and Y build these wrappers.
 * At construction, Line classifies itself as None, Horizontal, Vertical or Steep and fills only
 * the fields that kind uses, leaving the others NaN; every query branches on Type. Range stores a
 * Min and Max that may run backwards. GetRangeType labels a range Empty, Positive or Negative, and
 * the clamping, lerp and merge methods branch on that label.
 */
using System;
using UnityEngine;

namespace TeldeTix
{
    public static class Math
    {
        /// <summary>
        /// Marks a value as an x coordinate so overloads can be chosen by argument type; it
        /// converts back to T implicitly.
        /// </summary>
        public struct XCoord<T>
        {
            public readonly T Value;
            public XCoord(T value) { this.Value = value; }

            public static implicit operator T(XCoord<T> x) { return x.Value; }
        }
        public struct YCoord<T>
        {
            public readonly T Value;
            public YCoord(T value) { this.Value = value; }

            public static implicit operator T(YCoord<T> x) { return x.Value; }
        }

        /// <summary>
        /// Lets callers write Math.X(0f) without naming the generic struct, since T is inferred
        /// from the argument.
        /// </summary>
        public static Math.XCoord<T> X<T>(T value)
        {
            return new Math.XCoord<T>(value);
        }
        public static Math.YCoord<T> Y<T>(T value)
        {
            return new Math.YCoord<T>(value);
        }

        /// <summary>
        /// Steep covers every line that is neither horizontal nor vertical, shallow slopes
        /// included, and is the only kind described by slope and intercept.
        /// </summary>
        public enum LineType
        {
            None = 0,
            Horizontal,
            Vertical,
            Steep,
        }
        public struct Line : System.IEquatable<Line>
        {
            /// <summary>
            /// Points whose x and y both agree under Mathf.Approximately give None. Matching x
            /// gives Vertical and matching y gives Horizontal. Anything else gets slope and
            /// intercept; for example, (0,1) to (2,5) gives slope 2 and intercept 1.
            /// </summary>
            public Line(Vector2 start, Vector2 end)
            {
                // A struct constructor must assign every field. Unused fields stay NaN, which
                // Equals uses to skip them and GetX/GetY return for the kinds they do not fit.
                this.x = float.NaN;
                this.y = float.NaN;
                this.slope = float.NaN;
                this.intercept = float.NaN;

                if (Mathf.Approximately(start.x, end.x) && Mathf.Approximately(start.y, end.y))
                {
                    this.Type = LineType.None;
                }
                else if (Mathf.Approximately(start.x, end.x))
                {
                    this.Type = LineType.Vertical;
                    this.x = start.x;
                }
                else if (Mathf.Approximately(start.y, end.y))
                {
                    this.Type = LineType.Horizontal;
                    this.y = start.y;
                }
                else
                {
                    this.Type = LineType.Steep;
                    this.slope = (end.y - start.y) / (end.x - start.x);
                    this.intercept = start.y - this.slope * start.x;
                }
            }

            private readonly float x;
            private readonly float y;
            private readonly float slope;
            public float Slope { get { return this.slope; } }
            private readonly float intercept;

            public readonly LineType Type;

            /// <summary>
            /// For a Steep line, solves y = mx + b for x: with slope 2 and intercept 1, y = 5 gives
            /// x = 2. Other kinds return the stored x, which is NaN for Horizontal and None.
            /// </summary>
            public float GetX(float y)
            {
                // j=m(x)+b  <-> (j-b)/m = x
                if (this.Type == LineType.Steep)
                {
                    return (y - this.intercept) / this.slope;
                }
                return this.x;
            }
            /// <summary>
            /// Returns the stored y, NaN for Vertical and None, unless the line is Steep.
            /// </summary>
            public float GetY(float x)
            {
                // j=m(x)+b  <-> m(x)+b = j
                if (this.Type == LineType.Steep)
                {
                    return this.slope * x + this.intercept;
                }
                return this.y;
            }

            public float this[float x] { get { return this.GetY(x); } }

            public bool IntersectsWith(Line otherLine)
            {
                Vector2 p;
                return this.TryGetIntersectionPoint(otherLine, out p);
            }
            /// <summary>
            /// Returns false, with the point left at zero, when either line is None, when both
            /// share an axis-aligned kind (parallel or coincident), or when two Steep lines have
            /// nearly equal slopes. Every other pairing meets at exactly one point.
            /// </summary>
            public bool TryGetIntersectionPoint(Line other, out Vector2 intersectionPoint)
            {
                intersectionPoint = Vector2.zero;

                if (this.Type == LineType.None || other.Type == LineType.None ||
                    this.Type == other.Type && this.Type != LineType.Steep)
                {
                    return false;
                }
                // Else atleast one of them is horizontal or vertical and since they can't be the same type, it means one of them has to be steep
                else if (this.Type == LineType.Steep)
                {
                    if (other.Type == LineType.Steep)
                    {
                        // Treat as y=mx+b and y=m2x+b2
                        //      => mx+b = m2x+b2
                        //      => b = m2x+b2-mx
                        //      => b-b2+mx=m2x  <- m,b,b2,m2 known
                        //      => (b-b2+mx)/m2 = x
                        // NOTE when slopes are equal they are either parallel (no intersection) or the same line (infinite intersections)
                        if (Mathf.Approximately(this.slope, other.slope))
                        {
                            return false;
                        }
                        // Equating the two equations gives x = (b2 - b) / (m - m2). For y = 2x + 1
                        // and y = -x + 4, x = 3 / 3 = 1 and y = 3.
                        intersectionPoint.x = (other.intercept - this.intercept) / (this.slope - other.slope);
                        intersectionPoint.y = this[intersectionPoint.x];
                    }
                    else if (other.Type == LineType.Vertical)
                    {
                        intersectionPoint.x = other.x;
                        intersectionPoint.y = this[other.x];
                    }
                    else
                    {
                        // The other line is Horizontal here, so solve this line for its fixed y.
                        intersectionPoint.x = this.GetX(other.y);
                        intersectionPoint.y = other.y;
                    }
                    return true;
                }
                // else it's either horizontal or vertical
                else if (this.Type == LineType.Vertical)
                {
                    if (other.Type == LineType.Steep)
                    {
                        intersectionPoint.x = this.x;
                        intersectionPoint.y = other[this.x];
                    }
                    else
                    {
                        // NOTE if both are the same it would be infinite points
                        if (other.Type != LineType.Horizontal)
                            return false;
                        intersectionPoint.x = this.x;
                        intersectionPoint.y = other.y;
                    }
                    return true;
                }
                // else it's horizontal
                else if (this.Type == LineType.Horizontal)
                {
                    if (other.Type == LineType.Steep)
                    {
                        intersectionPoint.x = other.GetX(this.y);
                        intersectionPoint.y = this.y;
                    }
                    else
                    {
                        // NOTE if both are the same it would be infinite points
                        if (other.Type != LineType.Vertical)
                            return false;

                        intersectionPoint.x = other.x;
                        intersectionPoint.y = this.y;
                    }
                    return true;
                }
                return false;
            }
            /// <summary>
            /// None is never parallel to anything. Two lines of the same axis-aligned kind always
            /// count as parallel, coincident ones included. Two Steep lines compare slopes
            /// approximately. Mixed kinds are never parallel.
            /// </summary>
            public bool IsParallelWith(Line other)
            {
                if (this.Type == LineType.None || other.Type == LineType.None)
                {
                    return false;
                }
                else if (this.Type == other.Type)
                {
                    if (this.Type != LineType.Steep)
                    {
                        return true;
                    }
                    else
                    {
                        return Mathf.Approximately(this.slope, other.slope);
                    }
                }
                return false;
            }
            /// <summary>
            /// Returns NaN unless the lines are parallel. It then draws the perpendicular to this
            /// line through the origin, intersects both lines with it, and measures between the two
            /// hits. For y = 0 and y = 3 the perpendicular is x = 0, the hits are (0,0) and (0,3),
            /// and the distance is 3. Coincident lines give 0.
            /// </summary>
            public float DistanceTo(Line other)
            {
                if (!this.IsParallelWith(other))
                {
                    return float.NaN;
                }

                var orthogonal = Line.Orthogonal(this, Vector2.zero);
                Vector2 p;
                if (!this.TryGetIntersectionPoint(orthogonal, out p))
                {
                    // Reached only if the perpendicular fails to cross one of the lines; the
                    // failure is logged and NaN is returned.
                    Debug.LogError("Illegal state 1");
                    return float.NaN;
                }

                Vector2 otherp;
                if (!other.TryGetIntersectionPoint(orthogonal, out otherp))
                {
                    Debug.LogError("Illegal state 2");
                    return float.NaN;
                }

                return (p - otherp).magnitude;
            }

            /// <summary>
            /// Tests the point against the line's equation with Mathf.Approximately. A None line
            /// contains no point.
            /// </summary>
            public bool Contains(Vector2 point)
            {
                if (this.Type == LineType.Steep)
                {
                    return Mathf.Approximately(this[point.x], point.y);
                }
                else if (this.Type == LineType.Vertical)
                {
                    return Mathf.Approximately(this.x, point.x);
                }
                else if (this.Type == LineType.Horizontal)
                {
                    return Mathf.Approximately(this.y, point.y);
                }
                return false;
            }

            /// <summary>
            /// Moves along the line from x0 by a distance measured along the line, not along the x
            /// axis. The formula reduces to x0 + dist / sqrt(1 + m²). With slope 1, x0 = 0 and dist
            /// = √2, that gives x = 1 and the point (1,1). A positive distance always increases x.
            /// Vertical and None lines return null, because an x does not fix a single point on
            /// them.
            /// </summary>
            public Nullable<Vector2> PointAtDistance(XCoord<float> x0, float dist)
            {
                if (this.Type == LineType.Steep)
                {
                    float A = 1f + this.slope * this.slope;
                    float newX0 = ((float)x0 * A + dist * Mathf.Sqrt(A)) / A;
                    float y = this.GetY(newX0);
                    return new Vector2(newX0, y);
                }
                else if (this.Type == LineType.Horizontal)
                {
                    return new Vector2((float)x0 + dist, this.y);
                }
                return null;
            }
            /// <summary>
            /// A Vertical line moves straight along y. Other kinds first convert y0 to an x. For
            /// Horizontal and None that x is NaN, so they return null. For Steep the move follows
            /// the x-based overload, so the distance sign follows x, not y.
            /// </summary>
            public Nullable<Vector2> PointAtDistance(YCoord<float> y0, float dist)
            {
                if (this.Type == LineType.Vertical)
                {
                    return new Vector2(this.x, (float)y0 + dist);
                }
                else
                {
                    float x0 = this.GetX(y0);
                    if (float.IsNaN(x0))
                    {
                        return null;
                    }
                    return this.PointAtDistance(Math.X<float>(x0), dist);
                }
            }

            /// <summary>
            /// Lets the factory methods set the fields directly, without classifying two points.
            /// </summary>
            private Line(LineType type, float x, float y, float slope, float intercept)
            {
                this.Type = type;
                this.x = x;
                this.y = y;
                this.slope = slope;
                this.intercept = intercept;
            }

            public static Line Vertical(float x)
            {
                return new Line(LineType.Vertical, x, float.NaN, float.NaN, float.NaN);
            }
            public static Line Horizontal(float y)
            {
                return new Line(LineType.Horizontal, float.NaN, y, float.NaN, float.NaN);
            }
            /// <summary>
            /// Builds the perpendicular through the pivot. A horizontal line becomes a vertical
            /// line at pivot.x, and a vertical line becomes a horizontal line at pivot.y. A Steep
            /// line gets slope tan(atan(m) + π/2), which is about -1/m: m = 1 with pivot (0,0)
            /// gives slope ≈ -1 and intercept 0.
            /// </summary>
            public static Line Orthogonal(Line line, Vector2 pivot)
            {
                if (line.Type == LineType.None)
                {
                    // The default Line is Type None with all fields zero, not NaN.
                    return new Line();
                }
                else if (line.Type == LineType.Horizontal)
                {
                    return Line.Vertical(pivot.x);
                }
                else if (line.Type == LineType.Vertical)
                {
                    return Line.Horizontal(pivot.y);
                }
                else
                {
                    float n = Mathf.Tan(Mathf.Atan(line.slope) + Mathf.PI / 2f);
                    // y = mx + b
                    // b = y - mx
                    float b = pivot.y - n * pivot.x;
                    return new Line(LineType.Steep, float.NaN, float.NaN, n, b);
                }
            }
            /// <summary>
            /// A distance of 0 returns the line itself. Horizontal and vertical lines shift their
            /// constant. A Steep line goes perpendicular from its y-intercept, steps the distance
            /// along that perpendicular, and turns perpendicular again there. For y = x and √2: the
            /// perpendicular y = -x reaches (1,-1), which gives y = x - 2, √2 away. None returns
            /// the default line.
            /// </summary>
            public static Line Parallel(Line line, float distance)
            {
                if (Mathf.Approximately(distance, 0))
                {
                    return line;
                }
                else if (line.Type == LineType.Horizontal)
                {
                    return Line.Horizontal(line.y + distance);
                }
                else if (line.Type == LineType.Vertical)
                {
                    return Line.Vertical(line.x + distance);
                }
                else if (line.Type == LineType.Steep)
                {
                    // Go perpendicular from the y-intercept, take the point that is distance units away from it
                    // and go orthogonal again using that point as the pivot.
                    float yIntercept = line.GetY(0);
                    Line orthogonal = Line.Orthogonal(line, new Vector2(0, yIntercept));
                    Nullable<Vector2> p = orthogonal.PointAtDistance(Math.X<float>(0), distance);
                    if (p.HasValue)
                    {
                        return Line.Orthogonal(orthogonal, p.Value);
                    }
                }
                return new Line();
            }

            /// <summary>
            /// Kinds must match. Then for each field, both sides must be NaN, or both non-NaN and
            /// approximately equal. Since unused fields are NaN, only the fields a kind uses are
            /// really compared.
            /// </summary>
            public bool Equals(Line other)
            {
                if (this.Type != other.Type)
                    return false;

                if (float.IsNaN(this.x) != float.IsNaN(other.x))
                    return false;
                if (!float.IsNaN(this.x) && !Mathf.Approximately(this.x, other.x))
                    return false;

                if (float.IsNaN(this.y) != float.IsNaN(other.y))
                    return false;
                if (!float.IsNaN(this.y)&& !Mathf.Approximately(this.y, other.y))
                    return false;

                if (float.IsNaN(this.slope) != float.IsNaN(other.slope))
                    return false;
                if (!float.IsNaN(this.slope) && !Mathf.Approximately(this.slope, other.slope))
                    return false;
                if (float.IsNaN(this.intercept) != float.IsNaN(other.intercept))
                    return false;
                if (!float.IsNaN(this.intercept) && !Mathf.Approximately(this.intercept, other.intercept))
                    return false;
                return true;
            }
            public static bool operator ==(Line a, Line b)
            {
                return a.Equals(b);
            }
            public static bool operator !=(Line a, Line b)
            {
                return !a.Equals(b);
            }
        }

        public enum RangeType
        {
            Empty = 0,
            Positive = 1,
            Negative = 2,
        }
        /// <summary>
        /// Min may exceed Max, which makes the range Negative. Contains and clamping use the
        /// interval between the two ends, while Lerp still runs from Min toward Max.
        /// </summary>
        public struct Range : System.IEquatable<Range>
        {
            public static readonly Range Normalized01 = new Range(0, 1);
            /// <summary>
            /// Lerp on this range maps 0 to 1 and 1 to 0.
            /// </summary>
            public static readonly Range Normalized01Reverse = new Range(1, 0);

            /// <summary>
            /// Tolerance used by Equals when comparing ends.
            /// </summary>
            public const float Epsilon = 0.0001f;

            public readonly float Min;
            public readonly float Max;
            public readonly RangeType Type;
            /// <summary>
            /// Built once at construction. It stays null for Empty ranges and for a default Range,
            /// and ToString then returns "{}".
            /// </summary>
            private readonly string stringRepresentation;

            public Range(float min, float max)
            {
                this.stringRepresentation = null;
                this.Min = min;
                this.Max = max;
                this.Type = Math.GetRangeType(min, max);

                if (this.Type != RangeType.Empty)
                {
                    this.stringRepresentation = string.Format("{{ min: {0}, max: {1} }}", this.Min, this.Max);
                }
            }
            /// <summary>
            /// Both ends are inclusive in either direction, so Range(5,2) contains 3. An Empty
            /// range contains only values approximately equal to Min.
            /// </summary>
            public bool Contains(float value)
            {
                if (this.Type == RangeType.Positive)
                {
                    return value >= this.Min && value <= this.Max;
                }
                else if (this.Type == RangeType.Negative)
                {
                    return value >= this.Max && value <= this.Min;
                }
                // else
                return Mathf.Approximately(value, this.Min);
            }
            /// <summary>ALWAYS legal, even if range is empty!</summary>
            public float Constrain(float value)
            {
                // Clamps a copy through the ref overload and discards the changed flag.
                this.Constrain(ref value);
                return value;
            }
            /// <summary>
            /// Clamps into the interval between the two ends and returns true only when the value
            /// moved: Range(10,0) turns 12 into 10. An Empty range never changes the value and
            /// returns false.
            /// </summary>
            public bool Constrain(ref float value)
            {
                if (this.Type == RangeType.Positive)
                {
                    if (value < this.Min)
                    {
                        value = this.Min;
                        return true;
                    }
                    else if (value > this.Max)
                    {
                        value = this.Max;
                        return true;
                    }
                }
                else if (this.Type == RangeType.Negative)
                {
                    if (value < this.Max)
                    {
                        value = this.Max;
                        return true;
                    }
                    else if (value > this.Min)
                    {
                        value = this.Min;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Fails for a value outside the range. For an Empty range, a value near Min succeeds
            /// with 0.
            /// </summary>
            public bool TryInverseLerp(float value, out float ranged)
            {
                ranged = 0;
                if (!this.Contains(value))
                {
                    return false;
                }
                ranged = this.DoUncheckedInverseLerp(value);
                return true;
            }
            /// <summary>
            /// Rejects inputs outside [0,1] and leaves Min in the output. Range(10,0) with 0.25
            /// gives 10 + (-10 × 0.25) = 7.5.
            /// </summary>
            public bool TryLerp(float ranged, out float value)
            {
                value = this.Min;
                if (ranged < 0 || ranged > 1)
                {
                    return false; 
                }

                value = this.DoUncheckedLerp(ranged);
                return true;
            }

            /// <summary>
            /// Clamps the position to [0,1] rather than failing. Range(10,0) with 4 gives (4 - 10)
            /// / (0 - 10) = 0.6, and with 12 gives -0.2, clamped to 0.
            /// </summary>
            public float InverseLerp(float value)
            {
                float ranged = this.DoUncheckedInverseLerp(value);
                ranged = ranged < 0 ? 0 : (ranged > 1 ? 1 : ranged);
                return ranged;
            }
            /// <summary>
            /// The output is clamped to the interval, not the input. An Empty range returns Min.
            /// </summary>
            public float Lerp(float ranged)
            {
                float value = this.DoUncheckedLerp(ranged);
                if (this.Type == RangeType.Positive)
                {
                    value = value < this.Min ? this.Min : (value > this.Max ? this.Max : value);
                }
                else if (this.Type == RangeType.Negative)
                {
                    value = value < this.Max ? this.Max : (value > this.Min ? this.Min : value);
                }
                return value;
            }

            /// <summary>
            /// Maps a difference, not a position, as a fraction of the signed span, clamped to
            /// [-1,1]. Range(10,0) with 5 gives -0.5, so the sign flips for Negative ranges.
            /// </summary>
            public float InverseLerpDelta(float value)
            {
                float ranged = this.DoUncheckedDeltaInverseLerp(value);
                return ranged < -1 ? -1 : (ranged > 1 ? 1 : ranged);
            }
            /// <summary>
            /// Scales by the signed span and clamps to plus or minus its absolute size. An Empty
            /// range returns 0.
            /// </summary>
            public float LerpDelta(float ranged)
            {
                float value = this.DoUncheckedDeltaLerp(ranged);
                if (this.Type != RangeType.Empty)
                {
                    float max = Mathf.Abs(this.Max - this.Min);
                    value = value < -max ? -max : (value > max ? max : value);
                }
                return value;
            }

            /// <summary>
            /// These helpers do no clamping. The Empty checks keep them from dividing by a span
            /// that is near zero.
            /// </summary>
            private float DoUncheckedInverseLerp(float value)
            {
                if (this.Type != RangeType.Empty)
                {
                    return (value - this.Min) / (this.Max - this.Min);
                }
                return 0;
            }
            private float DoUncheckedLerp(float value)
            {
                if (this.Type != RangeType.Empty)
                {
                    return this.Min + (this.Max - this.Min) * value;
                }
                return this.Min;
            }

            private float DoUncheckedDeltaInverseLerp(float value)
            {
                if (this.Type != RangeType.Empty)
                {
                    return value / (this.Max - this.Min);
                }
                return 0;
            }
            private float DoUncheckedDeltaLerp(float value)
            {
                if (this.Type != RangeType.Empty)
                {
                    return (this.Max - this.Min) * value;
                }
                return 0;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (!(obj is Range))
                    return false;

                return this.Equals((Range)obj);
            }

            /// <summary>
            /// Equal when the types match and both ends are within Epsilon.
            /// </summary>
            public bool Equals(Range other)
            {
                return this.Type == other.Type &&
                    Mathf.Abs(this.Min - other.Min) < Range.Epsilon &&
                    Mathf.Abs(this.Max - other.Max) < Range.Epsilon;
            }

            /// <summary>
            /// XORs the type with the floored ends.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)this.Type ^ Mathf.FloorToInt(this.Min) ^ Mathf.FloorToInt(this.Max);
            }

            /// <summary>
            /// An Empty range can merge with anything, but Positive and Negative ranges cannot
            /// merge with each other.
            /// </summary>
            public static bool CanBeMerged(Range left, Range right)
            {
                return left.Type == RangeType.Empty || right.Type == RangeType.Empty || left.Type == right.Type;
            }

            /// <summary>
            /// Returns the default Empty range when the two cannot merge. Otherwise it returns the
            /// hull of both in the direction they share: Range(10,5) merged with Range(8,2) gives
            /// Range(10,2).
            /// </summary>
            public static Range Merge(Range left, Range right)
            {
                if (!Range.CanBeMerged(left, right))
                {
                    return new Range();
                }

                if (left.Type == right.Type)
                {
                    if (left.Type == RangeType.Positive)
                    {
                        return new Range(Mathf.Min(left.Min, right.Min), Mathf.Max(left.Max, right.Max));
                    }
                    else if (left.Type == RangeType.Negative)
                    {
                        return new Range(Mathf.Max(left.Min, right.Min), Mathf.Min(left.Max, right.Max));
                    }
                    else if (left.Min > right.Min)
                    {
                        // Two Empty ranges span between their points in the positive direction:
                        // points 5 and 2 give Range(2,5). Equal points give another Empty range.
                        return new Range(right.Min, left.Min);
                    }
                    else// left.Min < right.Min
                    {
                        return new Range(left.Min, right.Min);
                    }
                }
                else
                {
                    // An Empty range acts as a single point taking the other range's direction:
                    // Range(7,7) with Range(0,5) gives Range(0,7).
                    if (left.Type == RangeType.Empty)
                    {
                        if (right.Type == RangeType.Positive)
                        {
                            return new Range(Mathf.Min(left.Min, right.Min), Mathf.Max(left.Max, right.Max));
                        }
                        else
                        {
                            return new Range(Mathf.Max(left.Min, right.Min), Mathf.Min(left.Max, right.Max));
                        }
                    }
                    else
                    {
                        if (left.Type == RangeType.Positive)
                        {
                            return new Range(Mathf.Min(left.Min, right.Min), Mathf.Max(left.Max, right.Max));
                        }
                        else
                        {
                            return new Range(Mathf.Max(left.Min, right.Min), Mathf.Min(left.Max, right.Max));
                        }
                    }
                }
            }

            public override string ToString()
            {
                if (this.stringRepresentation == null)
                    return "{}";
                return this.stringRepresentation;
            }
            /// <summary>
            /// Swapping the ends turns Positive into Negative and back; an Empty range stays Empty.
            /// </summary>
            public static Range Reverse(Range other)
            {
                return new Range(other.Max, other.Min);
            }
            /// <summary>
            /// Reverses anything that is not Positive, so an Empty range gets swapped ends but
            /// stays Empty.
            /// </summary>
            public static Range EnsurePositive(Range other)
            {
                if (other.Type != RangeType.Positive)
                    return Range.Reverse(other);
                return other;
            }
        }

        /// <summary>
        /// The span counts as zero under Mathf.Approximately. (3,3) is Empty, (1,4) is Positive and
        /// (4,1) is Negative.
        /// </summary>
        public static RangeType GetRangeType(float min, float max)
        {
            if (Mathf.Approximately(max - min, 0))
            {
                return RangeType.Empty;
            }
            else if (max > min)
            {
                return RangeType.Positive;
            }
            else
            {
                return RangeType.Negative;
            }
        }
    }
}
