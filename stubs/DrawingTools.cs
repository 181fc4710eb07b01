// Stand-in for NinjaTrader's drawing tools: Draw keeps one drawing per tag on the script's chart; nothing is rendered.
using System;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	/// <summary>
	/// Keeps each drawing by tag on the owner's chart and reuses it when the tag already holds one
	/// of the same type; it stores only anchors, text, area brush and opacity and ignores brush,
	/// dash style, width, font and auto-scale, unlike NinjaTrader, which draws with them.
	/// </summary>
	public enum TextPosition
	{
		BottomRight
	}

	/// <summary>
	/// A point of a drawing: a bar time and a price.
	/// </summary>
	public class ChartAnchor
	{
		public DateTime Time { get; set; }

		public double Price { get; set; }
	}

	public abstract class DrawingTool
	{
		public int ZOrder { get; set; }
	}

	public class Line : DrawingTool
	{
		public ChartAnchor StartAnchor { get; set; }

		public ChartAnchor EndAnchor { get; set; }
	}

	public class Rectangle : DrawingTool
	{
		public ChartAnchor StartAnchor { get; set; }

		public ChartAnchor EndAnchor { get; set; }

		public Brush AreaBrush { get; set; }

		public int AreaOpacity { get; set; }
	}

	public class Text : DrawingTool
	{
		public ChartAnchor Anchor { get; set; }

		public string DisplayText { get; set; }
	}

	public class TextFixed : DrawingTool
	{
		public string DisplayText { get; set; }
	}

	/// <summary>
	/// Each call draws on the owner's chart under its tag; drawing again with a tag updates that drawing,
	/// and the call returns it.
	/// </summary>
	public static class Draw
	{
		public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY,
			Brush brush, DashStyleHelper dashStyle, int width)
		{
			Line line			= OnChart<Line>(owner, tag);
			line.StartAnchor	= new ChartAnchor { Time = startTime, Price = startY };
			line.EndAnchor		= new ChartAnchor { Time = endTime, Price = endY };
			return line;
		}

		public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY,
			Brush brush, Brush areaBrush, int areaOpacity)
		{
			Rectangle rectangle		= OnChart<Rectangle>(owner, tag);
			rectangle.StartAnchor	= new ChartAnchor { Time = startTime, Price = startY };
			rectangle.EndAnchor		= new ChartAnchor { Time = endTime, Price = endY };
			rectangle.AreaBrush		= areaBrush;
			rectangle.AreaOpacity	= areaOpacity;
			return rectangle;
		}

		public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, DateTime time, double y, int yPixelOffset,
			Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			Text drawn			= OnChart<Text>(owner, tag);
			drawn.Anchor		= new ChartAnchor { Time = time, Price = y };
			drawn.DisplayText	= text;
			return drawn;
		}

		public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition)
		{
			TextFixed drawn		= OnChart<TextFixed>(owner, tag);
			drawn.DisplayText	= text;
			return drawn;
		}

		private static T OnChart<T>(NinjaScriptBase owner, string tag) where T : DrawingTool, new()
		{
			DrawingTool drawn;
			if (!owner.Chart.Drawings.TryGetValue(tag, out drawn) || !(drawn is T))
			{
				drawn = new T();
				owner.Chart.Drawings[tag] = drawn;
			}
			return (T)drawn;
		}
	}
}
