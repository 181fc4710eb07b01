// Stand-in for NinjaTrader's bar data: bars built from an instrument's 1-minute bars, their period and type, and the 24 x 7 session iterator.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType
	{
		Second,
		Minute,
		Day,
		Week,
		Month,
		Year,
		Volume
	}

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }

		public int Value { get; set; }
	}

	public class BarsType
	{
		public bool IsIntraday { get; internal set; }

		public bool IsTimeBased { get; internal set; }
	}

	/// <summary>
	/// One bar, stamped with the time at its close.
	/// </summary>
	public class Bar
	{
		public DateTime Time { get; set; }
		public double Open { get; set; }
		public double High { get; set; }
		public double Low { get; set; }
		public double Close { get; set; }
		public long Volume { get; set; }
	}

	public class Bars
	{
		private readonly List<Bar> bars = new List<Bar>();

		/// <summary>
		/// Builds the bars of a period from 1-minute bars in time order. Minute N: a 1-minute bar goes into
		/// the bar that closes at the first multiple of N minutes of the day at or after its time. Day: one
		/// bar per trading day. Volume N: 1-minute bars merge until their volume reaches N. Day and Volume
		/// bars are stamped with their last 1-minute bar's time.
		/// </summary>
		internal Bars(IEnumerable<Bar> minuteBars, BarsPeriod period)
		{
			BarsPeriod	= period;
			BarsType	= new BarsType
			{
				IsIntraday	= period.BarsPeriodType != BarsPeriodType.Day,
				IsTimeBased	= period.BarsPeriodType != BarsPeriodType.Volume
			};
			SessionIterator sessions = new SessionIterator(this);
			foreach (Bar minute in minuteBars)
			{
				Bar last = bars.Count > 0 ? bars[bars.Count - 1] : null;
				DateTime stamp = minute.Time;
				bool merge;
				switch (period.BarsPeriodType)
				{
					case BarsPeriodType.Minute:
						stamp = minute.Time.Date.AddMinutes(Math.Ceiling(minute.Time.TimeOfDay.TotalMinutes / period.Value) * period.Value);
						merge = last != null && last.Time == stamp;
						break;
					case BarsPeriodType.Day:
						merge = last != null && sessions.GetTradingDay(last.Time) == sessions.GetTradingDay(minute.Time);
						break;
					case BarsPeriodType.Volume:
						merge = last != null && last.Volume < period.Value;
						break;
					default:
						throw new NotSupportedException("This host builds Minute, Day and Volume bars, not " + period.BarsPeriodType + ".");
				}
				if (!merge)
				{
					bars.Add(new Bar { Time = stamp, Open = minute.Open, High = minute.High, Low = minute.Low, Close = minute.Close, Volume = minute.Volume });
					continue;
				}
				last.Time	= stamp;
				last.High	= Math.Max(last.High, minute.High);
				last.Low	= Math.Min(last.Low, minute.Low);
				last.Close	= minute.Close;
				last.Volume	+= minute.Volume;
			}
		}

		public BarsPeriod BarsPeriod { get; }

		public BarsType BarsType { get; }

		/// <summary>
		/// Every loaded bar, also those the script has not been updated with yet.
		/// </summary>
		public int Count
		{
			get { return bars.Count; }
		}

		public DateTime GetTime(int index)
		{
			return bars[index].Time;
		}

		/// <summary>
		/// Index of the first bar whose time is at or after the given time; the last bar when the time
		/// is after every bar. Bars are in time order, so this is a binary search.
		/// </summary>
		public int GetBar(DateTime time)
		{
			int low = 0, high = bars.Count;
			while (low < high)
			{
				int middle = (low + high) / 2;
				if (bars[middle].Time < time)
					low = middle + 1;
				else
					high = middle;
			}
			return low < bars.Count ? low : bars.Count - 1;
		}

		internal Bar GetBarAt(int index)
		{
			return bars[index];
		}
	}

	/// <summary>
	/// Trading days of the "Default 24 x 7" hours: every date is a trading day, beginning at midnight, and a
	/// time exactly at midnight belongs to the day it ends.
	/// </summary>
	public class SessionIterator
	{
		public SessionIterator(Bars bars)
		{
		}

		public DateTime GetTradingDay(DateTime time)
		{
			return time.TimeOfDay == TimeSpan.Zero ? time.Date.AddDays(-1) : time.Date;
		}

		public DateTime GetTradingDayBeginLocal(DateTime tradingDay)
		{
			return tradingDay.Date;
		}

		public bool IsTradingDayDefined(DateTime tradingDay)
		{
			return true;
		}
	}
}
