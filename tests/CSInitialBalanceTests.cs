using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.GalveVan;
using Xunit;

namespace IndicatorTests
{
	/// <summary>
	/// Runs the indicator on a chart made from a few 1-minute bars (Minute 5 unless a test says otherwise,
	/// tick size 0.25, default session 09:30-16:00) and checks its plots per primary bar, its drawings and
	/// its log. Each bar is "yyyyMMdd HHmmss;open;high;low;close;volume", stamped at its close.
	/// </summary>
	public class CSInitialBalanceTests
	{
		/// <summary>
		/// 09:26 is before the session, 09:30 closes exactly at its start (so counts for the day only), and
		/// 09:33 to 09:41 are session bars. Day range 120/80, session 115/90 (open 100, close 112), opening
		/// range 105/98, IB to 09:40 107/98, overnight 101/99.
		/// </summary>
		private static readonly string[] DayOne =
		{
			"20240102 092600;100;101;99;100;100",
			"20240102 093000;100;120;80;100;100",
			"20240102 093300;100;105;98;104;100",
			"20240102 094000;104;107;101;106;100",
			"20240102 094100;106;115;90;112;100"
		};

		/// <summary>
		/// Bars after the session end: overnight 114/110.
		/// </summary>
		private static readonly string[] Evening =
		{
			"20240102 160100;112;113;111;112;100",
			"20240102 160200;112;114;110;113;100"
		};

		/// <summary>
		/// Both bars open day two's session: 09:31 lands in the 09:35 bar and 09:36 in the 09:40
		/// bar, so that day's IB and session range are 206/199.
		/// </summary>
		private static readonly string[] DayTwo =
		{
			"20240103 093100;200;204;199;203;100",
			"20240103 093600;203;206;202;205;100"
		};

		/// <summary>
		/// Bars must be in time order, because Bars merges each 1-minute bar only into the newest
		/// bar and GetBar searches by time; this order keeps them sorted.
		/// </summary>
		private static readonly string[] TwoDays = DayOne.Concat(Evening).Concat(DayTwo).ToArray();

		/// <summary>
		/// Each Run replaces both fields, so At and Drawn always read the most recent run within a
		/// test.
		/// </summary>
		private Chart chart;
		private CSInitialBalance indicator;

		/// <summary>
		/// The host's steps behind the licence check: defaults, the test's settings, then the run.
		/// </summary>
		private void Run(IEnumerable<string> bars, Action<CSInitialBalance> settings,
			BarsPeriodType type = BarsPeriodType.Minute, int value = 5)
		{
			// Program.Main stops at the licence check, and the stub server refuses every licence,
			// so the tests skip that check and run the indicator anyway.
			chart		= new Chart(Chart.ReadMinuteBars(bars), new BarsPeriod { BarsPeriodType = type, Value = value }, 0.25);
			indicator	= new CSInitialBalance();
			chart.SetDefaults(indicator);
			// The settings must come after SetDefaults, which would otherwise reset them, and
			// before Run, whose Configure step reads them.
			settings(indicator);
			chart.Run(indicator);
		}

		/// <summary>
		/// The plot on the primary bar that closes at "yyyyMMdd HHmm", or null where nothing was written.
		/// </summary>
		private double? At(Series<double> plot, string time)
		{
			DateTime close = DateTime.ParseExact(time, "yyyyMMdd HHmm", CultureInfo.InvariantCulture);
			// GetBar returns the first bar at or after the time, or the last bar when the time is
			// later than every bar.
			int bar = indicator.BarsArray[0].GetBar(close);
			// A time that is not exactly a primary close would otherwise read a neighbouring bar
			// without any error.
			Assert.Equal(close, indicator.BarsArray[0].GetTime(bar));
			return plot.IsValidDataPointAt(bar) ? plot.GetValueAt(bar) : (double?)null;
		}

		private T Drawn<T>(string tag) where T : DrawingTool
		{
			// The dictionary indexer throws when the tag was never drawn, so a missing drawing
			// fails the test here.
			return Assert.IsType<T>(chart.Drawings[tag]);
		}

