using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Telvanex.Base.Utils;
using Telvanex.Shared.Units;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// A plate made of content levels holding patterns of shapes, as the plate editor makes it.
	/// Its sample area is the inside of its shapes.
	/// </summary>
	public class UserPlate : PlateBase, IWashPlate, IElement
	{
		/// <summary>
		/// Tolerance for the geometry checks, in millimetres.
		/// </summary>
		private const double Epsilon = 1e-6;

		private WashWellCollection washWells;

		public UserPlate(string name) : base(name, PlateType.Custom, DefaultSize)
		{
		}

		private UserPlate(string name, PlateType type, Size3D size) : base(name, type, size)
		{
		}

		public List<ZLayer> Layers { get; } = new List<ZLayer>();

		/// <summary>
		/// Every circle of the plate is a well. Rows are named by letter from the top (largest y),
		/// columns by number from the left, so a 4 x 3 grid runs from A1 to C4.
		/// </summary>
		public IWashWellCollection WashWellSet => washWells ??= CreateWashWells();

		public override bool Is12WellPlate => Shapes().Count(s => s.shape is Ellipse) == 12;

		/// <summary>
		/// A printing chamber plate holds a single shape on a single level.
		/// </summary>
		public override bool IsPrintingChamberPlate => Layers.Count == 1 && Layers[0].Patterns.Count == 1 && Shapes().Count() == 1;

		/// <summary>
		/// Reads a plate file written by SaveTo.
		/// </summary>
		public static UserPlate Open(string fileName)
		{
			var doc = new XmlDocument();
			doc.Load(fileName);
			return Parse(doc.DocumentElement);
		}

		/// <summary>
		/// Finds the shape holding pos whose shape carries points. pattern is the shape's pattern,
		/// pointPattern the points inside it.
		/// </summary>
		public static bool FindPointPattern(IPlate plate, PlatePos2D pos, out Pattern pattern, out Pattern pointPattern)
		{
			pattern = null;
			pointPattern = null;
			if (plate is not UserPlate userPlate)
			{
				return false;
			}
			foreach (var p in userPlate.Layers.SelectMany(l => l.Patterns))
			{
				if ((p.Repeatable as Shape)?.Points is Pattern points && p.SnapToPointInShape(pos, out _))
				{
					pattern = p;
					pointPattern = points;
					return true;
				}
			}
			return false;
		}

		public void SaveTo(string fileName)
		{
			ToXml().Save(fileName);
		}

		public void Accept(IPlateVisitor visitor)
		{
			visitor.Visit(this);
			foreach (var layer in Layers)
			{
				if (visitor.IsCancelled)
				{
					return;
				}
				layer.Accept(visitor);
			}
		}

		public override IPlate Clone()
		{
			return Parse(ToXml().DocumentElement);
		}

		public override bool IsPointInSampleArea(PlatePos2D bbOffset)
		{
			return Layers.SelectMany(l => l.Patterns).Any(p => p.SnapToPointInShape(bbOffset, out _));
		}

		public override bool ArePointsInSameArea(PlatePos2D a, PlatePos2D b)
		{
			return Layers.SelectMany(l => l.Patterns).Any(p =>
				p.SnapToPointInShape(a, out var centerA) && p.SnapToPointInShape(b, out var centerB)
				&& centerA.X == centerB.X && centerA.Y == centerB.Y);
		}

		/// <summary>
		/// Outside every shape, the position moves onto the outline of the nearest one. A plate
		/// without shapes leaves it as it is.
		/// </summary>
		public override bool SnapInSampleArea(PlatePos2D bbOffset, out PlatePos2D correctedPos)
		{
			correctedPos = bbOffset;
			if (IsPointInSampleArea(bbOffset))
			{
				return true;
			}
			double best = double.MaxValue;
			foreach (var (shape, center) in Shapes())
			{
				double dx = (bbOffset.X - center.X).ToMillimeter();
				double dy = (bbOffset.Y - center.Y).ToMillimeter();
				var (cx, cy) = shape.Clamp(dx, dy);
				double distance = (dx - cx) * (dx - cx) + (dy - cy) * (dy - cy);
				if (distance < best)
				{
					best = distance;
					correctedPos = new PlatePos2D(center.X + Length.FromMillimeter(cx), center.Y + Length.FromMillimeter(cy));
				}
			}
			return false;
		}

		/// <summary>
		/// True when every shape lies within the plate and no two shapes of one level overlap
		/// (touching is allowed). Points inside shapes are not checked.
		/// </summary>
		public bool ValidateModel(CancellationToken token)
		{
			foreach (var layer in Layers)
			{
				var patterns = layer.Patterns.Where(p => p.Repeatable is Shape).ToList();
				for (int i = 0; i < patterns.Count; i++)
				{
					var p = patterns[i];
					var box = Box(p);
					if (box.x0 < -Epsilon || box.y0 < -Epsilon
						|| box.x1 > Size.X.ToMillimeter() + Epsilon || box.y1 > Size.Y.ToMillimeter() + Epsilon)
					{
						return false;
					}
					// Within one grid, only neighbours along an axis can overlap.
					if ((p.XRepetition > 1 && p.XSpacing < p.Repeatable.Size.X) || (p.YRepetition > 1 && p.YSpacing < p.Repeatable.Size.Y))
					{
						return false;
					}
					for (int j = 0; j < i; j++)
					{
						token.ThrowIfCancellationRequested();
						var other = Box(patterns[j]);
						if (box.x0 < other.x1 && other.x0 < box.x1 && box.y0 < other.y1 && other.y0 < box.y1
							&& p.Origins().Any(a => patterns[j].Origins().Any(b => Overlap((Shape)p.Repeatable, a, (Shape)patterns[j].Repeatable, b))))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		private static (double x0, double y0, double x1, double y1) Box(Pattern p)
		{
			double x0 = (p.Position.X - p.Repeatable.Size.X / 2).ToMillimeter();
			double y0 = (p.Position.Y - p.Repeatable.Size.Y / 2).ToMillimeter();
			return (x0, y0, x0 + p.BoundingBoxSize.X.ToMillimeter(), y0 + p.BoundingBoxSize.Y.ToMillimeter());
		}

		/// <summary>
		/// Two convex shapes overlap when the outline or centre of one lies inside the other.
		/// </summary>
		private static bool Overlap(Shape a, PlatePos2D centerA, Shape b, PlatePos2D centerB)
		{
			double dx = (centerB.X - centerA.X).ToMillimeter();
			double dy = (centerB.Y - centerA.Y).ToMillimeter();
			if (Math.Abs(dx) >= (a.Size.X + b.Size.X).ToMillimeter() / 2 - Epsilon
				|| Math.Abs(dy) >= (a.Size.Y + b.Size.Y).ToMillimeter() / 2 - Epsilon)
			{
				return false;
			}
			return (a is Rectangle && b is Rectangle)
				|| a.Contains(dx, dy, Epsilon) || b.Contains(-dx, -dy, Epsilon)
				|| a.Outline().Any(o => b.Contains(o.dx - dx, o.dy - dy, Epsilon))
				|| b.Outline().Any(o => a.Contains(o.dx + dx, o.dy + dy, Epsilon));
		}

		private IEnumerable<(Shape shape, PlatePos2D center)> Shapes()
		{
			return Layers.SelectMany(l => l.Patterns)
				.Where(p => p.Repeatable is Shape)
				.SelectMany(p => p.Origins().Select(o => ((Shape)p.Repeatable, o)));
		}

		private WashWellCollection CreateWashWells()
		{
			var wells = new List<IWashWell>();
			double height = Size.Y.ToMillimeter();
			foreach (var p in Layers.SelectMany(l => l.Patterns))
			{
				if (p.Repeatable is not Ellipse well)
				{
					continue;
				}
				double rx = well.Size.X.ToMillimeter() / 2;
				double ry = well.Size.Y.ToMillimeter() / 2;
				for (int y = p.YRepetition; y >= 1; y--)
				{
					for (int x = 1; x <= p.XRepetition; x++)
					{
						var center = Shape.GetOrigin(p, x, y);
						string name = PlateUtils.GetNameFromNumber(p.YRepetition - y + 1) + x;
						wells.Add(new UserPlateWashWell(Name, well, name, center.X.ToMillimeter() - rx, height - center.Y.ToMillimeter() - ry, center));
					}
				}
			}
			return new WashWellCollection(wells, Size.X.ToMillimeter(), height);
		}

		/// <summary>
		/// The plate file: a Plate element (sizes and heights in mm) holding Layer elements, each
		/// holding Pattern elements with one Ellipse, Rectangle or Point; a shape may hold the
		/// Pattern of its points.
		/// </summary>
		private XmlDocument ToXml()
		{
			var doc = new XmlDocument();
			var node = doc.CreateElement("Plate");
			node.SetAttribute("name", Name);
			node.SetAttribute("description", Description);
			node.SetAttribute("type", Type.ToString());
			PlateXml.SetMm(node, "sizeX", Size.X);
			PlateXml.SetMm(node, "sizeY", Size.Y);
			PlateXml.SetMm(node, "sizeZ", Size.Z);
			PlateXml.SetMm(node, "plateHeight", PlateHeight);
			PlateXml.SetMm(node, "travelHeight", TravelHeight);
			PlateXml.SetMm(node, "contentOffset", ContentOffset);
			foreach (var layer in Layers)
			{
				var layerNode = doc.CreateElement("Layer");
				layerNode.SetAttribute("name", layer.Name);
				foreach (var pattern in layer.Patterns)
				{
					pattern.Serialize(doc, layerNode);
				}
				node.AppendChild(layerNode);
			}
			doc.AppendChild(node);
			return doc;
		}

		private static UserPlate Parse(XmlElement node)
		{
			if (node?.Name != "Plate")
			{
				throw new FormatException("Not a plate file");
			}
			var size = new Size3D(PlateXml.Mm(node, "sizeX"), PlateXml.Mm(node, "sizeY"), PlateXml.Mm(node, "sizeZ"));
			var plate = new UserPlate(node.GetAttribute("name"), Enum.Parse<PlateType>(node.GetAttribute("type")), size)
			{
				Description = node.GetAttribute("description"),
				PlateHeight = PlateXml.Mm(node, "plateHeight"),
				TravelHeight = PlateXml.Mm(node, "travelHeight"),
				ContentOffset = PlateXml.Mm(node, "contentOffset"),
			};
			foreach (XmlElement layerNode in node.GetElementsByTagName("Layer"))
			{
				var layer = new ZLayer(layerNode.GetAttribute("name"));
				layer.Patterns.AddRange(layerNode.ChildNodes.OfType<XmlElement>().Select(Pattern.Parse));
				plate.Layers.Add(layer);
			}
			return plate;
		}
	}
}
