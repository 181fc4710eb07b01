// The start: does the host's part for CSInitialBalance on a chart loaded from a 1-minute data file.
using System;
using System.IO;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.GalveVan;

namespace Example
{
	public static class Program
	{
		/// <summary>
		/// Tick size of the sample data's instrument.
		/// </summary>
		private const double TickSize = 0.25;

		/// <summary>
		/// Arguments: the 1-minute data file and the chart's period, such as "Minute 5". Returns 1 when the
		/// host does not run the indicator because its vendor licence was refused.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: example <1-minute data file> \"<period, e.g. Minute 5>\"");
				return 2;
			}
			string[] period = args[1].Split(' ');
			Chart chart = new Chart(Chart.ReadMinuteBars(File.ReadLines(args[0])), new BarsPeriod
			{
				BarsPeriodType	= Enum.Parse<BarsPeriodType>(period[0]),
				Value			= period.Length > 1 ? int.Parse(period[1]) : 1
			}, TickSize);

			CSInitialBalance indicator = new CSInitialBalance();
			if (indicator.VendorNotification != null)
			{
				Console.WriteLine(indicator.VendorNotification);
				return 1;
			}
			chart.SetDefaults(indicator);
			chart.Run(indicator);
			return 0;
		}
	}
}