		[Fact]
		public void DayLevelsFollowTheDayThatStartsAtTheResetTime()
		{
			Run(new[]
			{
				"20240101 183000;10;12;9;11;100",
				"20240102 175900;11;13;8;12;100",
				"20240102 180100;20;22;19;21;100"
			}, i => { i.ShowOpen = i.ShowHigh = i.ShowLow = i.ShowMid = true; i.DayResetTime = new TimeSpan(18, 0, 0); });

			// 18:30 and 17:59 fall in the day that began at 18:00 on 1 January: open 10, high
			// max(12, 13) = 13, low min(9, 8) = 8, mid (13 + 8) / 2 = 10.5.
			Assert.Equal(new double?[] { 10, 13, 8, 10.5 }, new[] { indicator.CurrentOpen, indicator.CurrentHigh, indicator.CurrentLow, indicator.CurrentMid }.Select(p => At(p, "20240102 1800")));
			// The 18:01 bar starts the new day, so its own values give 20/22/19 and a mid of 20.5.
			Assert.Equal(new double?[] { 20, 22, 19, 20.5 }, new[] { indicator.CurrentOpen, indicator.CurrentHigh, indicator.CurrentLow, indicator.CurrentMid }.Select(p => At(p, "20240102 1805")));

			// On a 7-minute chart the bar closing at 18:05 ends with the 18:00 bar, which starts the new day and opens none.
			Run(new[]
			{
				"20240102 175900;11;13;8;12;100",
				"20240102 180000;12;12;11;11;100",
				"20240102 180600;20;22;19;21;100"
			}, i => { i.ShowOpen = i.ShowHigh = i.ShowLow = i.ShowMid = true; i.DayResetTime = new TimeSpan(18, 0, 0); }, BarsPeriodType.Minute, 7);

			// At 7 minutes, 17:59 is 1079 minutes and 18:00 is 1080, and both round up to 155 x 7
			// = 1085, which is 18:05.
			Assert.All(new[] { indicator.CurrentOpen, indicator.CurrentHigh, indicator.CurrentLow, indicator.CurrentMid }, p => Assert.Null(At(p, "20240102 1805")));
		}

		[Fact]
		public void SessionLevelsStayInsideASessionThatCrossesMidnight()
		{
			Run(new[]
			{
				"20240102 225900;100;101;99;100;100",
				"20240102 230100;100;103;100;102;100",
				"20240102 235900;102;104;101;103;100",
				"20240103 000000;103;103;102;103;100",
				"20240103 000100;103;103;98;99;100",
				"20240103 020100;99;110;90;100;100"
			}, i => { i.SessionTimeStart = new TimeSpan(23, 0, 0); i.SessionTimeEnd = new TimeSpan(2, 0, 0); });

			// 22:59 rounds up to the 23:00 bar and lies before the session start, so nothing is
			// written there.
			Assert.Null(At(indicator.SessionHigh, "20240102 2300"));
			Assert.Equal(103, At(indicator.SessionHigh, "20240102 2305"));
			// The session holds 23:01, 23:59, 00:00 and 00:01: high 104, low 98, open 100 from
			// 23:01, mid (104 + 98) / 2 = 101.
			Assert.Equal(new double?[] { 104, 98, 100, 101 }, new[] { indicator.SessionHigh, indicator.SessionLow, indicator.SessionOpen, indicator.CurrentSessionMid }.Select(p => At(p, "20240103 0005")));
			// 02:01 lies after the 02:00 end, so the bar closing at 02:05 gets no session level.
			Assert.Null(At(indicator.SessionHigh, "20240103 0205"));
			// The bar at midnight starts a new day inside the session, which goes on.
			Assert.Null(At(indicator.PriorSessionHigh, "20240103 0005"));
		}

