/*
 * Computes intraday reference levels on an added 1-minute series and writes them into 27 plot
 * series on the chart's own bars. The levels are the day's, session's, opening-range and
 * initial-balance values, plus the prior day, prior session, prior IB and overnight levels.
 * OnBarUpdate runs twice per update: on the calc series (BarsInProgress 1) and on the primary
 * series (BarsInProgress 0). The calc pass advances the running fields and the time windows, files
 * a LevelSnapshot under the primary bar that the calc bar maps to, and seeds that bar's plots. The
 * primary pass runs only after calcReady is set. It reads the snapshot for its current bar, or the
 * live fields when there is none, then writes the plots, the IB shading, the custom extension
 * lines and the text labels, and finally prunes old snapshots. Every level starts at a
 * double.MinValue or double.MaxValue sentinel, and a level still equal to its sentinel is never
 * written.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;			// LINQ
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.GalveVan
{
    /// <summary>
    /// These numbers set the order in which the named property groups appear in the indicator's
    /// settings grid.
    /// </summary>
    [Gui.CategoryOrder("NinjaScriptParameters", 0)]
	[Gui.CategoryOrder("Parameters", 5)]
	[Gui.CategoryOrder("Shading", 10)]
	public class CSInitialBalance : Indicator
    {
		#region Variables

		// Wizard generated variables
		private bool		 PlotCurrentValue			= false; // Default setting for PlotCurrentValue
		/// <summary>
		/// Holds the last IB shading rectangle returned by Draw.Rectangle in the primary pass.
		/// PushIbValuesToPrimary moves its price anchors to the current IB high and low when
		/// shading is on.
		/// </summary>
		private Rectangle 	 InitialBalanceRectangle;
		/// <summary>
		/// Built in DataLoaded on the calc series. It is used there to find the last defined
		/// trading day, which bounds the "last trading day only" options.
		/// </summary>
		private SessionIterator sessionIterator;

		// User defined variables (add any user defined variables below)
		private DateTime 	currentDate  	    = Core.Globals.MinDate;

		// day-based anchors 
        private double currentOpen  = double.MinValue;
        /// <summary>
        /// The sentinel convention: highs start at double.MinValue and lows at double.MaxValue, so
        /// the first Math.Max or Math.Min takes the bar's own value. Any level still equal to its
        /// sentinel counts as unset, and every write below checks for that.
        /// </summary>
        private double currentHigh  = double.MinValue;
        private double currentLow   = double.MaxValue;
        private double currentMid   = double.MinValue;
		
		// session-(IB)-based anchors 
        private double currentIBHigh   = double.MinValue;
        /// <summary>
        /// The 50% and 100% extensions are recomputed from the IB range on every calc bar inside
        /// the IB window, so they move while the IB is still forming.
        /// </summary>
        private double currentIBHighExt50 = double.MinValue;
		private double currentIBHighExt100 = double.MinValue;
        private double currentIBLow    = double.MaxValue;
        private double currentIBLowExt50 = double.MaxValue;
		private double currentIBLowExt100 = double.MaxValue;
        private double currentSessionMid    = double.MinValue;
		/// <summary>
		/// Session high and low are folded from calc bars whose time is after the session start and
		/// at or before the session end. They are cleared at the next session start or on the bars
		/// after the session end.
		/// </summary>
		private double currentSessionHigh = double.MinValue;
        private double currentSessionLow  = double.MaxValue;
		/// <summary>
		/// Last close seen inside the session window. It becomes priorSessionClose when the next
		/// session starts, or on bars after the session end.
		/// </summary>
		private double currentSessionClose = double.MinValue;
		private double currentSessionOpen = double.MinValue;
        private double currentOpenRangeHigh= double.MinValue;
        private double currentOpenRangeLow = double.MaxValue;
        private double currentOpenRangeMid = double.MinValue;
        /// <summary>
        /// Prior session and prior IB values are copied from the current ones at the first bar of a
        /// new session and on every calc bar after the session end, provided the current values are
        /// set.
        /// </summary>
        private double priorSessionHigh= double.MinValue;
        private double priorSessionLow = double.MaxValue;
        private double priorIBHigh= double.MinValue;
        private double priorIBLow = double.MaxValue;
		private double priorSessionClose = double.MinValue;
		private double priorSessionMid = double.MinValue;
		/// <summary>
		/// Copied from the day's high and low at each day rollover in the calc pass, before those
		/// are reset.
		/// </summary>
		private double priorDayHigh= double.MinValue;
        private double priorDayLow = double.MaxValue;
		/// <summary>
		/// Folds the high and low of calc bars outside the session window. It is reset on the first
		/// bar that leaves the session, so it spans from the session end to the next session start.
		/// </summary>
		private double overnightHigh = double.MinValue;
        private double overnightLow  = double.MaxValue;
		private double priorOvernightHigh = double.MinValue;
        private double priorOvernightLow  = double.MaxValue;
		
		private DateTime triggerDate 		= Core.Globals.MinDate;
		private DateTime lastCalendarDay 	= Core.Globals.MinDate;
		/// <summary>
		/// Anchor date of the day being tracked. It starts at MinDate, so the first calc bar always
		/// triggers a rollover that sets the day window.
		/// </summary>
		private DateTime lastDayAnchor    = Core.Globals.MinDate;
		/// <summary>
		/// Anchor date of the session whose windows are currently set. A change recomputes the
		/// session, IB and opening-range bounds.
		/// </summary>
		private DateTime lastSessionAnchor= Core.Globals.MinDate;

		/// <summary>
		/// Window starts. A calc bar counts inside a window when its time is after the start and at
		/// or before the end, since a bar's timestamp is its close.
		/// </summary>
		private DateTime startDateTimeDay;
		private DateTime startDateTimeSession;
		private DateTime startDateTimeIB;
		private DateTime startDateTimeOR;
		
		/// <summary>
		/// Window ends. When a window's start time of day is later than its end (for example 23:00
		/// to 02:00), the end falls on the following date.
		/// </summary>
		private DateTime endDateTimeDay;
		private DateTime endDateTimeSession;
		private DateTime endDateTimeIB;
		private DateTime endDateTimeOR;

		/// <summary>
		/// Set in DataLoaded to the beginning of the last trading day when ShowLastTradingDayOnly
		/// is on. Otherwise it is DateTime.MinValue, so the time comparisons against it pass for
		/// every bar.
		/// </summary>
		private DateTime lastTradingDay;
        /// <summary>
        /// Same as lastTradingDay, but it gates the prior-day, prior-session and overnight writes
        /// under ShowLastTradingDayOnlyPriorDay.
        /// </summary>
        private DateTime lastTradingDayPrior;
		private bool lastTradingDayDefined = false;

		/// <summary>
		/// Fractions of the IB range parsed from IBExtensionList in Configure, e.g. "25" becomes
		/// 0.25.
		/// </summary>
		private List<double> customExtensionFactors ;
		/// <summary>
		/// Reset to true on every calc bar and set to false when the post-session reset branch
		/// runs. The primary pass reads it in the Day Open branch.
		/// </summary>
		private bool sameDay = true;
		/// <summary>
		/// False from a day rollover until the first calc bar after the reset time sets open, high,
		/// low and mid. After that, bars only widen the range.
		/// </summary>
		private bool dayInitialized = false;

		/// <summary>
		/// Index of the series the levels are computed on. It is set to 1 in Configure because the
		/// added 1-minute series follows the primary at index 0.
		/// </summary>
		private int calcBip			= 0;
		/// <summary>
		/// Stays false until the calc series has processed a bar, so the primary pass never plots
		/// from the initial sentinel state.
		/// </summary>
		private bool calcReady		= false;
		private bool warnedHistoricalRange = false;
		/// <summary>
		/// Per-primary-bar copies of all level values, keyed by primary bar index. The calc pass
		/// writes them and the primary pass reads the one for CurrentBars[0]. They are pruned to
		/// roughly the last ten bars.
		/// </summary>
		private readonly Dictionary<int, LevelSnapshot> primarySnapshotsByIndex = new Dictionary<int, LevelSnapshot>();

		/// <summary>
		/// Asks the primary BarsType whether it is time-based. If that is unavailable or throws, it
		/// falls back on the period type, so Tick, Volume, Range and similar types count as not
		/// time-based.
		/// </summary>
		private bool PrimaryIsTimeBased()
		{
			if (BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null)
				return false;
			try
			{
				if (BarsArray[0].BarsType != null)
					return BarsArray[0].BarsType.IsTimeBased;
			}
			catch { /* ignore */ }
			BarsPeriodType bpt = BarsArray[0].BarsPeriod.BarsPeriodType;
			return bpt == BarsPeriodType.Second ||
				   bpt == BarsPeriodType.Minute || bpt == BarsPeriodType.Day ||
				   bpt == BarsPeriodType.Week || bpt == BarsPeriodType.Month || bpt == BarsPeriodType.Year;
		}

		/// <summary>
		/// Returns the primary bar index for a given time using the signal (calc) bar's close time.
		/// CRITICAL: When requirePrimaryProcessed is set, only returns a bar if that boundary has been processed by the primary series (index <= CurrentBars[0]).
		/// Otherwise we would push signal values forward and overwrite the current primary bar.
		/// </summary>
		private int GetPrimaryBarIndexByCloseTime(DateTime calcCloseTime, bool requirePrimaryProcessed)
		{
			// Returns -1 whenever no primary bar can be resolved. Callers treat any negative value
			// as "write nothing".
			if (BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null || CurrentBars[0] < 0)
				return -1;

			// GetBar maps a timestamp to a primary bar index. Negative or out-of-range results are
			// rejected next.
			int idx = BarsArray[0].GetBar(calcCloseTime);
			if (idx < 0)
				return -1;

			if (idx >= BarsArray[0].Count)
				return -1;

			// For time-based primary bars, GetBar() can return the next bar (since it's fundamentally a timestamp)
			// even when the given timestamp is at the *close* of the current bar. Enforce "return the bar that ended here".
			if (PrimaryIsTimeBased() && BarsArray[0].GetTime(idx) < calcCloseTime)
				idx++;

			// Checked again because the step forward above can move past the last loaded primary
			// bar.
			if (idx < 0 || idx >= BarsArray[0].Count)
				return -1;

			// StoreSnapshotForPrimaryBar passes false, so a snapshot can be filed under a primary
			// bar the primary pass has not reached yet and read when it gets there. The seeding
			// write passes true, since a bars-ago offset to an unprocessed bar would be negative.
			if (requirePrimaryProcessed && idx > CurrentBars[0])
				return -1; // boundary not yet processed in this Calculate pass (e.g. another series triggered first)

			return idx;
		}
		
		/// <summary>
		/// Resolve the primary bar index for the current signal bar.
		/// - Time-based primary: map by close time.
		/// - Range/Volumetric/Kagi/etc. primary: use CurrentBars[0] directly.
		/// Returns -1 if not resolvable this pass.
		/// </summary>
		private int GetPrimaryBarIndexForCalcUpdate(DateTime calcCloseTime, bool requirePrimaryProcessed)
		{
			if (BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null || CurrentBars[0] < 0)
				return -1;

			// For non-time-based primaries a calc bar's time says nothing reliable about which
			// primary bar it belongs to, so the bar currently being built is used, clamped into
			// the loaded range.
			if (!PrimaryIsTimeBased())
			{
				int primaryClamped = CurrentBars[0];
				if (primaryClamped >= BarsArray[0].Count)
					primaryClamped = BarsArray[0].Count - 1;
				if (primaryClamped < 0)
					return -1;
				return primaryClamped;
			}
			
			// Time-based primaries map the calc close time onto the primary bar whose interval
			// contains it.
			return GetPrimaryBarIndexByCloseTime(calcCloseTime, requirePrimaryProcessed);
		}

		/// <summary>
		/// Store all current level values keyed by the primary bar that this bar's close time maps to.
		/// Used by the primary (BIP==0) update so that when CurrentBar advances we can restore the previous
		/// primary bar's values instead of copying the latest calc values into both bars.
		/// </summary>
		private void StoreSnapshotForPrimaryBar(DateTime calcTime, DateTime primaryMapTime)
		{
			// Does nothing when the calc bar cannot be mapped, e.g. before the primary has its
			// first bar.
			int primaryIdx = GetPrimaryBarIndexForCalcUpdate(primaryMapTime, false);
			if (primaryIdx < 0)
				return;
			// Every calc bar that maps to the same primary index overwrites the entry. The primary
			// pass therefore reads the state after the latest calc bar inside its interval, not a
			// blend of all of them.
			primarySnapshotsByIndex[primaryIdx] = new LevelSnapshot
			{
				CalcTime = calcTime,
				DayOpen = currentOpen, DayHigh = currentHigh, DayLow = currentLow, DayMid = currentMid,
				SessionMid = currentSessionMid, SessionHigh = currentSessionHigh, SessionLow = currentSessionLow, SessionOpen = currentSessionOpen,
				OpenRangeHigh = currentOpenRangeHigh, OpenRangeLow = currentOpenRangeLow, OpenRangeMid = currentOpenRangeMid,
				IBHigh = currentIBHigh, IBLow = currentIBLow, IBHighExt50 = currentIBHighExt50, IBHighExt100 = currentIBHighExt100,
				IBLowExt50 = currentIBLowExt50, IBLowExt100 = currentIBLowExt100,
				PriorSessionHigh = priorSessionHigh, PriorSessionLow = priorSessionLow, PriorIBHigh = priorIBHigh, PriorIBLow = priorIBLow,
				PriorSessionClose = priorSessionClose, PriorSessionMid = priorSessionMid, PriorDayHigh = priorDayHigh, PriorDayLow = priorDayLow,
				OvernightHigh = overnightHigh, OvernightLow = overnightLow
			};
		}

		/// <summary>
		/// Each accessor returns Values[i], the i-th plot added in SetDefaults, so the indexes here
		/// must follow the AddPlot order. For example Values[5] is the "Prior Session High" plot.
		/// </summary>
		[Browsable(false)][XmlIgnore] public Series<double> CurrentOpen { get { return Values[0]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentHigh { get { return Values[1]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentLow  { get { return Values[2]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentMid  { get { return Values[3]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentSessionMid  { get { return Values[4]; } }
        [Browsable(false)][XmlIgnore] public Series<double> PriorSessionHigh { get { return Values[5]; } }
        [Browsable(false)][XmlIgnore] public Series<double> PriorSessionLow  { get { return Values[6]; } }
		[Browsable(false)][XmlIgnore] public Series<double> PriorSessionClose  { get { return Values[7]; } }
		[Browsable(false)][XmlIgnore] public Series<double> OvernightHigh { get { return Values[8]; } }
        [Browsable(false)][XmlIgnore] public Series<double> OvernightLow  { get { return Values[9]; } }
        [Browsable(false)][XmlIgnore] public Series<double> SessionHigh  { get { return Values[10]; } }
        [Browsable(false)][XmlIgnore] public Series<double> SessionLow  { get { return Values[11]; } }
		[Browsable(false)][XmlIgnore] public Series<double> SessionOpen  { get { return Values[12]; } }
        [Browsable(false)][XmlIgnore] public Series<double> OpenRangeHigh { get { return Values[13]; } }
        [Browsable(false)][XmlIgnore] public Series<double> OpenRangeLow  { get { return Values[14]; } }
        [Browsable(false)][XmlIgnore] public Series<double> OpenRangeMid  { get { return Values[15]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentIBHigh { get { return Values[16]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentIBLow  { get { return Values[17]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentIBHighExt50 { get { return Values[18]; } }
		[Browsable(false)][XmlIgnore] public Series<double> CurrentIBHighExt100 { get { return Values[19]; } }
        [Browsable(false)][XmlIgnore] public Series<double> CurrentIBLowExt50  { get { return Values[20]; } }
		[Browsable(false)][XmlIgnore] public Series<double> CurrentIBLowExt100  { get { return Values[21]; } }
		[Browsable(false)][XmlIgnore] public Series<double> PriorDayHigh { get { return Values[22]; } }
        [Browsable(false)][XmlIgnore] public Series<double> PriorDayLow  { get { return Values[23]; } }
		[Browsable(false)][XmlIgnore] public Series<double> PriorSessionMid  { get { return Values[24]; } }
		[Browsable(false)][XmlIgnore] public Series<double> PriorIBHigh  { get { return Values[25]; } }
        [Browsable(false)][XmlIgnore] public Series<double> PriorIBLow   { get { return Values[26]; } }
		#endregion

		#region NinjaScript properties
		
        /// <summary>
        /// Each Show flag gates both the plot write for its level and that level's text label in
        /// the primary pass.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Day High", GroupName = "NinjaScriptParameters", Order = 1)]
		public bool ShowHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Low", GroupName = "NinjaScriptParameters", Order = 2)]
		public bool ShowLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Open", GroupName = "NinjaScriptParameters", Order = 3)]
		public bool ShowOpen
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Mid", GroupName = "NinjaScriptParameters", Order = 4)]
		public bool ShowMid
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session High", GroupName = "NinjaScriptParameters", Order = 5)]
		public bool ShowSessionHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Low", GroupName = "NinjaScriptParameters", Order = 6)]
		public bool ShowSessionLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Open", GroupName = "NinjaScriptParameters", Order = 7)]
		public bool ShowSessionOpen
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Mid", GroupName = "NinjaScriptParameters", Order = 8)]
		public bool ShowSessionMid
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance", GroupName = "NinjaScriptParameters", Order = 9)]
		public bool ShowIB
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance Extensions 50% and 100%", GroupName = "NinjaScriptParameters", Order = 9)]
		public bool ShowIBExtensions
        { get; set; }
		
		[Display(ResourceType = typeof(Custom.Resource), Name = "Open Range", GroupName = "NinjaScriptParameters", Order = 100)]
		public bool ShowOpenRange
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Open Range Mid", GroupName = "NinjaScriptParameters", Order = 110)]
		public bool ShowOpenRangeMid
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session High", GroupName = "NinjaScriptParameters", Order = 120)]
		public bool ShowPriorSessionHigh
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session Low", GroupName = "NinjaScriptParameters", Order = 125)]
		public bool ShowPriorSessionLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session Close", GroupName = "NinjaScriptParameters", Order = 130)]
		public bool ShowPriorSessionClose
        { get; set; }
		
		[Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session Mid", GroupName = "NinjaScriptParameters", Order = 135)]
        public bool ShowPriorSessionMid
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Initial Balance", GroupName = "NinjaScriptParameters", Order = 136)]
        public bool ShowPriorIB
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Day High", GroupName = "NinjaScriptParameters", Order = 140)]
		public bool ShowPriorDayHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Day Low", GroupName = "NinjaScriptParameters", Order = 145)]
		public bool ShowPriorDayLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Overnight High", GroupName = "NinjaScriptParameters", Order = 150)]
		public bool ShowOvernightHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Overnight Low", GroupName = "NinjaScriptParameters", Order = 160)]
        public bool ShowOvernightLow
        { get; set; }

        /// <summary>
        /// A calendar day is counted from this time of day. GetDayAnchorDate assigns bars before it
        /// to the previous date's day.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Reset Time", GroupName = "NinjaScriptParameters", Order = 165)]
        public TimeSpan DayResetTime
        { get; set; }

        /// <summary>
        /// String mirror used when settings are saved and restored. TimeSpan.ToString gives a form
        /// like "09:30:00" that TimeSpan.Parse reads back, and Parse throws on a malformed string.
        /// </summary>
        [Browsable(false)]
        public string DayResetTimeSerialize
        {
            get { return DayResetTime.ToString(); }
            set { DayResetTime = TimeSpan.Parse(value); }
        }
		
        /// <summary>
        /// Start and end of the initial-balance window, placed on the session anchor date, or on the
        /// next date when a session that crosses midnight starts later in the day. An end earlier
        /// than the start puts the end on the next date.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance Start Time", GroupName = "NinjaScriptParameters", Order = 170)]
        public TimeSpan IBTimeStart
        { get; set; }

        [Browsable(false)]
        public string IBTimeStartSerialize
        {
            get { return IBTimeStart.ToString(); }
            set { IBTimeStart = TimeSpan.Parse(value); }
        }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance End Time", GroupName = "NinjaScriptParameters", Order = 180)]
        public TimeSpan IBTimeEnd
        { get; set; }

        [Browsable(false)]
        public string IBTimeEndSerialize
        {
            get { return IBTimeEnd.ToString(); }
            set { IBTimeEnd = TimeSpan.Parse(value); }
        }

        /// <summary>
        /// A start later than the end marks a session that crosses midnight. GetSessionAnchorDate
        /// and the window setup in the calc pass both handle this case.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Start Time", GroupName = "NinjaScriptParameters", Order = 190)]
        public TimeSpan SessionTimeStart
        { get; set; }

        [Browsable(false)]
        public string SessionTimeStartSerialize
        {
            get { return SessionTimeStart.ToString(); }
            set { SessionTimeStart = TimeSpan.Parse(value); }
        }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session End Time", GroupName = "NinjaScriptParameters", Order = 200)]
        public TimeSpan SessionTimeEnd
        { get; set; }

        [Browsable(false)]
        public string SessionTimeEndSerialize
        {
            get { return SessionTimeEnd.ToString(); }
            set { SessionTimeEnd = TimeSpan.Parse(value); }
        }
        
        /// <summary>
        /// Opening-range window, placed on a date in the same way as the initial-balance window.
        /// Only calc bars after the start and up to the end widen the range.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Open Range Start Time", GroupName = "NinjaScriptParameters", Order = 210)]
        public TimeSpan OpenRangeTimeStart
        { get; set; }

        [Browsable(false)]
        public string OpenRangeTimeStartSerialize
        {
            get { return OpenRangeTimeStart.ToString(); }
            set { OpenRangeTimeStart = TimeSpan.Parse(value); }
        }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Open Range End Time", GroupName = "NinjaScriptParameters", Order = 220)]
        public TimeSpan OpenRangeTimeEnd
        { get; set; }

        [Browsable(false)]
        public string OpenRangeTimeEndSerialize
        {
            get { return OpenRangeTimeEnd.ToString(); }
            set { OpenRangeTimeEnd = TimeSpan.Parse(value); }
        }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Show Custom IB Extensions", GroupName = "Custom IB Extensions", Order = 10)]
		public bool ShowCustomExtensions
        { get; set; }

        /// <summary>
        /// Comma-separated percentages of the IB range. It is read only once, in Configure, so
        /// edits take effect when the indicator is reloaded.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB Extensions (%)", GroupName = "Custom IB Extensions", Order = 20)]
        public string IBExtensionList	
        { get; set; }

        /// <summary>
        /// Brush properties are excluded from XML, and the paired string property saves them
        /// through Serialize.BrushToString and StringToBrush.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB High Extension Color", GroupName = "Custom IB Extensions", Order = 30)]
        [XmlIgnore]
        public Brush CustomExtensionHighBrush
        { get; set; }

        [Browsable(false)]
        public string CustomExtensionHighBrushSerialize
        {
            get { return Serialize.BrushToString(CustomExtensionHighBrush); }
            set { CustomExtensionHighBrush = Serialize.StringToBrush(value); }
        }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB High Extension Dash", GroupName = "Custom IB Extensions", Order = 40)]
        public DashStyleHelper CustomExtensionHighDashStyle
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB High Extension Width", GroupName = "Custom IB Extensions", Order = 50)]
        public int CustomExtensionHighThickness
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB Low Extension Color", GroupName = "Custom IB Extensions", Order = 60)]
        [XmlIgnore]
        public Brush CustomExtensionLowBrush
        { get; set; }

        [Browsable(false)]
        public string CustomExtensionLowBrushSerialize
        {
            get { return Serialize.BrushToString(CustomExtensionLowBrush); }
            set { CustomExtensionLowBrush = Serialize.StringToBrush(value); }
        }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB Low Extension Dash", GroupName = "Custom IB Extensions", Order = 70)]
        public DashStyleHelper CustomExtensionLowDashStyle
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Custom IB Low Extension Width", GroupName = "Custom IB Extensions", Order = 80)]
        public int CustomExtensionLowThickness
        { get; set; }

		/// <summary>
		/// When on, the primary pass draws a rectangle from IB start to session end between the IB
		/// high and low.
		/// </summary>
		[Display(ResourceType = typeof(Custom.Resource), Name = "Shade Initial Balance Area", GroupName = "Shading", Order = 40)]
		public bool ShadeInitialBalance
        { get; set; }

        [XmlIgnore]
        [Display(Name = "Initial Balance Shade", GroupName = "Shading", Order = 45)]
        public Brush InitialBalanceShade
        { get; set; }

        [Browsable(false)]
        public string InitialBalanceShadeSerialize
        {
            get { return Serialize.BrushToString(InitialBalanceShade); }
            set { InitialBalanceShade = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Passed to Draw.Rectangle as the fill opacity percentage.
        /// </summary>
        [Display(Name="Opacity (%)", Order=46, GroupName="Shading")]
		public int ShadeOpacity 
        { get; set; }

        /// <summary>
        /// Restricts the current-day plots to bars on or after the beginning of the last trading
        /// day found in DataLoaded.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Draw All Plots only on Last Trading Day", GroupName = "NinjaScriptParameters", Order = 600)]
        public bool ShowLastTradingDayOnly
        { get; set; }

        /// <summary>
        /// Restricts the prior-day, prior-session and overnight plots in the same way,
        /// independently of the option above.
        /// </summary>
        [Display(ResourceType = typeof(Custom.Resource), Name = "Draw Prior Day/Session Plots only on Last Trading Day", GroupName = "NinjaScriptParameters", Order = 700)]
        public bool ShowLastTradingDayOnlyPriorDay
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Show Text Labels", GroupName = "Text Labels", Order = 80)]
        public bool ShowTextLabels
        { get; set; }

        [XmlIgnore]
        [Display(Name = "Label Text Color", GroupName = "Text Labels", Order = 81)]
        public Brush lblTextColor
        { get; set; }

        [Browsable(false)]
        public string lblTextColorSerialize
        {
            get { return Serialize.BrushToString(lblTextColor); }
            set { lblTextColor = Serialize.StringToBrush(value); }
        }

        [Display(Name = "Label Text Font", Order = 82, GroupName = "Text Labels")]
        public SimpleFont lblTextFont
        { get; set; }

        /// <summary>
        /// Multiplies the distance a label is pushed up when it overlaps the one below it.
        /// </summary>
        [Display(Name = "Label Spacing Factor", Order = 83, GroupName = "Text Labels")]
        public double lblSpacingFactor
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Low", GroupName = "Text Labels", Order = 90)]
		public string LblDayLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day High", GroupName = "Text Labels", Order = 91)]
		public string LblDayHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Open", GroupName = "Text Labels", Order = 92)]
		public string LblDayOpen
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Day Mid", GroupName = "Text Labels", Order = 93)]
		public string LblDayMid
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Low", GroupName = "Text Labels", Order = 94)]
		public string LblSessionLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session High", GroupName = "Text Labels", Order = 95)]
		public string LblSessionHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Open", GroupName = "Text Labels", Order = 96)]
		public string LblSessionOpen
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Session Mid", GroupName = "Text Labels", Order = 97)]
		public string LblSessionMid
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Opening Range Low", GroupName = "Text Labels", Order = 98)]
		public string LblORLow
        { get; set; }
		
		[Display(ResourceType = typeof(Custom.Resource), Name = "Opening Range  High", GroupName = "Text Labels", Order = 99)]
		public string LblORHigh
        { get; set; }
		
        [Display(ResourceType = typeof(Custom.Resource), Name = "Opening Range  Mid", GroupName = "Text Labels", Order = 100)]
		public string LblORMid
        { get; set; }
		
		[Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance Low", GroupName = "Text Labels", Order = 101)]
		public string LblIBLow
        { get; set; }
		
		[Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance High", GroupName = "Text Labels", Order = 102)]
		public string LblIBHigh
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance Low - 50% Extension", GroupName = "Text Labels", Order = 103)]
		public string LblIBLowExt50
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance Low - 100% Extension", GroupName = "Text Labels", Order = 104)]
		public string LblIBLowExt100
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance High - 50% Extension", GroupName = "Text Labels", Order = 105)]
		public string LblIBHighExt50
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Initial Balance High - 100% Extension", GroupName = "Text Labels", Order = 106)]
		public string LblIBHighExt100
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session Low", GroupName = "Text Labels", Order = 107)]
		public string LblPriorSessionLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session High", GroupName = "Text Labels", Order = 108)]
		public string LblPriorSessionHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session Close", GroupName = "Text Labels", Order = 109)]
		public string LblPriorSessionClose
        { get; set; }

		[Display(ResourceType = typeof(Custom.Resource), Name = "Prior Session Mid", GroupName = "Text Labels", Order = 110)]
		public string LblPriorSessionMid
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Day Low", GroupName = "Text Labels", Order = 111)]
		public string LblPriorDayLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Day High", GroupName = "Text Labels", Order = 112)]
		public string LblPriorDayHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Overnight Low", GroupName = "Text Labels", Order = 113)]
		public string LblOvnLow
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Overnight High", GroupName = "Text Labels", Order = 114)]
		public string LblOvnHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Initial Balance High", GroupName = "Text Labels", Order = 115)]
		public string LblPriorIBHigh
        { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Prior Initial Balance Low", GroupName = "Text Labels", Order = 116)]
		public string LblPriorIBLow
		{ get; set; }
		#endregion
		
		public CSInitialBalance()
		{
			VendorLicense(3183);
		}

		/// <summary>
		/// Helper method to determine the "start" date of the session containing time, t
		/// </summary>
		private DateTime GetSessionAnchorDate(DateTime t)
		{
			// Example with a session of 18:00 to 17:00: a bar at 03:00 is before 18:00, so it
			// belongs to the session anchored on the previous date, and a bar at 19:00 is anchored
			// on its own date.
			DateTime date = t.Date;
			
			// Check if the session spans midnight (Start Time > End Time)
			if (SessionTimeStart > SessionTimeEnd)
			{
				// If current time is BEFORE the Start Time, 
				// it belongs to the session that started YESTERDAY.
				if (t.TimeOfDay < SessionTimeStart)
				{
					return date.AddDays(-1);
				}
				// Otherwise it belongs to the session starting TODAY.
				return date;
			}
			
			// Standard logic (Start < End): the session belongs to the calendar date
			return date;
		}

		/// <summary>
		/// Determines the time that the indicated trading day begins (in the time zone of the bar series)
		/// </summary>
		private DateTime GetTradingDayStart(DateTime t)
		{
			if (sessionIterator != null)
			{
				// returns the definitive starting time according to TradingHours/SessionTemplate/Exchange
				DateTime tradingDay = sessionIterator.GetTradingDay(t);
				return sessionIterator.GetTradingDayBeginLocal(tradingDay);
			}
			return GetDayAnchorDate(t);
		}

		/// <summary>
		/// Helper method to determine the "start" date of the day containing time, t
		/// </summary>
		private DateTime GetDayAnchorDate(DateTime t)
		{
			// Example with DayResetTime 18:00: a bar at 17:59 returns the previous date, and a bar
			// at 18:00 returns its own date. With the default TimeSpan.Zero every bar returns its
			// own date.
			DateTime date = t.Date;
			if (t.TimeOfDay < DayResetTime) return date.AddDays(-1);
			return date;
		}
		#region NinjaScript lifetime methods

		protected override void OnStateChange()
		{
			// SetDefaults fills in user-facing defaults and declares the plots. Runtime state is
			// reset later in Configure.
			if (State == State.SetDefaults)		
			{
				Description									= @"Plots Current Day Open, High, Low, Mid, IB";
				Name										= "CS Initial Balance";
				// In realtime, OnBarUpdate runs on every price change of the bar in progress, so
				// the running highs, lows and snapshots update within a bar.
				Calculate									= Calculate.OnPriceChange;
				IsAutoScale									= false;
				DrawOnPricePanel							= false;
				IsOverlay									= true;
				IsSuspendedWhileInactive					= true;
				PlotCurrentValue							= false;

                ShowLow                 = false;
                ShowHigh                = false;
                ShowOpen                = false;
                ShowMid                 = false;

                ShowSessionHigh         = true;
				ShowSessionLow          = true;
				ShowSessionMid          = true;
				ShowSessionOpen         = true;
                ShowOpenRange           = true;
                ShowIB                  = true;
                ShowOvernightHigh       = false;
                ShowOvernightLow        = false;

                ShowOpenRangeMid        = false;
                ShowPriorSessionHigh    = true;
                ShowPriorSessionLow     = true;
                ShowPriorIB             = false;
                ShowPriorSessionClose   = true;
                ShowPriorSessionMid     = false;
                ShowIBExtensions        = false;
                ShowPriorDayHigh        = false;
                ShowPriorDayLow         = false;
                ShowTextLabels          = false;

				// Draw all plots on last trading day (not prior day/session)
				ShowLastTradingDayOnly  = false;
				ShowLastTradingDayOnlyPriorDay = false;

				// Wizard created user defined properties (will be exposed to NinjaTrader)
				DayResetTime				= TimeSpan.Zero; // Default settings for Day Open Time
				
				// The defaults describe a session from 09:30 to 16:00 with a one-hour IB and a
				// five-minute opening range, all compared against the calc bars' timestamps.
				IBTimeStart					= new TimeSpan(9, 30, 0); // Default settings for IB Start Time
				IBTimeEnd					= new TimeSpan(10, 30, 0); // Default settings for IB End Time

				SessionTimeStart			= new TimeSpan(9, 30, 0); // Default settings for Session Start Time
				SessionTimeEnd				= new TimeSpan(16,0,0); // Default settings for Session End Time

				OpenRangeTimeStart			= new TimeSpan(9, 30, 0); // Default settings for Open Range Start Time
				OpenRangeTimeEnd			= new TimeSpan(9, 35, 0); // Default settings for Open Range End Time

				ShadeInitialBalance			= false; // Default settings for Shade Initial Balance Area
				InitialBalanceShade			= Brushes.Gray;
				ShadeOpacity				= 25; // Default settings for Opacity
				
				// Zero lets values plot from the first primary bar, since the levels do not depend
				// on a warm-up count.
				BarsRequiredToPlot			= 0;

				// IB Extension
				ShowCustomExtensions		= false;
				// With these defaults the parsed factors are 0.10, 0.25, 0.50 and 1.00.
				IBExtensionList				= "10,25,50,100";
				CustomExtensionHighBrush	= Brushes.Goldenrod;
                CustomExtensionHighDashStyle = DashStyleHelper.Solid;
				CustomExtensionHighThickness = 1;
                CustomExtensionLowBrush		= Brushes.Goldenrod;
                CustomExtensionLowDashStyle	= DashStyleHelper.Solid;
				CustomExtensionLowThickness	= 1;

                // Label defaults
                LblDayLow				  = "Day Low";
				LblDayHigh				  = "Day High";
				LblDayOpen				  = "Day Open";
				LblDayMid				  = "Day Mid";
				
				LblSessionLow			  = "Session Low";
				LblSessionHigh			  = "Session High";
				LblSessionOpen			  = "Session Open";
				LblSessionMid			  = "Session Mid";
				
				LblORLow				  = "Opening Range Low";
				LblORHigh				  = "Opening Range High";
				LblORMid				  = "Opening Range Mid";
				
				LblIBLow				  = "Initial Balance Low";
				LblIBHigh				  = "Initial Balance High";
				
				LblIBLowExt50			  = "Initial Balance Low 50% Exension";
				LblIBLowExt100			  = "Initial Balance Low 100% Exension";
				
				LblIBHighExt50			  = "Initial Balance High 50% Exension";
				LblIBHighExt100			  = "Initial Balance High 100% Extension";
				
				LblPriorSessionLow	   	  = "Prior Session Low";
				LblPriorSessionHigh	   	  = "Prior Session High";
				LblPriorSessionClose   	  = "Prior Session Close";
				LblPriorSessionMid	   	  = "Prior Session Mid";
				
				LblPriorIBHigh			  = "Prior Initial Balance High";
				LblPriorIBLow			  = "Prior Initial Balance Low";
				
				LblPriorDayLow   	      = "Prior Day Low";
				LblPriorDayHigh  	      = "Prior Day High";

				LblOvnLow					= "Overnight Low";
    			LblOvnHigh					= "Overnight High";

				// text label layout default
    			lblTextColor  				= Brushes.LightGray;
    			lblTextFont   				= new SimpleFont() { Family = new System.Windows.Media.FontFamily("Arial"), Size = 10 };
    			lblSpacingFactor			= 1; // default


				// Frozen WPF brushes cannot be modified and can be used from threads other than
				// the one that created them, which rendering requires.
				if (CustomExtensionHighBrush != null && CustomExtensionHighBrush.CanFreeze)
                    CustomExtensionHighBrush.Freeze();

				if (CustomExtensionLowBrush != null && CustomExtensionLowBrush.CanFreeze)
					CustomExtensionLowBrush.Freeze();

				if (InitialBalanceShade != null && InitialBalanceShade.CanFreeze)
					InitialBalanceShade.Freeze();

				if (lblTextColor != null && lblTextColor.CanFreeze)
					lblTextColor.Freeze();

				// The order of these AddPlot calls fixes the Values index behind each public
				// Series property above. Inserting a plot shifts every later index.
				AddPlot(new Stroke(Brushes.Goldenrod, 	DashStyleHelper.Solid, 2), PlotStyle.Line, "Day Open");
                AddPlot(new Stroke(Brushes.SeaGreen,   	DashStyleHelper.Solid, 2), PlotStyle.Line, "Day High");
                AddPlot(new Stroke(Brushes.Red,  		DashStyleHelper.Solid, 2), PlotStyle.Line, "Day Low");
				AddPlot(new Stroke(Brushes.DarkCyan,  	DashStyleHelper.Solid, 2), PlotStyle.Line, "Day Mid");
				
				AddPlot(new Stroke(Brushes.DodgerBlue,  DashStyleHelper.Solid, 2), PlotStyle.Line, "Session Mid");

				AddPlot(new Stroke(Brushes.SlateGray, 	DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Session High");
                AddPlot(new Stroke(Brushes.SlateGray,	DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Session Low");
				AddPlot(new Stroke(Brushes.Cyan,		DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Session Close");
				
				AddPlot(new Stroke(Brushes.Orange,	 	DashStyleHelper.Dash,  2), PlotStyle.Line, "Overnight High");
                AddPlot(new Stroke(Brushes.Orange,  	DashStyleHelper.Dash,  2), PlotStyle.Line, "Overnight Low");

                AddPlot(new Stroke(Brushes.SeaGreen,	DashStyleHelper.Solid, 2), PlotStyle.Line, "Session High");
                AddPlot(new Stroke(Brushes.Red,			DashStyleHelper.Solid, 2), PlotStyle.Line, "Session Low");
				AddPlot(new Stroke(Brushes.Goldenrod,	DashStyleHelper.Solid, 2), PlotStyle.Line, "Session Open");

				AddPlot(new Stroke(Brushes.LightBlue,	DashStyleHelper.Solid, 2), PlotStyle.Line, "Open Range High");
				AddPlot(new Stroke(Brushes.LightBlue,	DashStyleHelper.Solid, 2), PlotStyle.Line, "Open Range Low");
				AddPlot(new Stroke(Brushes.LightBlue,	DashStyleHelper.Solid, 1), PlotStyle.Line, "Open Range Mid");
				
				AddPlot(new Stroke(Brushes.Gold, 	    DashStyleHelper.Solid, 2), PlotStyle.Line, "Initial Balance High");
				AddPlot(new Stroke(Brushes.Gold, 		DashStyleHelper.Solid, 2), PlotStyle.Line, "Initial Balance Low");
				
				AddPlot(new Stroke(Brushes.Gold,	 	DashStyleHelper.Solid, 1), PlotStyle.Line, "Initial Balance High Ext 50%");
                AddPlot(new Stroke(Brushes.Gold,  		DashStyleHelper.Solid, 1), PlotStyle.Line, "Initial Balance High Ext 100%");
				
				AddPlot(new Stroke(Brushes.Gold,	 	DashStyleHelper.Solid, 1), PlotStyle.Line, "Initial Balance Low Ext 50%");
                AddPlot(new Stroke(Brushes.Gold,  		DashStyleHelper.Solid, 1), PlotStyle.Line, "Initial Balance Low Ext 100%");
				
                AddPlot(new Stroke(Brushes.SlateGray, 	DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Day High");
                AddPlot(new Stroke(Brushes.SlateGray, 	DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Day Low");
				
				AddPlot(new Stroke(Brushes.DodgerBlue, 	DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Session Mid");
				
				AddPlot(new Stroke(Brushes.Gold, 		DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Initial Balance High");
                AddPlot(new Stroke(Brushes.Gold, 		DashStyleHelper.Dash,  2), PlotStyle.Line, "Prior Initial Balance Low");
			}
			else if (State == State.Configure)
			{	
				// Ensure frozen brushes (Serialize.StringToBrush may return non-frozen)
				if (CustomExtensionHighBrush != null && CustomExtensionHighBrush.CanFreeze)
					CustomExtensionHighBrush.Freeze();
				// Configure freezes the brushes again because values restored from saved settings
				// arrive through StringToBrush.
				if (CustomExtensionLowBrush != null && CustomExtensionLowBrush.CanFreeze)
					CustomExtensionLowBrush.Freeze();
				if (InitialBalanceShade != null && InitialBalanceShade.CanFreeze)
					InitialBalanceShade.Freeze();
				if (lblTextColor != null && lblTextColor.CanFreeze)
    				lblTextColor.Freeze();

				// Wizard generated code
				currentDate  	  = Core.Globals.MinDate;

				// day-based anchors 
				currentOpen  	  = Double.MinValue;
				// Configure resets the running state so a reload of the indicator starts again
				// from the sentinels.
				currentHigh  	  = Double.MinValue;
				currentLow   	  = Double.MaxValue;
				currentMid   	  = Double.MinValue;
				
				// session-(IB)-based anchors 
				currentIBHigh     = Double.MinValue;
				currentIBHighExt50= Double.MinValue;
				currentIBHighExt100=Double.MinValue;
				currentIBLow      = Double.MaxValue;
				currentIBLowExt50 = Double.MaxValue;
				currentIBLowExt100= Double.MaxValue;

				currentSessionMid = Double.MinValue;
				currentSessionClose= Double.MinValue;
				currentSessionOpen= Double.MinValue;
				currentOpenRangeHigh = Double.MinValue;
				currentOpenRangeLow = Double.MaxValue;
				currentOpenRangeMid = Double.MinValue;
				
				priorSessionHigh  = Double.MinValue;
				priorSessionLow   = Double.MaxValue;
				priorSessionClose = Double.MinValue;
				priorSessionMid   = Double.MinValue;
				
				priorIBHigh  	  = Double.MinValue;
				priorIBLow   	  = Double.MaxValue;
				
				priorDayHigh	  = Double.MinValue;
				priorDayLow  	  = Double.MaxValue;
				
				overnightHigh     = Double.MinValue;
				overnightLow      = Double.MaxValue;
				priorOvernightHigh= Double.MinValue;
				priorOvernightLow = Double.MaxValue;
				
				// The day window is cleared as well, and dayInitialized is false, so the first
				// calc bar after a reload re-initialises the day values.
				startDateTimeDay  = Core.Globals.MinDate;
				endDateTimeDay    = Core.Globals.MinDate;
				dayInitialized = false;

				// Add a 1-minute series on which all levels are calculated
				if (BarsArray.Length == 1)
					AddDataSeries(null, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 }, "Default 24 x 7");

				// The added 1-minute series is always index 1, because it is added after the
				// primary series at index 0.
				calcBip = 1;

				// Example: "10, 25,,x,-5" gives 0.10 and 0.25. The empty entry is removed by the
				// split, "x" fails TryParse and becomes 0, and -0.05 is dropped along with it by
				// the f > 0 filter.
				customExtensionFactors = IBExtensionList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
									.Select(s => { double val; return double.TryParse(s.Trim(), out val) ? val * 0.01 : 0; })
									.Where(f => f > 0)
									.ToList();
			}
			else if (State == State.DataLoaded)
			{
				// Create session iterator for proper trading day detection
				sessionIterator = new SessionIterator(BarsArray[calcBip]);

				// Starts from the time of the last loaded calc bar, or today's date when the
				// series has no bars.
				DateTime dt = (BarsArray[calcBip] != null && BarsArray[calcBip].Count > 0)
					? BarsArray[calcBip].GetTime(BarsArray[calcBip].Count - 1)
					: DateTime.Today;
            	// Walks back one day at a time until the session iterator reports a defined
            	// trading day, skipping days such as weekends that have no session.
            	DateTime td = sessionIterator.GetTradingDay(dt);
				while (!sessionIterator.IsTradingDayDefined(td))
				{
					td = td.AddDays(-1);
				}
				DateTime tradingDayBegin;
				try
				{
					// Begin time of that trading day in local time. If the iterator throws,
					// midnight of the trading day is used instead.
					tradingDayBegin = sessionIterator.GetTradingDayBeginLocal(td);
				}
				catch
				{
					tradingDayBegin = td.Date;
				}
				// Only when the option is on does the cutoff take a real time. DateTime.MinValue
				// lets every bar pass.
				if (ShowLastTradingDayOnly)
				{
					lastTradingDay = tradingDayBegin;
				}
				else
				{
					lastTradingDay = DateTime.MinValue;
				}
				if (ShowLastTradingDayOnlyPriorDay)
				{
					lastTradingDayPrior = tradingDayBegin;
				}
				else
				{
					lastTradingDayPrior = DateTime.MinValue;
				}
			}
			else if (State == State.Historical)
			{
				// Daily and longer primaries get an on-chart notice and a log alert. OnBarUpdate
				// also returns at once for them.
				if (!Bars.BarsType.IsIntraday)
				{
					Draw.TextFixed(this, "NinjaScriptInfo", Custom.Resource.CurrentDayOHLError, TextPosition.BottomRight);
					Log("CurrentDayOHLMError", LogLevel.Alert);
				}
			}
		}
		#endregion
		
		// Draw a horizontal line from t0 to t1 at price y
		private void DrawCustomExtensionLine(string tag, DateTime t0, double y, DateTime t1, Brush brush, DashStyleHelper dash, int width)
		{
			// Draw.Line with an existing tag replaces that drawing, so each tag shows a single
			// line that is redrawn to the latest bar.
			Draw.Line(this, tag, false, t0, y, t1, y, brush, dash, width);
		}

		/// <summary>
		/// Walks back from the newest primary bar to find the bar whose interval holds calcTime.
		/// Example: with primary times 09:40, 09:35 and 09:30 at bars ago 0, 1 and 2, a calcTime of
		/// 09:37 returns 1, because 09:35 &lt;= 09:37 and the newer bar at 09:40 is later.
		/// </summary>
		private int GetPrimaryBarsAgo(DateTime calcTime)
		{
			if (CurrentBars[0] < 0) return -1;
			
			// Caps the search at 2000 bars back, so a time older than that returns -1.
			int maxLookback = Math.Min(CurrentBars[0], 2000);
			
			for (int i = 0; i <= maxLookback; i++)
			{
				if (Times[0][i] <= calcTime)
				{
					if (i == 0) return 0;
					if (Times[0][i-1] > calcTime) return i;
				}
			}
			return -1; 
		}

		/// <summary>
		/// Bars-ago for calcTime, except when calcTime falls in the same primary bar as a window
		/// start while lying after that start. In that case it returns the next newer bar (startIdx
		/// - 1), or -1 if the start bar is the newest, so a new window's value is not written into
		/// the bar that closes the old window.
		/// </summary>
		private int GetPrimaryBarsAgoAfterStart(DateTime calcTime, DateTime startTime)
		{
			int idx = GetPrimaryBarsAgo(calcTime);
			if (idx < 0) return -1;

			int startIdx = GetPrimaryBarsAgo(startTime);
			if (startIdx < 0) return idx;

			// If the first calculated bar is the same boundary bar as today's start,
			// shift today's plot writes one bar forward to avoid day-separator spill.
			if (idx == startIdx && calcTime > startTime)
			{
				if (startIdx > 0)
					return startIdx - 1;
				return -1;
			}

			return idx;
		}

		/// <summary>
		/// With suppressStartShift set, the boundary shift above is skipped and the plain bars-ago
		/// mapping is used.
		/// </summary>
		private int GetPrimaryBarsAgoAfterStart(DateTime calcTime, DateTime startTime, bool suppressStartShift)
		{
			if (suppressStartShift)
				return GetPrimaryBarsAgo(calcTime);
			return GetPrimaryBarsAgoAfterStart(calcTime, startTime);
		}
		
		/// <summary>
		/// Writes the IB high and low from after the IB start, and the extensions only once the IB
		/// window has ended, so half-formed extensions are not plotted.
		/// </summary>
		private void PushIbValuesToPrimary(DateTime calcTime, int primaryBarsAgo)
		{
			if (primaryBarsAgo < 0) return;

			if (ShowIB && calcTime > startDateTimeIB && currentIBHigh != Double.MinValue && currentIBLow != Double.MaxValue)
			{
				CurrentIBHigh[primaryBarsAgo] = currentIBHigh;
				CurrentIBLow[primaryBarsAgo] = currentIBLow;
				
				// Moves the existing shading rectangle's top and bottom to the current IB range
				// instead of drawing a new one.
				if (ShadeInitialBalance && InitialBalanceRectangle != null)
				{
					InitialBalanceRectangle.StartAnchor.Price = currentIBHigh;
					InitialBalanceRectangle.EndAnchor.Price = currentIBLow;
				}
			}
			if (ShowIBExtensions && calcTime > endDateTimeIB && currentIBHigh != Double.MinValue && currentIBLow != Double.MaxValue)
			{
				CurrentIBHighExt50[primaryBarsAgo] = currentIBHighExt50;
				CurrentIBHighExt100[primaryBarsAgo] = currentIBHighExt100;
				CurrentIBLowExt50[primaryBarsAgo] = currentIBLowExt50;
				CurrentIBLowExt100[primaryBarsAgo] = currentIBLowExt100;
			}
		}

		/// <summary>
		/// Writes every enabled level into the primary bar mapped from calcTime. Each level group
		/// uses its own window start to decide whether the boundary shift applies.
		/// </summary>
		private void PushAllLevelsToPrimary(DateTime calcTime, int primaryBarsAgo, bool suppressStartShift)
		{
			if (primaryBarsAgo < 0) return;
		
			int dayIdx = GetPrimaryBarsAgoAfterStart(calcTime, startDateTimeDay, suppressStartShift);
			int sessionIdx = GetPrimaryBarsAgoAfterStart(calcTime, startDateTimeSession, suppressStartShift);
			int openRangeIdx = GetPrimaryBarsAgoAfterStart(calcTime, startDateTimeOR, suppressStartShift);
			int ibIdx = GetPrimaryBarsAgoAfterStart(calcTime, startDateTimeIB, suppressStartShift);

			// Update day-based values
			if (calcTime > lastTradingDay)
			{
				// Day levels are written only after the last-trading-day cutoff and only when set
				// and mapped.
				if (ShowOpen && currentOpen != Double.MinValue && dayIdx >= 0)
					CurrentOpen[dayIdx] = currentOpen;
			
				if (ShowHigh && currentHigh != Double.MinValue && dayIdx >= 0)
					CurrentHigh[dayIdx] = currentHigh;
			
				if (ShowLow && currentLow != Double.MaxValue && dayIdx >= 0)
					CurrentLow[dayIdx] = currentLow;
			
				if (ShowMid && currentMid != Double.MinValue && dayIdx >= 0)
					CurrentMid[dayIdx] = currentMid;
			
				if (ShowSessionMid && calcTime > startDateTimeSession && currentSessionHigh != Double.MinValue && currentSessionLow != Double.MaxValue && sessionIdx >= 0)
					CurrentSessionMid[sessionIdx] = currentSessionMid;
			
				if (ShowSessionHigh && calcTime > startDateTimeSession && currentSessionHigh != Double.MinValue && sessionIdx >= 0)
					SessionHigh[sessionIdx] = currentSessionHigh;
			
				if (ShowSessionLow && calcTime > startDateTimeSession && currentSessionLow != Double.MaxValue && sessionIdx >= 0)
					SessionLow[sessionIdx] = currentSessionLow;
			
				if (ShowSessionOpen && calcTime > startDateTimeSession && currentSessionOpen != Double.MinValue && sessionIdx >= 0)
					SessionOpen[sessionIdx] = currentSessionOpen;
				
				if (ShowOpenRange && calcTime > startDateTimeOR && currentOpenRangeHigh != Double.MinValue && currentOpenRangeLow != Double.MaxValue && openRangeIdx >= 0)
				{
					OpenRangeHigh[openRangeIdx] = currentOpenRangeHigh;
					OpenRangeLow[openRangeIdx] = currentOpenRangeLow;
				}

				if (ShowOpenRangeMid && calcTime > startDateTimeOR && currentOpenRangeHigh != Double.MinValue && currentOpenRangeLow != Double.MaxValue && openRangeIdx >= 0)
					OpenRangeMid[openRangeIdx] = currentOpenRangeMid;
			}

			// Update prior values
            if (calcTime > lastTradingDayPrior)
            {
				// Calculate adjusted time for prior session mapping to handle multi-day ranges
				DateTime priorAdjustTime = (calcTime < startDateTimeSession) ? endDateTimeSession.AddDays(-1) : endDateTimeSession;
				// Before today's session has started, prior-session levels are mapped against the
				// previous session's end, and afterwards against today's end. This keeps the
				// boundary shift tied to the session the prior values came from.
				int pSessionIdx = GetPrimaryBarsAgoAfterStart(calcTime, priorAdjustTime, suppressStartShift);

				if (ShowPriorSessionHigh && priorSessionHigh != Double.MinValue && pSessionIdx >= 0)
					PriorSessionHigh[pSessionIdx] = priorSessionHigh;

				if (ShowPriorSessionLow && priorSessionLow != Double.MaxValue && pSessionIdx >= 0)
					PriorSessionLow[pSessionIdx] = priorSessionLow;

				if (ShowPriorSessionClose && priorSessionClose != Double.MinValue && pSessionIdx >= 0)
					PriorSessionClose[pSessionIdx] = priorSessionClose;

				if (ShowPriorSessionMid && priorSessionMid != Double.MinValue && pSessionIdx >= 0)
					PriorSessionMid[pSessionIdx] = priorSessionMid;

				if (ShowPriorIB && priorIBHigh != Double.MinValue && pSessionIdx >= 0)
					PriorIBHigh[pSessionIdx] = priorIBHigh;

				if (ShowPriorIB && priorIBLow != Double.MaxValue && pSessionIdx >= 0)
					PriorIBLow[pSessionIdx] = priorIBLow;

				if (calcTime > startDateTimeDay)
				{
					if (ShowPriorDayHigh && priorDayHigh != Double.MinValue && dayIdx >= 0)
						PriorDayHigh[dayIdx] = priorDayHigh; 

					if (ShowPriorDayLow && priorDayLow != Double.MaxValue && dayIdx >= 0)
						PriorDayLow[dayIdx] = priorDayLow; 
				}
			}

			// Update overnight values
			DateTime overnightAdjustTime = (calcTime < startDateTimeSession) ? endDateTimeSession.AddDays(-1) : endDateTimeSession;
			// Overnight levels use the same previous-or-current session end as their boundary.
			int overnightIdx = GetPrimaryBarsAgoAfterStart(calcTime, overnightAdjustTime, suppressStartShift);

			if (ShowOvernightHigh && overnightHigh != Double.MinValue && overnightIdx >= 0)
				OvernightHigh[overnightIdx] = overnightHigh;

			if (ShowOvernightLow && overnightLow != Double.MaxValue && overnightIdx >= 0)
				OvernightLow[overnightIdx] = overnightLow;

			// IB and IB Extensions
			if (ibIdx >= 0)
				PushIbValuesToPrimary(calcTime, ibIdx);
		}
		
		/// <summary>
		/// Both series call this method. The calc branch returns before the primary branch, so a
		/// single call never runs both.
		/// </summary>
		protected override void OnBarUpdate()
		{
			if (!Bars.BarsType.IsIntraday)
				return;

			// Any further series, if present, is ignored.
			bool isCalcBip = (BarsInProgress == calcBip);
			bool isPrimaryBip = (BarsInProgress == 0);
			if (!isCalcBip && !isPrimaryBip)
				return;

			// === CALC BIP LOGIC ===
			if (isCalcBip)
			{
				// Anchor date of the day that this calc bar belongs to under DayResetTime.
				DateTime currentDayAnchor = GetDayAnchorDate(Time[0]);
			
				// reset day-based anchors 
				if (currentDayAnchor != lastDayAnchor)
				{
					// Explicitly save Day High/Low to Prior values at rollover
					// This ensures they're available even if the session-based logic
					// doesn't trigger first (e.g., last minute bars before day change)
					if (currentHigh != Double.MinValue && currentLow != Double.MaxValue)
					{
						// Saves the finished day's range as the prior day before clearing it. A
						// day that never got its first bar keeps the older prior values.
						priorDayHigh = currentHigh;
						priorDayLow = currentLow;
					}
					
					currentOpen = double.MinValue;
					currentHigh = double.MinValue; 
					currentLow  = double.MaxValue; 
					currentMid  = double.MinValue;
					dayInitialized = false;
					
					// The new day runs from the anchor date plus the reset time to the same time
					// on the next date.
					startDateTimeDay  = currentDayAnchor.Date.Add(DayResetTime);
					endDateTimeDay    = startDateTimeDay.AddDays(1); 
					lastDayAnchor = currentDayAnchor;
				}
				
				// update day OHL 
				if (Time[0] >= startDateTimeDay && Time[0] <= endDateTimeDay)
				{
					// Initialize OHL from the first bar after reset time
					if (!dayInitialized && Time[0] > startDateTimeDay)
					{
						// The first bar strictly after the reset time opens the day. A bar stamped
						// exactly at the reset time closed the previous interval, so it does not
						// count.
						currentOpen = Open[0];
						currentHigh = High[0];
						currentLow = Low[0];
						currentMid = (currentHigh + currentLow) / 2;
						dayInitialized = true;
					}
					else if (dayInitialized)
					{
						// Later bars widen the range, and mid is recomputed from it. Example: high
						// 4512 and low 4498 give mid 4505.
						currentHigh = Math.Max(currentHigh, High[0]);
						currentLow  = Math.Min(currentLow, Low[0]);
						currentMid  = (currentHigh + currentLow) / 2;
					}
				}
				
				// session/IB logic 
				DateTime currentSessionAnchor = GetSessionAnchorDate(Time[0]);
				
				// Check for new session
				if (lastSessionAnchor != currentSessionAnchor)
				{
					// Window bounds are rebuilt only when the session anchor changes. Example: a
					// 23:00 to 02:00 session anchored on date D ends at 02:00 on D+1.
					startDateTimeSession = currentSessionAnchor.Date.Add(SessionTimeStart);
					// Handle overnight sessions (e.g. 23:00 - 02:00) where end time is tomorrow
					endDateTimeSession   = (SessionTimeStart > SessionTimeEnd)
						? currentSessionAnchor.Date.Add(SessionTimeEnd).AddDays(1)
						: currentSessionAnchor.Date.Add(SessionTimeEnd);
						
					// IB and opening-range windows are placed on the session anchor date, not the
					// bar's own date, or on the next date when a session that crosses midnight
					// starts later in the day than they do.
					startDateTimeIB      = currentSessionAnchor.Date.Add(IBTimeStart).AddDays(SessionTimeStart > SessionTimeEnd && IBTimeStart < SessionTimeStart ? 1 : 0);
					endDateTimeIB        = (IBTimeStart > IBTimeEnd)
						? startDateTimeIB.Date.Add(IBTimeEnd).AddDays(1)
						: startDateTimeIB.Date.Add(IBTimeEnd);
					
					startDateTimeOR      = currentSessionAnchor.Date.Add(OpenRangeTimeStart).AddDays(SessionTimeStart > SessionTimeEnd && OpenRangeTimeStart < SessionTimeStart ? 1 : 0);
					endDateTimeOR        = (OpenRangeTimeStart > OpenRangeTimeEnd)
						? startDateTimeOR.Date.Add(OpenRangeTimeEnd).AddDays(1)
						: startDateTimeOR.Date.Add(OpenRangeTimeEnd);
					
					lastSessionAnchor    = currentSessionAnchor;
				}
				
				// Cleared again below if this bar falls in the post-session reset.
				sameDay = true;

				// Session start: New session's first bar
				if (Time[0] >= startDateTimeSession && Time[0] <= endDateTimeSession && 
					(CurrentBar == 0 || Time[1] < startDateTimeSession))
				{	
					// This branch runs on the first calc bar at or after the session start whose
					// previous calc bar was before it, i.e. once per session. The finished
					// session's values are promoted to prior before the current ones are cleared.
					if (currentSessionHigh != double.MinValue && currentSessionLow != double.MaxValue)
					{
						priorSessionHigh = currentSessionHigh;
						priorSessionLow  = currentSessionLow;
						priorSessionMid  = (currentSessionHigh + currentSessionLow) / 2;
					}

					if (currentSessionClose != double.MinValue) 
						priorSessionClose = currentSessionClose;

					if (currentIBHigh != double.MinValue && currentIBLow != double.MaxValue)
					{
						priorIBHigh = currentIBHigh;
						priorIBLow = currentIBLow;
					}

					if (overnightHigh != double.MinValue && overnightLow != double.MaxValue)
					{
						priorOvernightHigh = overnightHigh;
						priorOvernightLow = overnightLow;
					}

					// The current session, IB and opening-range values go back to sentinels, so
					// the new session builds from its own bars.
					currentSessionHigh      = double.MinValue;
					currentSessionLow       = double.MaxValue;
					currentSessionMid       = double.MinValue;
					currentSessionOpen      = double.MinValue;
					currentSessionClose     = double.MinValue;
					currentIBHigh           = double.MinValue;
					currentIBLow            = double.MaxValue;
					currentOpenRangeHigh    = double.MinValue;
					currentOpenRangeLow     = double.MaxValue;
				}

				// Session reset: Outside session hours
				if (Time[0] > endDateTimeSession || (currentOpen == double.MinValue && Time[0] <= startDateTimeSession))
				{
					// Save prior values on each post-session bar
					if (currentSessionHigh != double.MinValue && currentSessionLow != double.MaxValue)
					{
						// This branch runs on every calc bar after the session end, and also while
						// the day open is still unset before the session. The copies repeat until
						// the clears below return the current values to sentinels, after which the
						// set checks stop further copies.
						priorSessionHigh = currentSessionHigh;
						priorSessionLow  = currentSessionLow;
						priorSessionMid  = (currentSessionHigh + currentSessionLow) / 2;
					}

					if (currentSessionClose != double.MinValue) 
						priorSessionClose = currentSessionClose;

					if (currentIBHigh != double.MinValue && currentIBLow != double.MaxValue)
					{
						priorIBHigh = currentIBHigh;
						priorIBLow = currentIBLow;
					}

					// Save overnight values BEFORE resetting
					priorOvernightHigh = overnightHigh;
					priorOvernightLow  = overnightLow;
					// IB values and their extensions are cleared here, so IB lines stop being
					// written once the session has ended.
					currentIBHigh       = double.MinValue;
					currentIBHighExt50  = Double.MinValue;
					currentIBHighExt100 = Double.MinValue;
					currentIBLow        = double.MaxValue;
					currentIBLowExt50   = Double.MaxValue;
					currentIBLowExt100  = Double.MaxValue;
					
					if (currentSessionHigh > 0 || currentSessionLow > 0)
						currentSessionMid = (currentSessionHigh + currentSessionLow) / 2;

					currentSessionHigh  = double.MinValue;
					currentSessionLow   = double.MaxValue; 
					currentSessionOpen  = double.MinValue;
					currentOpenRangeHigh= double.MinValue;
					currentOpenRangeLow = double.MaxValue;
					currentOpenRangeMid = double.MinValue;
					
					sameDay = false; // This means the session was reset
				}

				// Session OHL tracking
				if (Time[0] > startDateTimeSession && Time[0] <= endDateTimeSession)
				{
					// Session high, low, mid and close follow every calc bar inside the window.
					// The open is taken only once per session, from the first such bar.
					currentSessionHigh  = Math.Max(currentSessionHigh, High[0]);
					currentSessionLow   = Math.Min(currentSessionLow, Low[0]);
					currentSessionMid   = (currentSessionHigh + currentSessionLow) / 2; 
					currentSessionClose = Close[0];
						
					if (currentSessionOpen == double.MinValue) 
						currentSessionOpen = Open[0];
				}
				
				if (Time[0] > startDateTimeOR && Time[0] <= endDateTimeOR)
				{
					// Example: opening-range bars with highs 4505 and 4507 and lows 4500 and 4502
					// give a high of 4507, a low of 4500 and a mid of 4503.5.
					currentOpenRangeHigh = Math.Max(currentOpenRangeHigh, High[0]);
					currentOpenRangeLow  = Math.Min(currentOpenRangeLow, Low[0]);
					currentOpenRangeMid  = (currentOpenRangeHigh + currentOpenRangeLow) / 2; 
				}

				// Overnight logic
				bool inCurrentSessionHours = (Time[0] >= startDateTimeSession && Time[0] <= endDateTimeSession);
				// Compares this bar with the previous calc bar against the session window to
				// detect the first bar after the session closes.
				bool inPreviousSessionHours = (CurrentBar > 0 && Time[1] >= startDateTimeSession && Time[1] <= endDateTimeSession);

				if (!inCurrentSessionHours && inPreviousSessionHours)
				{
					// On the first bar outside the session, the overnight range restarts, so it
					// covers only the time since the session ended.
					overnightHigh = Double.MinValue;
					overnightLow  = Double.MaxValue;
				}
				
				if (!inCurrentSessionHours)
				{
					// Every bar outside session hours extends the overnight range, including bars
					// before the session start.
					overnightHigh = Math.Max(overnightHigh, High[0]);
					overnightLow  = Math.Min(overnightLow, Low[0]);
				}
			
				// IB logic
				if (Time[0] > startDateTimeIB && Time[0] <= endDateTimeIB)
				{
					// Example: IB high 4510 and low 4500 give a range of 10, so the extensions are
					// 4515 and 4520 above and 4495 and 4490 below.
					currentIBHigh       = Math.Max(currentIBHigh, High[0]);
					currentIBLow        = Math.Min(currentIBLow, Low[0]);
					currentIBHighExt50  = currentIBHigh + ((currentIBHigh - currentIBLow)/2); 
					currentIBHighExt100 = currentIBHigh + (currentIBHigh - currentIBLow); 
					currentIBLowExt50   = currentIBLow - ((currentIBHigh - currentIBLow)/2); 
					currentIBLowExt100  = currentIBLow - (currentIBHigh - currentIBLow); 
				}

				// Time-based primary maps by the calc bar's time; otherwise key by the current primary bar's time.
				DateTime primaryMapTime = PrimaryIsTimeBased()
					? Time[0]
					: (CurrentBars[0] >= 0 ? Times[0][0] : Time[0]);
				// Time-based primaries are matched by the calc bar's time, while other primaries
				// are matched to their current bar's time.
				StoreSnapshotForPrimaryBar(Time[0], primaryMapTime);

				// Requires the primary to have processed the mapped bar, so the seeding write
				// never targets a bar ahead of CurrentBars[0].
				int currentPrimaryIdx = GetPrimaryBarIndexForCalcUpdate(primaryMapTime, true);
				// From here on the primary pass is allowed to write plots.
				calcReady = true;

				// Seed the mapped primary bar so the line is continuous. Primary BIP will overwrite with a snapshot for charted bars.
				if (currentPrimaryIdx >= 0)
				{
					// Converts the absolute index to bars ago on the primary. Example: mapped
					// index 500 with CurrentBars[0] at 502 writes two bars back.
					int primaryBarsAgo = CurrentBars[0] - currentPrimaryIdx;
					PushCurrentValuesToPrimary(primaryBarsAgo, Time[0]);
				}
				
				// The calc pass ends here and never reaches the primary logic below.
				return;
			}

			// === PRIMARY BIP LOGIC ===
			// Primary writes use snapshots keyed by primary bar.
			// When CurrentBar advances, we restore the previous primary bar's snapshot instead of copying latest into both.
			if (!calcReady)
				return;

			// The primary pass writes only into slot [0] of its own bar, and the plotted line is
			// built bar by bar from these writes.
			if (isPrimaryBip)
			{
				// Time of the current primary bar
				DateTime primaryCurrentBarTime = Times[0][0];

				LevelSnapshot snapshot;
				// A snapshot exists when a calc bar has mapped to this primary bar. Without one,
				// the live fields are used.
				bool hasSnapshot = TryGetSnapshotForCurrentPrimaryBar(out snapshot);

				// Each level takes the snapshot value when present, so an older primary bar keeps
				// the values of its own time rather than the latest calc state.
				double anchorCurrentOpen = hasSnapshot ? snapshot.DayOpen : currentOpen;
				double anchorCurrentHigh = hasSnapshot ? snapshot.DayHigh : currentHigh;
				double anchorCurrentLow = hasSnapshot ? snapshot.DayLow : currentLow;
				double anchorCurrentMid = hasSnapshot ? snapshot.DayMid : currentMid;

				double anchorCurrentSessionMid = hasSnapshot ? snapshot.SessionMid : currentSessionMid;
				double anchorCurrentSessionHigh = hasSnapshot ? snapshot.SessionHigh : currentSessionHigh;
				double anchorCurrentSessionLow = hasSnapshot ? snapshot.SessionLow : currentSessionLow;
				double anchorCurrentSessionOpen = hasSnapshot ? snapshot.SessionOpen : currentSessionOpen;

				double anchorCurrentOpenRangeHigh = hasSnapshot ? snapshot.OpenRangeHigh : currentOpenRangeHigh;
				double anchorCurrentOpenRangeLow = hasSnapshot ? snapshot.OpenRangeLow : currentOpenRangeLow;
				double anchorCurrentOpenRangeMid = hasSnapshot ? snapshot.OpenRangeMid : currentOpenRangeMid;

				double anchorCurrentIBHigh = hasSnapshot ? snapshot.IBHigh : currentIBHigh;
				double anchorCurrentIBLow = hasSnapshot ? snapshot.IBLow : currentIBLow;
				double anchorCurrentIBHighExt50 = hasSnapshot ? snapshot.IBHighExt50 : currentIBHighExt50;
				double anchorCurrentIBHighExt100 = hasSnapshot ? snapshot.IBHighExt100 : currentIBHighExt100;
				double anchorCurrentIBLowExt50 = hasSnapshot ? snapshot.IBLowExt50 : currentIBLowExt50;
				double anchorCurrentIBLowExt100 = hasSnapshot ? snapshot.IBLowExt100 : currentIBLowExt100;

				double anchorPriorSessionHigh = hasSnapshot ? snapshot.PriorSessionHigh : priorSessionHigh;
				double anchorPriorSessionLow = hasSnapshot ? snapshot.PriorSessionLow : priorSessionLow;
				double anchorPriorIBHigh = hasSnapshot ? snapshot.PriorIBHigh : priorIBHigh;
				double anchorPriorIBLow = hasSnapshot ? snapshot.PriorIBLow : priorIBLow;
				double anchorPriorSessionClose = hasSnapshot ? snapshot.PriorSessionClose : priorSessionClose;
				double anchorPriorSessionMid = hasSnapshot ? snapshot.PriorSessionMid : priorSessionMid;
				double anchorPriorDayHigh = hasSnapshot ? snapshot.PriorDayHigh : priorDayHigh;
				double anchorPriorDayLow = hasSnapshot ? snapshot.PriorDayLow : priorDayLow;
				double anchorOvernightHigh = hasSnapshot ? snapshot.OvernightHigh : overnightHigh;
				double anchorOvernightLow = hasSnapshot ? snapshot.OvernightLow : overnightLow;

				// Current-day levels are skipped before the last-trading-day cutoff, which is
				// DateTime.MinValue unless that option is on.
				if (primaryCurrentBarTime >= lastTradingDay)
				{
					if (ShowOpen && anchorCurrentOpen != Double.MinValue)
					{
						if (!PlotCurrentValue || !sameDay)
							CurrentOpen[0] = anchorCurrentOpen;
						else
						{
							for (int ii = 0; ii < CurrentBar - 1; ii++)
								CurrentOpen[ii] = anchorCurrentOpen;
						}
					}

					if (ShowHigh && anchorCurrentHigh != Double.MinValue)
					{
						if (!PlotCurrentValue || anchorCurrentHigh != High[0])
							CurrentHigh[0] = anchorCurrentHigh;
						else
						{
							for (int ii = 0; ii < CurrentBar - 1; ii++)
								CurrentHigh[ii] = anchorCurrentHigh;
						}
					}

					if (ShowLow && anchorCurrentLow != Double.MaxValue)
					{
						if (!PlotCurrentValue || anchorCurrentLow != Low[0])
							CurrentLow[0] = anchorCurrentLow;
						else
						{
							for (int ii = 0; ii < CurrentBar - 1; ii++)
								CurrentLow[ii] = anchorCurrentLow;
						}
					}

					if (ShowMid && anchorCurrentMid != Double.MinValue)
					{
						if (!PlotCurrentValue)
							CurrentMid[0] = anchorCurrentMid;
						else
						{
							for (int ii = 0; ii < CurrentBar - 1; ii++)
								CurrentMid[ii] = anchorCurrentMid;
						}
					}

					// The session window bounds come from the live calc state, while the values
					// come from the snapshot.
					if (ShowSessionMid && Time[0] > startDateTimeSession && Time[0] <= endDateTimeSession &&
					   anchorCurrentSessionHigh != Double.MinValue && anchorCurrentSessionLow != Double.MaxValue)
						CurrentSessionMid[0] = anchorCurrentSessionMid;

					if (ShowSessionHigh && Time[0] > startDateTimeSession && Time[0] <= endDateTimeSession && anchorCurrentSessionHigh != Double.MinValue)
						SessionHigh[0] = anchorCurrentSessionHigh;

					if (ShowSessionLow && Time[0] > startDateTimeSession && Time[0] <= endDateTimeSession && anchorCurrentSessionLow != Double.MaxValue)
						SessionLow[0] = anchorCurrentSessionLow;

					if (ShowSessionOpen && Time[0] > startDateTimeSession && Time[0] <= endDateTimeSession && anchorCurrentSessionOpen != Double.MinValue)
						SessionOpen[0] = anchorCurrentSessionOpen;

					// The opening range has no upper time bound here, so it keeps plotting after
					// its window closes until the post-session reset clears it.
					if (ShowOpenRange && Time[0] > startDateTimeOR && anchorCurrentOpenRangeHigh != Double.MinValue && anchorCurrentOpenRangeLow != Double.MaxValue)
					{
						OpenRangeHigh[0] = anchorCurrentOpenRangeHigh;
						OpenRangeLow[0] = anchorCurrentOpenRangeLow;
					}

					if (ShowOpenRangeMid && Time[0] > startDateTimeOR && anchorCurrentOpenRangeHigh != Double.MinValue && anchorCurrentOpenRangeLow != Double.MaxValue)
						OpenRangeMid[0] = anchorCurrentOpenRangeMid;

					// The IB plots from after the IB start until the reset clears it after the
					// session end.
					if (ShowIB && Time[0] > startDateTimeIB && anchorCurrentIBHigh != Double.MinValue && anchorCurrentIBLow != Double.MaxValue)
					{
						CurrentIBHigh[0] = anchorCurrentIBHigh;
						CurrentIBLow[0] = anchorCurrentIBLow;
						
						if (ShadeInitialBalance)
						{
							// The tag includes the IB date, so redrawing on each bar updates one
							// rectangle per day. The rectangle spans from IB start to session end,
							// and ZOrder 0 places it beneath other drawings.
							InitialBalanceRectangle = Draw.Rectangle(this, "IBShade" + startDateTimeIB.Date.ToString(), false, startDateTimeIB, anchorCurrentIBHigh, endDateTimeSession, anchorCurrentIBLow, Brushes.Transparent, InitialBalanceShade, ShadeOpacity);
							InitialBalanceRectangle.ZOrder = 0;
						}
					}

					// Extensions appear only once the IB window has closed.
					if (ShowIBExtensions && Time[0] > endDateTimeIB && anchorCurrentIBHigh != Double.MinValue && anchorCurrentIBLow != Double.MaxValue)
					{
						CurrentIBHighExt50[0] = anchorCurrentIBHighExt50;
						CurrentIBHighExt100[0] = anchorCurrentIBHighExt100;
						CurrentIBLowExt50[0] = anchorCurrentIBLowExt50;
						CurrentIBLowExt100[0] = anchorCurrentIBLowExt100;
					}

					// Custom Extension Logic
					if (ShowCustomExtensions && Time[0] > startDateTimeIB && anchorCurrentIBHigh != Double.MinValue && anchorCurrentIBLow != Double.MaxValue)
					{
						double ibRange = anchorCurrentIBHigh - anchorCurrentIBLow;
					
						foreach (double factor in customExtensionFactors)
						{
							// Tags carry only the percentage, not a date, so each factor has one
							// line that is redrawn from today's IB start to the current bar.
							double extHigh = anchorCurrentIBHigh + (ibRange * factor);
							double extLow  = anchorCurrentIBLow - (ibRange * factor);
						
							// Construct unique tag name based on percentage
							string pctStr = ((int)(factor * 100)).ToString();
						
							// Draw High Extension (from IB start to current bar)
							DrawCustomExtensionLine("IBHighExt" + pctStr, startDateTimeIB, extHigh, Time[0], CustomExtensionHighBrush, CustomExtensionHighDashStyle, CustomExtensionHighThickness);
						
							// Draw Low Extension
							DrawCustomExtensionLine("IBLowExt" + pctStr, startDateTimeIB, extLow, Time[0], CustomExtensionLowBrush, CustomExtensionLowDashStyle, CustomExtensionLowThickness);
						}
					}

                    // Prior and overnight levels have their own cutoff, lastTradingDayPrior.
                    if (primaryCurrentBarTime >= lastTradingDayPrior)
                    {
						if (ShowPriorSessionHigh && anchorPriorSessionHigh != Double.MinValue)
							PriorSessionHigh[0] = anchorPriorSessionHigh;

						if (ShowPriorSessionLow && anchorPriorSessionLow != Double.MaxValue)
							PriorSessionLow[0] = anchorPriorSessionLow;

						if (ShowPriorIB && anchorPriorIBHigh != Double.MinValue)
							PriorIBHigh[0] = anchorPriorIBHigh;

						if (ShowPriorIB && anchorPriorIBLow != Double.MaxValue)
							PriorIBLow[0] = anchorPriorIBLow;

						if (ShowPriorSessionClose && anchorPriorSessionClose != Double.MinValue)
							PriorSessionClose[0] = anchorPriorSessionClose;

						if (ShowPriorSessionMid && anchorPriorSessionMid != Double.MinValue)
							PriorSessionMid[0] = anchorPriorSessionMid;

						if (ShowOvernightHigh && anchorOvernightHigh != Double.MinValue)
							OvernightHigh[0] = anchorOvernightHigh;
						
						if (ShowOvernightLow && anchorOvernightLow != Double.MaxValue)
							OvernightLow[0] = anchorOvernightLow;

						// Prior-day levels are written only after the current day's start.
						if (primaryCurrentBarTime > startDateTimeDay)
						{
							if (ShowPriorDayHigh && anchorPriorDayHigh != Double.MinValue)
								PriorDayHigh[0] = anchorPriorDayHigh; 

							if (ShowPriorDayLow && anchorPriorDayLow != Double.MaxValue)
								PriorDayLow[0] = anchorPriorDayLow; 
						}
					}

					// Text labels
					if (ShowTextLabels)
					{
						// Collect visible plot values and labels
						List<Label> labelList = new List<Label>();
						// Labels read the plot values just written to slot [0], so each label sits
						// at its line's price on the newest bar.
						if (ShowLow)				labelList.Add(new Label { Tag = "LabelDayLow", Text = "\t " + LblDayLow, YValue = CurrentLow[0] });
						if (ShowHigh)			labelList.Add(new Label { Tag = "LabelDayHigh", Text = "\t " + LblDayHigh, YValue = CurrentHigh[0] });
						if (ShowOpen)			labelList.Add(new Label { Tag = "LabelDayOpen", Text = "\t " + LblDayOpen, YValue = CurrentOpen[0] });
						if (ShowMid)			labelList.Add(new Label { Tag = "LabelDayMid", Text = "\t " + LblDayMid, YValue = CurrentMid[0] });
						if (ShowSessionMid)		labelList.Add(new Label { Tag = "LabelSessionMid", Text = "\t " + LblSessionMid, YValue = CurrentSessionMid[0] });
						if (ShowSessionHigh)	labelList.Add(new Label { Tag = "LabelSessionHigh", Text = "\t " + LblSessionHigh, YValue = SessionHigh[0] });
						if (ShowSessionLow)		labelList.Add(new Label { Tag = "LabelSessionLow", Text = "\t " + LblSessionLow, YValue = SessionLow[0] });
						if (ShowSessionOpen)	labelList.Add(new Label { Tag = "LabelSessionOpen", Text = "\t " + LblSessionOpen, YValue = SessionOpen[0] });
						if (ShowOpenRange)
						{
							labelList.Add(new Label { Tag = "LabelORHigh", Text = "\t " + LblORHigh, YValue = OpenRangeHigh[0] });
							labelList.Add(new Label { Tag = "LabelORLow", Text = "\t " + LblORLow, YValue = OpenRangeLow[0] });
						}
						if (ShowOpenRangeMid)	labelList.Add(new Label { Tag = "LabelORMid", Text = "\t " + LblORMid, YValue = OpenRangeMid[0] });
						if (ShowIB)
						{
							labelList.Add(new Label { Tag = "LabelIBHigh", Text = "\t " + LblIBHigh, YValue = CurrentIBHigh[0] });
							labelList.Add(new Label { Tag = "LabelIBLow", Text = "\t " + LblIBLow, YValue = CurrentIBLow[0] });
						}
						if (ShowIBExtensions)
						{
							labelList.Add(new Label { Tag = "LabelIBHighExt50", Text = "\t " + LblIBHighExt50, YValue = CurrentIBHighExt50[0] });
							labelList.Add(new Label { Tag = "LabelIBHighExt100", Text = "\t " + LblIBHighExt100, YValue = CurrentIBHighExt100[0] });
							labelList.Add(new Label { Tag = "LabelIBLowExt50", Text = "\t " + LblIBLowExt50, YValue = CurrentIBLowExt50[0] });
							labelList.Add(new Label { Tag = "LabelIBLowExt100", Text = "\t " + LblIBLowExt100, YValue = CurrentIBLowExt100[0] });
						}
						if (ShowPriorSessionHigh)	labelList.Add(new Label { Tag = "LabelPriorSessionHigh", Text = "\t " + LblPriorSessionHigh, YValue = PriorSessionHigh[0] });
						if (ShowPriorSessionLow)	labelList.Add(new Label { Tag = "LabelPriorSessionLow", Text = "\t " + LblPriorSessionLow, YValue = PriorSessionLow[0] });
						if (ShowPriorIB)			labelList.Add(new Label { Tag = "LabelPriorIBHigh", Text = "\t " + LblPriorIBHigh, YValue = PriorIBHigh[0] });
						if (ShowPriorIB)			labelList.Add(new Label { Tag = "LabelPriorIBLow", Text = "\t " + LblPriorIBLow, YValue = PriorIBLow[0] });
						if (ShowPriorSessionClose)	labelList.Add(new Label { Tag = "LabelPriorSessionClose", Text = "\t " + LblPriorSessionClose, YValue = PriorSessionClose[0] });
						if (ShowPriorSessionMid)	labelList.Add(new Label { Tag = "LabelPriorSessionMid", Text = "\t " + LblPriorSessionMid, YValue = PriorSessionMid[0] });
						if (ShowPriorDayHigh)		labelList.Add(new Label { Tag = "LabelPriorDayHigh", Text = "\t " + LblPriorDayHigh, YValue = PriorDayHigh[0] });
						if (ShowPriorDayLow)		labelList.Add(new Label { Tag = "LabelPriorDayLow", Text = "\t " + LblPriorDayLow, YValue = PriorDayLow[0] });
						if (ShowOvernightHigh)		labelList.Add(new Label { Tag = "LabelOvnHigh", Text = "\t " + LblOvnHigh, YValue = OvernightHigh[0] });
						if (ShowOvernightLow)		labelList.Add(new Label { Tag = "LabelOvnLow", Text = "\t " + LblOvnLow, YValue = OvernightLow[0] });

						// Custom Extension Labels
						if (ShowCustomExtensions && anchorCurrentIBHigh != Double.MinValue && anchorCurrentIBLow != Double.MaxValue)
						{
							double ibRange = anchorCurrentIBHigh - anchorCurrentIBLow;
							foreach (double factor in customExtensionFactors)
							{
								double extHigh = anchorCurrentIBHigh + (ibRange * factor);
								double extLow  = anchorCurrentIBLow - (ibRange * factor);
								string pctLabel = string.Format("{0}% Extension", (int)(factor * 100));
								
								// Custom extension labels use the same price arithmetic as the
								// lines above, with a tag built from the percentage text.
								labelList.Add(new Label { Tag = "LabelIBHighExt" + pctLabel, Text = "\t" + LblIBHigh + " " + pctLabel, YValue = extHigh });
								labelList.Add(new Label { Tag = "LabelIBLowExt" + pctLabel, Text = "\t" + LblIBLow + " " + pctLabel, YValue = extLow });
							}
						}

						// Sort by YValue (low to high)
						labelList.Sort((a, b) => a.YValue.CompareTo(b.YValue));

						// Adjust for overlap: push the upper neighbor above the lower one
						for (int i = 0; i < labelList.Count - 1; i++)
						{
							// Labels are compared pairwise from lowest to highest price. Example:
							// font size 10 and TickSize 0.25 mark labels closer than 2.5 in price
							// as overlapping.
							if (IsOverlappingVertically(labelList[i].YValue, labelList[i + 1].YValue, lblTextFont.Size))
							{
								double originalY = labelList[i + 1].YValue;
								// The upper label is placed (size / 4) × spacing factor × TickSize
								// above the lower one. With size 10, factor 1 and TickSize 0.25
								// that is 0.625.
								labelList[i + 1].YValue = labelList[i].YValue + (lblTextFont.Size / 4) * lblSpacingFactor * TickSize;

								// Never move a label below where it started
								if (originalY > labelList[i + 1].YValue)
									labelList[i + 1].YValue = originalY;
							}
						}

						// Draw final labels
						foreach (var lbl in labelList)
						{
							// Fixed tags make each label move to the newest bar instead of leaving
							// a copy on every bar.
							Draw.Text(this, lbl.Tag, false, lbl.Text, Time[0], lbl.YValue, 0,
									lblTextColor, lblTextFont, TextAlignment.Left,
									Brushes.Transparent, Brushes.Transparent, 0);
						}
					}
				}

				// Keeps snapshots only for primary indexes from CurrentBars[0] - 10 onward, so the
				// dictionary stays small over long histories.
				PruneSnapshots(CurrentBars[0] - 10);
			}

			currentDate = GetDayAnchorDate(Time[0]);
		}

		/// <summary>
		/// Mutable holder, because the overlap pass rewrites YValue after sorting.
		/// </summary>
		private class Label
		{
			public string Tag { get; set; }
			public string Text { get; set; }
			public double YValue { get; set; }
		}

		/// <summary>
		/// A value type, so the copy stored in the dictionary and the copy returned by TryGetValue
		/// are independent of later changes to the live fields.
		/// </summary>
		private struct LevelSnapshot
		{
			public DateTime CalcTime;
			public double DayOpen;
			public double DayHigh;
			public double DayLow;
			public double DayMid;
			public double SessionMid;
			public double SessionHigh;
			public double SessionLow;
			public double SessionOpen;
			public double OpenRangeHigh;
			public double OpenRangeLow;
			public double OpenRangeMid;
			public double IBHigh;
			public double IBLow;
			public double IBHighExt50;
			public double IBHighExt100;
			public double IBLowExt50;
			public double IBLowExt100;
			public double PriorSessionHigh;
			public double PriorSessionLow;
			public double PriorIBHigh;
			public double PriorIBLow;
			public double PriorSessionClose;
			public double PriorSessionMid;
			public double PriorDayHigh;
			public double PriorDayLow;
			public double OvernightHigh;
			public double OvernightLow;
		}

		/// <summary>
		/// The calc pass's seeding write into the mapped primary bar, using the live fields. Unlike
		/// the primary pass, it writes session, opening-range and IB values only inside their
		/// windows.
		/// </summary>
		private void PushCurrentValuesToPrimary(int primaryBarsAgo, DateTime calcTime)
		{
			if (primaryBarsAgo < 0)
				return;

			// Nothing is seeded for calc bars before the last-trading-day cutoff.
			if (calcTime < lastTradingDay)
				return;

			if (ShowOpen && currentOpen != double.MinValue)
				CurrentOpen[primaryBarsAgo] = currentOpen;

			if (ShowHigh && currentHigh != double.MinValue)
				CurrentHigh[primaryBarsAgo] = currentHigh;

			if (ShowLow && currentLow != double.MaxValue)
				CurrentLow[primaryBarsAgo] = currentLow;

			if (ShowMid && currentMid != double.MinValue)
				CurrentMid[primaryBarsAgo] = currentMid;

			// Session levels are written only for calc bars strictly after the session start and
			// up to its end.
			if (calcTime > startDateTimeSession && calcTime <= endDateTimeSession)
			{
				if (ShowSessionMid && currentSessionHigh != double.MinValue && currentSessionLow != double.MaxValue)
					CurrentSessionMid[primaryBarsAgo] = currentSessionMid;
				if (ShowSessionHigh && currentSessionHigh != double.MinValue)
					SessionHigh[primaryBarsAgo] = currentSessionHigh;
				if (ShowSessionLow && currentSessionLow != double.MaxValue)
					SessionLow[primaryBarsAgo] = currentSessionLow;
				if (ShowSessionOpen && currentSessionOpen != double.MinValue)
					SessionOpen[primaryBarsAgo] = currentSessionOpen;
			}

			if (calcTime > startDateTimeOR && calcTime <= endDateTimeOR)
			{
				if (ShowOpenRange && currentOpenRangeHigh != double.MinValue && currentOpenRangeLow != double.MaxValue)
				{
					OpenRangeHigh[primaryBarsAgo] = currentOpenRangeHigh;
					OpenRangeLow[primaryBarsAgo] = currentOpenRangeLow;
				}
				if (ShowOpenRangeMid && currentOpenRangeHigh != double.MinValue && currentOpenRangeLow != double.MaxValue)
					OpenRangeMid[primaryBarsAgo] = currentOpenRangeMid;
			}

			// The IB is seeded only inside the IB window. Its extensions are seeded only after the
			// window.
			if (calcTime > startDateTimeIB && calcTime <= endDateTimeIB && ShowIB &&
				currentIBHigh != double.MinValue && currentIBLow != double.MaxValue)
			{
				CurrentIBHigh[primaryBarsAgo] = currentIBHigh;
				CurrentIBLow[primaryBarsAgo] = currentIBLow;
			}

			if (ShowIBExtensions && calcTime > endDateTimeIB && currentIBHigh != double.MinValue && currentIBLow != double.MaxValue)
			{
				CurrentIBHighExt50[primaryBarsAgo] = currentIBHighExt50;
				CurrentIBHighExt100[primaryBarsAgo] = currentIBHighExt100;
				CurrentIBLowExt50[primaryBarsAgo] = currentIBLowExt50;
				CurrentIBLowExt100[primaryBarsAgo] = currentIBLowExt100;
			}

			// Prior levels use an inclusive comparison with the cutoff here, while the primary
			// pass uses >= against the primary bar's time.
			if (calcTime >= lastTradingDayPrior)
			{
				if (ShowPriorSessionHigh && priorSessionHigh != double.MinValue)
					PriorSessionHigh[primaryBarsAgo] = priorSessionHigh;
				if (ShowPriorSessionLow && priorSessionLow != double.MaxValue)
					PriorSessionLow[primaryBarsAgo] = priorSessionLow;
				if (ShowPriorIB && priorIBHigh != double.MinValue)
					PriorIBHigh[primaryBarsAgo] = priorIBHigh;
				if (ShowPriorIB && priorIBLow != double.MaxValue)
					PriorIBLow[primaryBarsAgo] = priorIBLow;
				if (ShowPriorSessionClose && priorSessionClose != double.MinValue)
					PriorSessionClose[primaryBarsAgo] = priorSessionClose;
				if (ShowPriorSessionMid && priorSessionMid != double.MinValue)
					PriorSessionMid[primaryBarsAgo] = priorSessionMid;
				if (calcTime > startDateTimeDay)
				{
					if (ShowPriorDayHigh && priorDayHigh != double.MinValue)
						PriorDayHigh[primaryBarsAgo] = priorDayHigh;
					if (ShowPriorDayLow && priorDayLow != double.MaxValue)
						PriorDayLow[primaryBarsAgo] = priorDayLow;
				}
			}

			// Overnight levels are seeded whenever they are set, from the same prior-day cutoff
			// as the primary pass.
			if (ShowOvernightHigh && overnightHigh != double.MinValue && calcTime >= lastTradingDayPrior)
				OvernightHigh[primaryBarsAgo] = overnightHigh;
			if (ShowOvernightLow && overnightLow != double.MaxValue && calcTime >= lastTradingDayPrior)
				OvernightLow[primaryBarsAgo] = overnightLow;
		}

		private bool PrimaryBarsAreOneMinute()
		{
			if (BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null)
				return false;
			return BarsArray[0].BarsPeriod.BarsPeriodType == BarsPeriodType.Minute && BarsArray[0].BarsPeriod.Value == 1;
		}

		/// <summary>
		/// Looks up the snapshot filed under the primary bar now being processed. It returns false
		/// and a default snapshot when none has been stored.
		/// </summary>
		private bool TryGetSnapshotForCurrentPrimaryBar(out LevelSnapshot snapshot)
		{
			snapshot = default(LevelSnapshot);
			if (calcBip == 0)
				return false;
			int idx = CurrentBars[0];
			if (idx < 0)
				return false;
			return primarySnapshotsByIndex.TryGetValue(idx, out snapshot);
		}

		/// <summary>
		/// Removes every key below the threshold. The keys are collected first because removing
		/// from a Dictionary while enumerating its keys throws InvalidOperationException.
		/// </summary>
		private void PruneSnapshots(int minPrimaryIndexToKeep)
		{
			if (primarySnapshotsByIndex.Count == 0) return;
			List<int> toRemove = null;
			foreach (int key in primarySnapshotsByIndex.Keys)
			{
				if (key < minPrimaryIndexToKeep)
				{
					if (toRemove == null) toRemove = new List<int>();
					toRemove.Add(key);
				}
			}
			if (toRemove == null) return;
			foreach (int key in toRemove)
				primarySnapshotsByIndex.Remove(key);
		}

		/// <summary>
		/// Treats two label prices as overlapping when they are closer than fontSize × TickSize.
		/// For example, size 10 and TickSize 0.25 give a gap of 2.5.
		/// </summary>
		private bool IsOverlappingVertically(double y1, double y2, double fontSize)
		{
			// assume labels are about 1 line tall
			double tickHeight = fontSize * TickSize;
			return Math.Abs(y1 - y2) < tickHeight;
		}

    }
}
