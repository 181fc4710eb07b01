// Stand-in for the few WPF types a script touches (WPF does not run here): brushes, font families and text alignment. Nothing is rendered.
using System.Drawing;

namespace System.Windows
{
	public enum TextAlignment
	{
		Left
	}
}

namespace System.Windows.Media
{
	/// <summary>
	/// A solid colour. Two brushes are equal when their colours are.
	/// </summary>
	public class Brush
	{
		internal Brush(Color color)
		{
			Color = color;
		}

		public Color Color { get; }

		/// <summary>
		/// A brush here is immutable from the start, so it can always be frozen and freezing changes nothing.
		/// </summary>
		public bool CanFreeze
		{
			get { return true; }
		}

		public void Freeze()
		{
		}

		public override bool Equals(object obj)
		{
			Brush other = obj as Brush;
			return other != null && other.Color.ToArgb() == Color.ToArgb();
		}

		public override int GetHashCode()
		{
			return Color.ToArgb();
		}
	}

	public static class Brushes
	{
		public static readonly Brush Cyan			= new Brush(Color.Cyan);
		public static readonly Brush DarkCyan		= new Brush(Color.DarkCyan);
		public static readonly Brush DodgerBlue		= new Brush(Color.DodgerBlue);
		public static readonly Brush Gold			= new Brush(Color.Gold);
		public static readonly Brush Goldenrod		= new Brush(Color.Goldenrod);
		public static readonly Brush Gray			= new Brush(Color.Gray);
		public static readonly Brush LightBlue		= new Brush(Color.LightBlue);
		public static readonly Brush LightGray		= new Brush(Color.LightGray);
		public static readonly Brush Orange			= new Brush(Color.Orange);
		public static readonly Brush Red			= new Brush(Color.Red);
		public static readonly Brush SeaGreen		= new Brush(Color.SeaGreen);
		public static readonly Brush SlateGray		= new Brush(Color.SlateGray);
		public static readonly Brush Transparent	= new Brush(Color.Transparent);
	}

	/// <summary>
	/// Names a font; nothing here draws text, so the name is not kept.
	/// </summary>
	public class FontFamily
	{
		public FontFamily(string familyName)
		{
		}
	}
}