		[Fact]
		public void OpeningRangeComesFromItsWindowAndStaysAfterIt()
		{
			Run(DayOne, i => i.ShowOpenRangeMid = true);

			Assert.Null(At(indicator.OpenRangeHigh, "20240102 0930"));
			// The 09:40 bar's high of 107 is not included at 09:45, so under default settings the
			// window closes before that bar.
			foreach (string time in new[] { "20240102 0935", "20240102 0945" })
				Assert.Equal(new double?[] { 105, 98, 101.5 }, new[] { indicator.OpenRangeHigh, indicator.OpenRangeLow, indicator.OpenRangeMid }.Select(p => At(p, time)));
		}

		[Fact]
		public void InitialBalanceComesFromItsWindow()
		{
			Run(DayOne, i => i.IBTimeEnd = new TimeSpan(9, 40, 0));

			// The only bar in the window by 09:30 closes exactly at the session start, so the IB
			// has nothing to show there.
			Assert.Null(At(indicator.CurrentIBHigh, "20240102 0930"));
			// IB from the 09:33 and 09:40 bars: max(105, 107) and min(98, 101); the 09:41 bar's
			// 115/90 falls after the window and is not counted.
			Assert.Equal(107, At(indicator.CurrentIBHigh, "20240102 0945"));
			Assert.Equal(98, At(indicator.CurrentIBLow, "20240102 0945"));

			// A session from 18:00 to 16:00 holds the next morning's IB and opening range.
			Run(DayOne, i => { i.SessionTimeStart = new TimeSpan(18, 0, 0); i.SessionTimeEnd = new TimeSpan(16, 0, 0); i.IBTimeEnd = new TimeSpan(9, 40, 0); });

			// The same morning bars give the same IB and opening range when the session opens the
			// previous evening.
			Assert.Equal(new double?[] { 107, 98, 105 }, new[] { indicator.CurrentIBHigh, indicator.CurrentIBLow, indicator.OpenRangeHigh }.Select(p => At(p, "20240102 0945")));
		}

		[Fact]
		public void InitialBalanceExtensionsAppearAfterTheWindowEnds()
		{
			Run(DayOne, i => { i.IBTimeEnd = new TimeSpan(9, 40, 0); i.ShowIBExtensions = true; });

			// 09:40 is the window's last bar, so extensions are not drawn yet.
			Assert.Null(At(indicator.CurrentIBHighExt50, "20240102 0940"));
			// IB range 107 - 98 = 9: 50% adds 4.5 (111.5 and 93.5), 100% adds 9 (116 and 89).
			Assert.Equal(new double?[] { 111.5, 116, 93.5, 89 }, new[] { indicator.CurrentIBHighExt50, indicator.CurrentIBHighExt100, indicator.CurrentIBLowExt50, indicator.CurrentIBLowExt100 }.Select(p => At(p, "20240102 0945")));
		}

		[Fact]
		public void CustomExtensionsDrawOnlyTheValidPercentages()
		{
			// The empty entry, "x" and "-5" give no lines; only 10 and 25 are drawn.
			Run(DayOne, i => { i.IBTimeEnd = new TimeSpan(9, 40, 0); i.ShowCustomExtensions = true; i.IBExtensionList = "10, 25,,x,-5"; });

			Assert.Equal(new[] { "IBHighExt10", "IBHighExt25", "IBLowExt10", "IBLowExt25" }, chart.Drawings.Where(d => d.Value is Line).Select(d => d.Key).OrderBy(t => t, StringComparer.Ordinal));
			// 10% of 9 is 0.9 and 25% is 2.25, added above 107 and below 98.
			var expected = new Dictionary<string, double> { { "IBHighExt10", 107.9 }, { "IBHighExt25", 109.25 }, { "IBLowExt10", 97.1 }, { "IBLowExt25", 95.75 } };
			foreach (var tag in expected)
			{
				Line line = Drawn<Line>(tag.Key);
				// Nine decimals allow for floating-point error in values such as 107.9.
				Assert.Equal(tag.Value, line.StartAnchor.Price, 9);
				Assert.Equal(tag.Value, line.EndAnchor.Price, 9);
				// Lines run from the session's first primary bar at 09:30 to the newest bar at
				// 09:45.
				Assert.Equal(new DateTime(2024, 1, 2, 9, 30, 0), line.StartAnchor.Time);
				Assert.Equal(new DateTime(2024, 1, 2, 9, 45, 0), line.EndAnchor.Time);
			}

			// After the session the IB is unset, so the extension labels stay where its last bar put them.
			Run(DayOne.Concat(Evening), i => { i.IBTimeEnd = new TimeSpan(9, 40, 0); i.ShowCustomExtensions = i.ShowTextLabels = true; i.IBExtensionList = "10"; });

			Assert.All(new[] { "LabelIBHighExt10% Extension", "LabelIBLowExt10% Extension" }, tag =>
			{
				// IsFinite checks that the labels never took a price from the unset IB.
				Assert.True(double.IsFinite(Drawn<Text>(tag).Anchor.Price));
				Assert.Equal(new DateTime(2024, 1, 2, 9, 45, 0), Drawn<Text>(tag).Anchor.Time);
			});
		}

