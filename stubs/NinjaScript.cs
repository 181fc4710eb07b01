// Stand-in for NinjaTrader's NinjaScript base: the state, bar data, plots and services a script uses, set and driven by the chart stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
	public enum State
	{
		SetDefaults,
		Configure,
		DataLoaded,
		Historical
	}

	public enum Calculate
	{
		OnPriceChange
	}

	public abstract class NinjaScriptBase
	{
		protected NinjaScriptBase()
		{
			Time	= new BarValues<DateTime>(this, -1, bar => bar.Time);
			Open	= new BarValues<double>(this, -1, bar => bar.Open);
			High	= new BarValues<double>(this, -1, bar => bar.High);
			Low		= new BarValues<double>(this, -1, bar => bar.Low);
			Close	= new BarValues<double>(this, -1, bar => bar.Close);
			Values	= new Series<double>[0];
		}

		public State State { get; private set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsAutoScale { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool IsOverlay { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public int BarsRequiredToPlot { get; set; }

		/// <summary>
		/// Set when the licence server refused the script's vendor licence. The host does not run such a
		/// script: it shows this notification instead.
		/// </summary>
		public string VendorNotification { get; private set; }

		/// <summary>
		/// The series whose bar is being updated; 0 outside OnBarUpdate.
		/// </summary>
		public int BarsInProgress { get; private set; }

		/// <summary>
		/// Index of each series' current bar, -1 before its first bar.
		/// </summary>
		public int[] CurrentBars { get; private set; }

		public Bars[] BarsArray { get; private set; }

		public int CurrentBar
		{
			get { return CurrentBars[BarsInProgress]; }
		}

		public Bars Bars
		{
			get { return BarsArray[BarsInProgress]; }
		}

		public BarValues<DateTime> Time { get; }
		public BarValues<DateTime>[] Times { get; private set; }
		public BarValues<double> Open { get; }
		public BarValues<double> High { get; }
		public BarValues<double> Low { get; }
		public BarValues<double> Close { get; }

		/// <summary>
		/// The plots, in AddPlot order.
		/// </summary>
		public Series<double>[] Values { get; private set; }

		public double TickSize
		{
			get { return Chart.TickSize; }
		}

		internal Chart Chart { get; set; }

		/// <summary>
		/// Periods asked for by AddDataSeries, loaded by the host after Configure.
		/// </summary>
		internal List<BarsPeriod> AddedSeries { get; } = new List<BarsPeriod>();

		public void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
		{
			Values = Values.Append(new Series<double>(this)).ToArray();
		}

		/// <summary>
		/// Adds a series of the chart's own instrument; this host has one instrument and 24 x 7 hours only.
		/// </summary>
		public void AddDataSeries(string instrumentName, BarsPeriod barsPeriod, string tradingHoursName)
		{
			AddedSeries.Add(barsPeriod);
		}

		public void Log(string message, LogLevel logLevel)
		{
			Chart.AddLog(message, logLevel);
		}

		public void VendorLicense(int productId)
		{
			if (!VendorLicenseServer.IsLicensed(productId))
				VendorNotification = "Vendor license for product " + productId + " was refused, so " + GetType().Name + " will not run. Contact the vendor for a license.";
		}

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		internal void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>
		/// Hands the loaded series to the script, none of them updated yet, and clears the plots.
		/// </summary>
		internal void SetBars(Bars[] bars)
		{
			BarsArray	= bars;
			CurrentBars	= bars.Select(b => -1).ToArray();
			Times		= bars.Select((b, i) => new BarValues<DateTime>(this, i, bar => bar.Time)).ToArray();
			foreach (Series<double> plot in Values)
				plot.Reset(bars[0].Count);
		}

		/// <summary>
		/// Moves a series to its next bar and updates the script with it.
		/// </summary>
		internal void Update(int series)
		{
			CurrentBars[series]++;
			BarsInProgress = series;
			OnBarUpdate();
			BarsInProgress = 0;
		}

		/// <summary>
		/// The absolute index of a bar of a series given in bars ago from its current bar. Bars not yet
		/// updated are out of reach.
		/// </summary>
		internal int BarIndex(int series, int barsAgo)
		{
			int index = CurrentBars[series] - barsAgo;
			if (barsAgo < 0 || index < 0)
				throw new ArgumentOutOfRangeException(nameof(barsAgo), barsAgo, "No bar " + barsAgo + " bars ago on series " + series + ".");
			return index;
		}
	}

	/// <summary>
	/// A value of every bar of one series (of the series in progress when the series is -1), read in bars
	/// ago from that series' current bar.
	/// </summary>
	public class BarValues<T>
	{
		private readonly NinjaScriptBase owner;
		private readonly int series;
		private readonly Func<Bar, T> pick;

		internal BarValues(NinjaScriptBase owner, int series, Func<Bar, T> pick)
		{
			this.owner	= owner;
			this.series	= series;
			this.pick	= pick;
		}

		public T this[int barsAgo]
		{
			get
			{
				int s = series < 0 ? owner.BarsInProgress : series;
				return pick(owner.BarsArray[s].GetBarAt(owner.BarIndex(s, barsAgo)));
			}
		}
	}

	/// <summary>
	/// A script's series, one slot per primary bar: the indexer counts bars ago from CurrentBars[0],
	/// whichever series is in progress. A slot never written is not a valid data point and reads default.
	/// </summary>
	public class Series<T>
	{
		private readonly NinjaScriptBase owner;
		private T[] values = new T[0];
		private bool[] isSet = new bool[0];

		internal Series(NinjaScriptBase owner)
		{
			this.owner = owner;
		}

		public T this[int barsAgo]
		{
			get { return values[owner.BarIndex(0, barsAgo)]; }
			set
			{
				int index		= owner.BarIndex(0, barsAgo);
				values[index]	= value;
				isSet[index]	= true;
			}
		}

		public T GetValueAt(int barIndex)
		{
			return values[barIndex];
		}

		public bool IsValidDataPointAt(int barIndex)
		{
			return isSet[barIndex];
		}

		internal void Reset(int count)
		{
			values	= new T[count];
			isSet	= new bool[count];
		}
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public abstract class Indicator : NinjaScriptBase
	{
	}
}
