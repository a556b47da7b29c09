/*
 * Pairs a statistic parameter with its computed value and sample count; IsSet is true only when
 * both parts came from a constructor, because a default struct leaves both flags false.
 */
namespace TeldeTix.SessionStatistics
{
	public struct StatisticData
	{
		public readonly float Value;
		public readonly int SampleCount;
		public readonly bool IsSet;

		public StatisticData(float value, int sampleCount)
		{
			Value = value;
			SampleCount = sampleCount;
			IsSet = true;
		}
	}

	public struct Statistic
	{
		public readonly StatisticParameter Parameter;
		public readonly StatisticData Data;

		public Statistic(StatisticParameter parameter, StatisticData data)
		{
			Parameter = parameter;
			this.Data = data;
		}

		/// <summary>
		/// Records a value of 0 from 0 samples, which still counts as set.
		/// </summary>
		public Statistic(StatisticParameter parameter)
		{
			Parameter = parameter;
			Data = new StatisticData(0, 0);
		}

		public bool IsSet
		{
			get
			{
				return Parameter.IsSet && Data.IsSet;
			}
		}
	}
}