		[Fact]
		public void ShadingDrawsOneRectanglePerDayOverTheInitialBalance()
		{
			Run(TwoDays, i => { i.IBTimeEnd = new TimeSpan(9, 40, 0); i.ShadeInitialBalance = true; i.InitialBalanceShade = Brushes.DodgerBlue; i.ShadeOpacity = 40; });

			Rectangle[] shades = chart.Drawings.Values.OfType<Rectangle>().OrderBy(r => r.StartAnchor.Time).ToArray();
			// One rectangle per day, drawn from the session start to its end, 16:00.
			Assert.Equal(new[] { new DateTime(2024, 1, 2, 9, 30, 0), new DateTime(2024, 1, 3, 9, 30, 0) }, shades.Select(r => r.StartAnchor.Time));
			Assert.Equal(new[] { new DateTime(2024, 1, 2, 16, 0, 0), new DateTime(2024, 1, 3, 16, 0, 0) }, shades.Select(r => r.EndAnchor.Time));
			// Each rectangle spans its own day's IB: 107/98 on day one and 206/199 on day two.
			Assert.Equal(new double[] { 107, 206 }, shades.Select(r => r.StartAnchor.Price));
			Assert.Equal(new double[] { 98, 199 }, shades.Select(r => r.EndAnchor.Price));
			// Brushes are compared by colour, so the chosen brush matches even if the indicator
			// holds another instance.
			Assert.All(shades, r => { Assert.Equal(Brushes.DodgerBlue, r.AreaBrush); Assert.Equal(40, r.AreaOpacity); Assert.Equal(0, r.ZOrder); });
		}

		[Fact]
		public void SecondDayHoldsThePriorSessionAndPriorInitialBalance()
		{
			Run(TwoDays, i => { i.IBTimeEnd = new TimeSpan(9, 40, 0); i.ShowPriorSessionMid = i.ShowPriorIB = true; });

			// Day one's session: high 115, low 90, close 112 from 09:41, mid (115 + 90) / 2 =
			// 102.5; IB 107/98 to 09:40.
			Assert.Equal(new double?[] { 115, 90, 112, 102.5, 107, 98 },
				new[] { indicator.PriorSessionHigh, indicator.PriorSessionLow, indicator.PriorSessionClose, indicator.PriorSessionMid, indicator.PriorIBHigh, indicator.PriorIBLow }.Select(p => At(p, "20240103 0940")));
		}

		[Fact]
		public void SecondDayHoldsThePriorDayRange()
		{
			Run(TwoDays, i => i.ShowPriorDayHigh = i.ShowPriorDayLow = true);

			// The day range includes the 09:30 bar's 120/80, which the session ignores, and the
			// evening's 114/110 does not go beyond it.
			Assert.Equal(120, At(indicator.PriorDayHigh, "20240103 0940"));
			Assert.Equal(80, At(indicator.PriorDayLow, "20240103 0940"));
		}

		[Fact]
		public void OvernightRangeComesFromBarsOutsideTheSession()
		{
			Run(DayOne, i => i.ShowOvernightHigh = i.ShowOvernightLow = true);

			// 09:30 and 09:26 share a primary bar, but only 09:26 counts as overnight, so the
			// 120/80 of 09:30 is left out.
			Assert.Equal(101, At(indicator.OvernightHigh, "20240102 0945"));
			Assert.Equal(99, At(indicator.OvernightLow, "20240102 0945"));
		}

