using System;
using System.Globalization;
using System.Xml;
using Telvanex.Shared.Units;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// What every plate shares: name, footprint and heights. A plate without content has no
	/// sample area.
	/// </summary>
	public abstract class PlateBase : IPlate
	{
		/// <summary>
		/// The standard microplate footprint (127.76 x 85.48 mm, 14.35 mm high).
		/// </summary>
		protected static readonly Size3D DefaultSize = new Size3D(
			Length.FromMillimeter(127.76), Length.FromMillimeter(85.48), Length.FromMillimeter(14.35));

		protected PlateBase(string name, PlateType type, Size3D size)
		{
			Name = name;
			Type = type;
			Size = size;
			PlateHeight = size.Z;
			TravelHeight = size.Z;
		}

		public string Name { get; set; }
		public string Description { get; set; } = string.Empty;
		public PlateType Type { get; protected set; }
		public Size3D Size { get; protected set; }
		public Length PlateHeight { get; set; }
		public Length TravelHeight { get; set; }
		public Length ContentOffset { get; set; }

		public virtual bool Is12WellPlate => false;
		public virtual bool IsProbeHolderPlate => false;
		public virtual bool IsPrintingChamberPlate => false;

		public virtual IPlate Clone()
		{
			return (IPlate)MemberwiseClone();
		}

		/// <summary>
		/// Takes over the heights of p, which the user sets per plate.
		/// </summary>
		public void MergeFrom(IPlate p)
		{
			PlateHeight = p.PlateHeight;
			TravelHeight = p.TravelHeight;
			ContentOffset = p.ContentOffset;
		}

		public virtual Length GetHeightFromPos(PlatePos2D pos)
		{
			return PlateHeight;
		}

		public virtual bool IsPointInSampleArea(PlatePos2D bbOffset)
		{
			return false;
		}

		public virtual bool ArePointsInSameArea(PlatePos2D a, PlatePos2D b)
		{
			return false;
		}

		public virtual bool SnapInSampleArea(PlatePos2D bbOffset, out PlatePos2D correctedPos)
		{
			correctedPos = bbOffset;
			return false;
		}

		/// <summary>
		/// uiPoint is given as fractions of the drawn plate, with y pointing down.
		/// </summary>
		public PlatePos2D GetPosFromUIPoint(System.Windows.Point uiPoint)
		{
			return new PlatePos2D(Size.X * uiPoint.X, Size.Y * (1 - uiPoint.Y));
		}
	}

	/// <summary>
	/// The plate holder without a plate.
	/// </summary>
	public class EmptyPlate : PlateBase
	{
		public EmptyPlate() : base("EmptyPlate", PlateType.Empty, DefaultSize)
		{
		}
	}

	/// <summary>
	/// Lengths are written to the plate file as millimetres with the invariant culture, rounded
	/// to 1e-9 mm so that values stay the same when a plate is saved again.
	/// </summary>
	internal static class PlateXml
	{
		internal static Length Mm(XmlElement node, string name)
		{
			return Length.FromMillimeter(double.Parse(node.GetAttribute(name), CultureInfo.InvariantCulture));
		}

		internal static void SetMm(XmlElement node, string name, Length value)
		{
			node.SetAttribute(name, Math.Round(value.ToMillimeter(), 9).ToString(CultureInfo.InvariantCulture));
		}
	}
}
