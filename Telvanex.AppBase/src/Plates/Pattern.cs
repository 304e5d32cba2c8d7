using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Telvanex.Shared.Units;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// A grid of XRepetition x YRepetition copies of Repeatable. Position is the centre of the
	/// first copy; copy (i, j) lies at Position + (i * XSpacing, j * YSpacing). A point pattern
	/// inside a shape is placed relative to the shape's centre.
	/// </summary>
	public class Pattern : IElement
	{
		public Pattern(string name, IRepeatable repeatable)
		{
			Name = name;
			Repeatable = repeatable;
		}

		public string Name { get; set; }
		public PlatePos2D Position { get; set; }
		public int XRepetition { get; set; } = 1;
		public int YRepetition { get; set; } = 1;
		public Length XSpacing { get; set; }
		public Length YSpacing { get; set; }
		public IRepeatable Repeatable { get; set; }

		/// <summary>
		/// The extent of the whole grid: the span between the first and last centres plus one
		/// repeatable.
		/// </summary>
		public Size2D BoundingBoxSize => new Size2D(
			XSpacing * (XRepetition - 1) + Repeatable.Size.X,
			YSpacing * (YRepetition - 1) + Repeatable.Size.Y);

		/// <summary>
		/// The centre of the copy in column x and row y, both counted from 1.
		/// </summary>
		public PlatePos2D GetOrigin(int x, int y)
		{
			return Shape.GetOrigin(this, x, y);
		}

		/// <summary>
		/// Finds the copy nearest to pos and gives its centre. Returns true when pos lies inside
		/// that copy, which needs the repeatable to be a shape.
		/// </summary>
		public bool SnapToPointInShape(PlatePos2D pos, out PlatePos2D shapeCenter)
		{
			int x = Nearest(pos.X - Position.X, XSpacing, XRepetition);
			int y = Nearest(pos.Y - Position.Y, YSpacing, YRepetition);
			shapeCenter = Shape.GetOrigin(this, x + 1, y + 1);
			return Repeatable is Shape shape
				&& shape.Contains((pos.X - shapeCenter.X).ToMillimeter(), (pos.Y - shapeCenter.Y).ToMillimeter());
		}

		/// <summary>
		/// For a shape pattern with points: the column (horzIdx) and row (vertIdx), both from 1, of
		/// the point nearest to pos within the shape that holds pos.
		/// </summary>
		public bool FindNearestPoint(PlatePos2D pos, out int vertIdx, out int horzIdx)
		{
			vertIdx = horzIdx = 0;
			if (!SnapToPointInShape(pos, out var center) || (Repeatable as Shape)?.Points is not Pattern points)
			{
				return false;
			}
			horzIdx = Nearest(pos.X - center.X - points.Position.X, points.XSpacing, points.XRepetition) + 1;
			vertIdx = Nearest(pos.Y - center.Y - points.Position.Y, points.YSpacing, points.YRepetition) + 1;
			return true;
		}

		public void Accept(IPlateVisitor visitor)
		{
			visitor.Visit(this);
			if (!visitor.IsCancelled)
			{
				Repeatable.Accept(visitor);
			}
		}

		internal void Serialize(XmlDocument doc, XmlElement parentNode)
		{
			var node = doc.CreateElement(nameof(Pattern));
			node.SetAttribute("name", Name);
			PlateXml.SetMm(node, "x", Position.X);
			PlateXml.SetMm(node, "y", Position.Y);
			node.SetAttribute("xRepetition", XRepetition.ToString());
			node.SetAttribute("yRepetition", YRepetition.ToString());
			PlateXml.SetMm(node, "xSpacing", XSpacing);
			PlateXml.SetMm(node, "ySpacing", YSpacing);
			Repeatable.Serialize(doc, node);
			parentNode.AppendChild(node);
		}

		internal static Pattern Parse(XmlElement node)
		{
			var children = node.ChildNodes.OfType<XmlElement>().ToList();
			var repeatable = children.Count == 1
				? Shape.Parse(children[0])
				: throw new FormatException($"Pattern '{node.GetAttribute("name")}' must hold exactly one shape or point");
			return new Pattern(node.GetAttribute("name"), repeatable)
			{
				Position = new PlatePos2D(PlateXml.Mm(node, "x"), PlateXml.Mm(node, "y")),
				XRepetition = int.Parse(node.GetAttribute("xRepetition")),
				YRepetition = int.Parse(node.GetAttribute("yRepetition")),
				XSpacing = PlateXml.Mm(node, "xSpacing"),
				YSpacing = PlateXml.Mm(node, "ySpacing"),
			};
		}

		/// <summary>
		/// The centres of all copies, row by row from the first.
		/// </summary>
		internal IEnumerable<PlatePos2D> Origins()
		{
			for (int y = 1; y <= YRepetition; y++)
			{
				for (int x = 1; x <= XRepetition; x++)
				{
					yield return Shape.GetOrigin(this, x, y);
				}
			}
		}

		/// <summary>
		/// The 0-based index of the grid line nearest to offset, kept within the repetitions.
		/// </summary>
		private static int Nearest(Length offset, Length spacing, int repetitions)
		{
			if (spacing.ToMillimeter() <= 0)
			{
				return 0;
			}
			return (int)Math.Clamp(Math.Round(offset / spacing), 0, Math.Max(repetitions - 1, 0));
		}
	}

	/// <summary>
	/// One content level of a plate.
	/// </summary>
	public class ZLayer : IElement
	{
		public ZLayer(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public List<Pattern> Patterns { get; } = new List<Pattern>();

		public void Accept(IPlateVisitor visitor)
		{
			visitor.Visit(this);
			foreach (var pattern in Patterns)
			{
				if (visitor.IsCancelled)
				{
					return;
				}
				pattern.Accept(visitor);
			}
		}
	}
}