		[Theory]
		[InlineData(100.25, 100.625)]	// closer than 10 x 0.25: pushed to 100 + 10 / 4 x 0.25
		[InlineData(101, 101)]			// overlapping, but the push would move it down: it stays
		[InlineData(103, 103)]			// apart: it stays
		public void TextLabelsSitAtTheNewestBarAndPushTheUpperOneUp(double sessionHigh, double labelY)
		{
			Run(new[]
			{
				"20240102 093100;100;" + sessionHigh.ToString(CultureInfo.InvariantCulture) + ";100;100;100",
				"20240102 093600;100;100;100;100;100"
			}, i =>
			{
				i.ShowTextLabels = true;
				// All other levels are off, so Session Low and Session High are the only labels
				// left to check.
				i.ShowSessionMid = i.ShowSessionOpen = i.ShowOpenRange = i.ShowIB = false;
				i.ShowPriorSessionHigh = i.ShowPriorSessionLow = i.ShowPriorSessionClose = false;
			});

			Text[] labels = chart.Drawings.Values.OfType<Text>().OrderBy(t => t.Anchor.Price).ToArray();
			Assert.Equal(new[] { "\t Session Low", "\t Session High" }, labels.Select(t => t.DisplayText));
			Assert.Equal(new[] { 100, labelY }, labels.Select(t => t.Anchor.Price));
			// 09:36 lands in the 09:40 bar, the newest one, where both labels sit.
			Assert.All(labels, t => Assert.Equal(new DateTime(2024, 1, 2, 9, 40, 0), t.Anchor.Time));
			// The upper label is the same object kept under its tag, not a second drawing.
			Assert.Same(labels[1], chart.Drawings["LabelSessionHigh"]);
		}

		[Fact]
		public void LastTradingDayOptionsHoldBackEarlierDays()
		{
			Run(TwoDays, i => i.ShowLastTradingDayOnly = true);
			// Day one is not the last trading day, so nothing is written there.
			Assert.Null(At(indicator.SessionHigh, "20240102 0945"));
			Assert.Equal(206, At(indicator.SessionHigh, "20240103 0940"));

			Run(TwoDays, i => { i.ShowLastTradingDayOnlyPriorDay = true; i.ShowOvernightHigh = true; });
			Assert.Equal(115, At(indicator.SessionHigh, "20240102 0945"));
			// 16:05 is included because the evening bars lie outside day one's session and still
			// must not show overnight levels.
			Assert.All(new[] { "20240102 0930", "20240102 0945", "20240102 1605" }, time =>
			{
				Assert.Null(At(indicator.PriorSessionHigh, time));
				Assert.Null(At(indicator.OvernightHigh, time));
			});
			Assert.Equal(115, At(indicator.PriorSessionHigh, "20240103 0940"));
			// Day two's overnight high comes from the 16:02 bar's 114 on the evening before.
			Assert.Equal(114, At(indicator.OvernightHigh, "20240103 0940"));
		}

		[Fact]
		public void DayChartShowsTheIntradayNoticeAndLogsAnAlert()
		{
			// Day bars have IsIntraday false, which makes the indicator draw the notice instead of
			// its levels.
			Run(TwoDays, i => { }, BarsPeriodType.Day, 1);

			Assert.Equal(NinjaTrader.Custom.Resource.CurrentDayOHLError, Drawn<TextFixed>("NinjaScriptInfo").DisplayText);
			// The log message is compared as it stands, not against the resource text.
			Assert.Contains(("CurrentDayOHLMError", LogLevel.Alert), chart.Log);
		}

