// Stand-in for the NinjaTrader chart that hosts a script: it loads one instrument's bars, runs the script through the host's steps, and keeps its drawings and log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.Gui.Chart
{
	public class Chart
	{
		private readonly List<Bar> minuteBars;
		private readonly Bars primary;

		/// <summary>
		/// A chart of one instrument, given by its 1-minute bars, shown in the primary period.
		/// </summary>
		public Chart(List<Bar> minuteBars, BarsPeriod period, double tickSize)
		{
			this.minuteBars	= minuteBars;
			primary			= new Bars(minuteBars, period);
			TickSize		= tickSize;
		}

		/// <summary>
		/// The instrument's tick size.
		/// </summary>
		public double TickSize { get; }

		/// <summary>
		/// The drawings on the chart, one per tag.
		/// </summary>
		public Dictionary<string, DrawingTool> Drawings { get; } = new Dictionary<string, DrawingTool>();

		public List<(string Message, LogLevel Level)> Log { get; } = new List<(string Message, LogLevel Level)>();

		/// <summary>
		/// Reads NinjaTrader's minute import format, one bar a line: "yyyyMMdd HHmmss;open;high;low;close;volume",
		/// the time at the bar's close.
		/// </summary>
		public static List<Bar> ReadMinuteBars(IEnumerable<string> lines)
		{
			return lines.Where(line => line.Trim().Length > 0).Select(line =>
			{
				string[] f = line.Trim().Split(';');
				return new Bar
				{
					Time	= DateTime.ParseExact(f[0], "yyyyMMdd HHmmss", CultureInfo.InvariantCulture),
					Open	= double.Parse(f[1], CultureInfo.InvariantCulture),
					High	= double.Parse(f[2], CultureInfo.InvariantCulture),
					Low		= double.Parse(f[3], CultureInfo.InvariantCulture),
					Close	= double.Parse(f[4], CultureInfo.InvariantCulture),
					Volume	= long.Parse(f[5], CultureInfo.InvariantCulture)
				};
			}).ToList();
		}

		/// <summary>
		/// The host's first step on a new script: it takes the chart and sets its defaults. The user's
		/// settings go on its properties after this.
		/// </summary>
		public void SetDefaults(NinjaScriptBase script)
		{
			script.Chart = this;
			script.SetState(State.SetDefaults);
		}

		/// <summary>
		/// The host's steps after the settings: Configure on the chart's series, loading the series the script
		/// added, DataLoaded, Historical, then every bar of every series in time order, the primary series
		/// first at equal times.
		/// </summary>
		public void Run(NinjaScriptBase script)
		{
			script.SetBars(new[] { primary });
			script.SetState(State.Configure);
			script.SetBars(new[] { primary }.Concat(script.AddedSeries.Select(period => new Bars(minuteBars, period))).ToArray());
			script.SetState(State.DataLoaded);
			script.SetState(State.Historical);

			Bars[] series = script.BarsArray;
			while (true)
			{
				int next = -1;
				for (int i = 0; i < series.Length; i++)
				{
					int bar = script.CurrentBars[i] + 1;
					if (bar < series[i].Count && (next < 0 || series[i].GetTime(bar) < series[next].GetTime(script.CurrentBars[next] + 1)))
						next = i;
				}
				if (next < 0)
					return;
				script.Update(next);
			}
		}

		internal void AddLog(string message, LogLevel level)
		{
			Log.Add((message, level));
			Console.WriteLine(level + ": " + message);
		}
	}
}
