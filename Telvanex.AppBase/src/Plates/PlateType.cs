using System;
using System.Collections.Generic;
using Telvanex.Shared.Units;

namespace Telvanex.Base.Plates
{
	public interface IElement
	{
		void Accept(IPlateVisitor visitor);
	}
	/// <summary>
	/// An element with a 2D size that writes itself as XML.
	/// </summary>
	public interface IRepeatable : IElement
	{
		Size2D Size { get; }

		/// <summary>
		/// Appends this element's XML under parentNode, using doc to create nodes.
		/// </summary>
		void Serialize(System.Xml.XmlDocument doc, System.Xml.XmlElement parentNode);
	}

	public interface IPlate
	{
		string Name { get; set; }
		string Description { get; set; }
		PlateType Type { get; }
		Size3D Size { get; }
		Length PlateHeight { get; set; }
		Length TravelHeight { get; set; }
		Length ContentOffset { get; set; }

		bool Is12WellPlate { get; }
		bool IsProbeHolderPlate { get; }
		bool IsPrintingChamberPlate { get; }

		IPlate Clone();
		void MergeFrom(IPlate p);

		Length GetHeightFromPos(PlatePos2D pos);

		bool IsPointInSampleArea(PlatePos2D bbOffset);
		bool ArePointsInSameArea(PlatePos2D a, PlatePos2D b);

		/// <summary>
		/// substitute the current position by calculating a position that's nearest to the wished position inside to samples area
		/// </summary>
		/// <param name="bbOffset">targeted position in the plate area</param>
		/// <param name="correctedPos">position in the samples area</param>
		/// <returns>true if the position was already in samples area (no correction required); otherwise false</returns>
		bool SnapInSampleArea(PlatePos2D bbOffset, out PlatePos2D correctedPos);

		/// <summary>
		/// The plate position under a point of the drawn plate, given as fractions of its width
		/// and height with y pointing down.
		/// </summary>
		PlatePos2D GetPosFromUIPoint(System.Windows.Point uiPoint);
	}

	public interface IProbePlate : IPlate
	{
		IEnumerable<ProbeLocation> Probes { get; }
	}
	public interface IWashWell
	{
		string UIName { get; }
		System.Windows.Point UILocation { get; }
		PlatePos2D WashPosition { get; }

		bool IsMergedFrom(IWashWell other);
	}
	public interface IWashWellCollection : IEnumerable<IWashWell>
	{
		double Height { get; }
		double Width { get; }
	}
	public interface IWashPlate: IPlate
	{
		IWashWellCollection WashWellSet { get; }
	}

	/// <summary>
	/// Values are explicit. Empty is 0, so it is the default of an uninitialised PlateType field.
	/// </summary>
	public enum PlateType
	{
		Empty = 0,
		Probe = 1,
		Default = 2,
		Custom = 3,
		Debug = 4,
	};
}