		[Fact]
		public void VolumeChartPutsLevelsOnThePrimaryBarInProgress()
		{
			// Each minute has volume 100 and a bar closes once it reaches 200, so 09:31 and 09:32
			// make the 09:32 bar and 09:33 and 09:34 make the 09:34 bar.
			Run(new[]
			{
				"20240102 093100;100;101;100;100;100",
				"20240102 093200;100;102;100;100;100",
				"20240102 093300;100;105;100;100;100",
				"20240102 093400;100;106;100;100;100"
			}, i => { }, BarsPeriodType.Volume, 200);

			// 09:33 belongs to the bar closing at 09:34 but lands on the 09:32 bar, still the newest.
			Assert.Equal(105, At(indicator.SessionHigh, "20240102 0932"));
			Assert.Equal(106, At(indicator.SessionHigh, "20240102 0934"));
		}

		[Fact]
		public void SavedSettingsRestoreTheirProperties()
		{
			chart = new Chart(Chart.ReadMinuteBars(DayOne), new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 5 }, 0.25);
			var saved = new CSInitialBalance();
			// SetDefaults comes first on both instances, so the later restore does not get
			// overwritten by defaults.
			chart.SetDefaults(saved);
			saved.IBTimeStart = new TimeSpan(9, 45, 0);
			saved.InitialBalanceShade = Brushes.DodgerBlue;

			var restored = new CSInitialBalance();
			chart.SetDefaults(restored);
			// Only the serialised strings cross over, so equal values show that each property
			// round-trips.
			restored.IBTimeStartSerialize = saved.IBTimeStartSerialize;
			restored.InitialBalanceShadeSerialize = saved.InitialBalanceShadeSerialize;

			Assert.Equal(new TimeSpan(9, 45, 0), restored.IBTimeStart);
			Assert.Equal(Brushes.DodgerBlue, restored.InitialBalanceShade);
			// A text that does not parse as a time throws instead of leaving a default.
			Assert.Throws<FormatException>(() => restored.SessionTimeEndSerialize = "4pm");
		}

		[Fact]
		public void LicenceIsRefusedAndTheStartStopsThere()
		{
			var created = new CSInitialBalance();
			// The stub server refuses every product, so simply constructing the object sets the
			// notification.
			Assert.Contains("product 3183", created.VendorNotification);

			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			int exit;
			try
			{
				// Main reads and parses sample.txt before it creates the indicator, so the file
				// must be present in the test's output folder.
				exit = Example.Program.Main(new[] { Path.Combine(AppContext.BaseDirectory, "sample.txt"), "Minute 5" });
			}
			finally
			{
				// Restoring in finally leaves Console.Out as it was, even if Main throws.
				Console.SetOut(console);
			}
			Assert.Equal(1, exit);
			// Only the notification is printed, so Main never reaches SetDefaults or Run.
			Assert.Equal(created.VendorNotification + Environment.NewLine, output.ToString());
		}

		[Fact]
		public void OlderPrimaryBarKeepsTheLevelsOfItsOwnTime()
		{
			Run(DayOne, i => { });

			// Each primary bar keeps the value it had when written: 105 at 09:35, before the 09:41
			// bar pushes the high to 115.
			Assert.Equal(105, At(indicator.SessionHigh, "20240102 0935"));
			Assert.Equal(115, At(indicator.SessionHigh, "20240102 0945"));
		}

		[Fact]
		public void LevelStillAtItsSentinelIsNotWritten()
		{
			// The 09:35 bar lies in the session, but its only 1-minute bar closes at the session start.
			Run(DayOne, i => i.SessionTimeStart = new TimeSpan(9, 33, 0));

			// The bar gets no data point at all, neither a zero nor the level's starting value.
			Assert.Null(At(indicator.SessionHigh, "20240102 0935"));
			Assert.Equal(107, At(indicator.SessionHigh, "20240102 0940"));
		}

		[Fact]
		public void OvernightRangeRestartsAfterTheSessionEnds()
		{
			Run(DayOne.Concat(Evening), i => i.ShowOvernightHigh = i.ShowOvernightLow = true);

			// Without the restart the low would still be 99 from the morning; 110 shows that only
			// the 16:01 and 16:02 bars count.
			Assert.Equal(114, At(indicator.OvernightHigh, "20240102 1605"));
			Assert.Equal(110, At(indicator.OvernightLow, "20240102 1605"));
		}
	}
}
