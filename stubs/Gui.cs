// Stand-ins for the NinjaTrader GUI, log, globals and resource types that a script names: plot strokes, dash styles, brush serialisation, property-grid order, fonts, log levels, MinDate and resource texts.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
	public enum PlotStyle
	{
		Line
	}

	public enum DashStyleHelper
	{
		Solid,
		Dash
	}

	/// <summary>
	/// How a plot is drawn. Nothing is rendered here, so the stroke keeps nothing.
	/// </summary>
	public class Stroke
	{
		public Stroke(Brush brush, DashStyleHelper dashStyle, float width)
		{
		}
	}

	/// <summary>
	/// Orders a script's property groups in the settings grid, which this host does not show.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class CategoryOrderAttribute : Attribute
	{
		public CategoryOrderAttribute(string category, int order)
		{
		}
	}

	/// <summary>
	/// Saves a brush as its colour in ARGB hex and reads it back.
	/// </summary>
	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			return brush.Color.ToArgb().ToString("X8");
		}

		public static Brush StringToBrush(string value)
		{
			return new Brush(Color.FromArgb(int.Parse(value, NumberStyles.HexNumber)));
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class SimpleFont
	{
		public FontFamily Family { get; set; }

		public double Size { get; set; }
	}
}

namespace NinjaTrader.Cbi
{
	public enum LogLevel
	{
		Alert
	}
}

namespace NinjaTrader.Core
{
	public static class Globals
	{
		/// <summary>
		/// The earliest date the host uses for "no date yet".
		/// </summary>
		public static readonly DateTime MinDate = new DateTime(1800, 1, 1);
	}
}

namespace NinjaTrader.Custom
{
	/// <summary>
	/// Resource texts that scripts show; the Display attributes name this type too.
	/// </summary>
	public static class Resource
	{
		public static string CurrentDayOHLError
		{
			get { return "This indicator works on intraday charts only; load it on a minute, tick or volume chart."; }
		}
	}
}
