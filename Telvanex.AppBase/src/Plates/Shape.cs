using System;
using System.Collections.Generic;
using System.Xml;
using Telvanex.Shared.Units;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// A well or area repeated by a pattern. Its position is its centre.
	/// </summary>
	public abstract class Shape : IRepeatable
	{
		protected Shape(Size2D size)
		{
			Size = size;
		}

		public Size2D Size { get; set; }

		/// <summary>
		/// Points inside the shape, placed relative to its centre. Null when it has none.
		/// </summary>
		public Pattern Points { get; set; }

		/// <summary>
		/// The centre of the repetition in column x and row y, both counted from 1.
		/// </summary>
		public static PlatePos2D GetOrigin(Pattern pattern, int x, int y)
		{
			return new PlatePos2D(pattern.Position.X + pattern.XSpacing * (x - 1), pattern.Position.Y + pattern.YSpacing * (y - 1));
		}

		public void Accept(IPlateVisitor visitor)
		{
			visitor.Visit(this);
			if (!visitor.IsCancelled)
			{
				Points?.Accept(visitor);
			}
		}

		public void Serialize(XmlDocument doc, XmlElement parentNode)
		{
			var node = doc.CreateElement(GetType().Name);
			PlateXml.SetMm(node, "sizeX", Size.X);
			PlateXml.SetMm(node, "sizeY", Size.Y);
			Points?.Serialize(doc, node);
			parentNode.AppendChild(node);
		}

		/// <summary>
		/// True when the offset from the centre (mm) lies inside the shape shrunk by margin on each side.
		/// </summary>
		internal abstract bool Contains(double dx, double dy, double margin = 0);

		/// <summary>
		/// Moves an offset from the centre (mm) that lies outside onto the outline.
		/// </summary>
		internal abstract (double dx, double dy) Clamp(double dx, double dy);

		/// <summary>
		/// Points on the outline (mm from the centre), for the overlap test.
		/// </summary>
		internal abstract IEnumerable<(double dx, double dy)> Outline();

		internal static IRepeatable Parse(XmlElement node)
		{
			if (node.Name == nameof(Point))
			{
				return new Point();
			}
			var size = new Size2D(PlateXml.Mm(node, "sizeX"), PlateXml.Mm(node, "sizeY"));
			Shape shape = node.Name switch
			{
				nameof(Ellipse) => new Ellipse(size),
				nameof(Rectangle) => new Rectangle(size),
				_ => throw new FormatException($"Unknown plate element <{node.Name}>"),
			};
			if (node[nameof(Pattern)] is XmlElement points)
			{
				shape.Points = Pattern.Parse(points);
			}
			return shape;
		}
	}

	public class Ellipse : Shape
	{
		public Ellipse(Size2D size) : base(size)
		{
		}

		internal override bool Contains(double dx, double dy, double margin = 0)
		{
			double rx = Size.X.ToMillimeter() / 2 - margin;
			double ry = Size.Y.ToMillimeter() / 2 - margin;
			return dx * dx / (rx * rx) + dy * dy / (ry * ry) <= 1;
		}

		internal override (double dx, double dy) Clamp(double dx, double dy)
		{
			double rx = Size.X.ToMillimeter() / 2;
			double ry = Size.Y.ToMillimeter() / 2;
			double f = Math.Sqrt(dx * dx / (rx * rx) + dy * dy / (ry * ry));
			return f <= 1 ? (dx, dy) : (dx / f, dy / f);
		}

		internal override IEnumerable<(double dx, double dy)> Outline()
		{
			for (int i = 0; i < 64; i++)
			{
				double a = i * Math.PI / 32;
				yield return (Math.Cos(a) * Size.X.ToMillimeter() / 2, Math.Sin(a) * Size.Y.ToMillimeter() / 2);
			}
		}
	}

	public class Rectangle : Shape
	{
		public Rectangle(Size2D size) : base(size)
		{
		}

		internal override bool Contains(double dx, double dy, double margin = 0)
		{
			return Math.Abs(dx) <= Size.X.ToMillimeter() / 2 - margin && Math.Abs(dy) <= Size.Y.ToMillimeter() / 2 - margin;
		}

		internal override (double dx, double dy) Clamp(double dx, double dy)
		{
			double hx = Size.X.ToMillimeter() / 2;
			double hy = Size.Y.ToMillimeter() / 2;
			return (Math.Clamp(dx, -hx, hx), Math.Clamp(dy, -hy, hy));
		}

		internal override IEnumerable<(double dx, double dy)> Outline()
		{
			double hx = Size.X.ToMillimeter() / 2;
			double hy = Size.Y.ToMillimeter() / 2;
			return new[] { (-hx, -hy), (0, -hy), (hx, -hy), (hx, 0), (hx, hy), (0, hy), (-hx, hy), (-hx, 0d) };
		}
	}

	/// <summary>
	/// A single point, repeated by a point pattern. It has no size.
	/// </summary>
	public class Point : IRepeatable
	{
		public Size2D Size => default;

		public void Accept(IPlateVisitor visitor)
		{
			visitor.Visit(this);
		}

		public void Serialize(XmlDocument doc, XmlElement parentNode)
		{
			parentNode.AppendChild(doc.CreateElement(nameof(Point)));
		}
	}
}
