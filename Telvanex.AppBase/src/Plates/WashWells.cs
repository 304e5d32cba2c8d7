using System.Collections;
using System.Collections.Generic;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// The wells of a plate, with the plate's width and height (mm) for drawing them.
	/// </summary>
	public class WashWellCollection : IWashWellCollection
	{
		private readonly List<IWashWell> wells;

		public WashWellCollection(IEnumerable<IWashWell> wells, double width, double height)
		{
			this.wells = new List<IWashWell>(wells);
			Width = width;
			Height = height;
		}

		public double Height { get; }
		public double Width { get; }

		public IEnumerator<IWashWell> GetEnumerator()
		{
			return wells.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// A circular well of a user plate. UILocation is the top left corner of the well in the
	/// drawn plate (mm, y pointing down); WashPosition its centre on the plate.
	/// </summary>
	public class UserPlateWashWell : IWashWell
	{
		private readonly string plateName;
		// Kept as numbers, so the class can be used where WPF is not loaded.
		private readonly double uiX;
		private readonly double uiY;

		public UserPlateWashWell(string plateName, Ellipse shape, string uiName, System.Windows.Point uiLocation, PlatePos2D washPosition)
			: this(plateName, shape, uiName, uiLocation.X, uiLocation.Y, washPosition)
		{
		}

		internal UserPlateWashWell(string plateName, Ellipse shape, string uiName, double uiX, double uiY, PlatePos2D washPosition)
		{
			this.plateName = plateName;
			this.uiX = uiX;
			this.uiY = uiY;
			UIName = uiName;
			WashPosition = washPosition;
		}

		public string UIName { get; }
		public System.Windows.Point UILocation => new System.Windows.Point(uiX, uiY);
		public PlatePos2D WashPosition { get; }

		/// <summary>
		/// The same well of a plate with the same name, e.g. after the plate was loaded again.
		/// </summary>
		public bool IsMergedFrom(IWashWell other)
		{
			return other is UserPlateWashWell well && well.plateName == plateName && well.UIName == UIName;
		}
	}
}
