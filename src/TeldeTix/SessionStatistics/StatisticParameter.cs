/*
 * Identifies a statistic by type, method, order modifier and limit, and compares by value so
 * instances can key hash-based collections; the two-argument constructor uses no order modifier
 * and int.MaxValue as the limit.
 */
using System;

namespace TeldeTix.SessionStatistics
{
	public struct StatisticParameter : IEquatable<StatisticParameter>
	{
		public readonly StatisticType Type;
		public readonly StatisticMethod Method;
		public readonly StatisticOrderModifier OrderModifier;
		public readonly int Limit;
		public readonly bool IsSet;

		public StatisticParameter(StatisticType type, StatisticMethod method)
		{
			Type = type;
			Method = method;
			OrderModifier = StatisticOrderModifier.None;
			Limit = int.MaxValue;
			IsSet = true;
		}

		public StatisticParameter(StatisticType type, StatisticMethod method, StatisticOrderModifier orderModifier, int limit)
		{
			Type = type;
			Method = method;
			OrderModifier = orderModifier;
			Limit = limit;
			IsSet = true;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is StatisticParameter))
			{
				return false;
			}
			StatisticParameter sp = (StatisticParameter)obj;
			return Equals(sp);
		}

		/// <summary>
		/// IsSet is not compared, so a default instance equals one constructed with the enum values
		/// cast from 0 and a Limit of 0.
		/// </summary>
		public bool Equals(StatisticParameter p)
		{
			return
				this.Type == p.Type &&
				this.Method == p.Method &&
				this.OrderModifier == p.OrderModifier &&
				this.Limit == p.Limit;
		}

		public override int GetHashCode()
		{
			// XOR of the four fields gives equal hashes for equal parameters; distinct
			// combinations can collide, for example Type 1 with Limit 0 against Type 0 with Limit
			// 1 when the other fields match.
			return ((int)Type) ^ ((int)Method) ^ ((int)OrderModifier) ^ Limit;
		}

		public static bool operator==(StatisticParameter a, StatisticParameter b)
		{
			return a.Equals(b);
		}
		public static bool operator!=(StatisticParameter a, StatisticParameter b)
		{
			return !a.Equals(b);
		}
	}
}
