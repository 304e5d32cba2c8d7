using System;
using System.Collections.Generic;
using Telvanex.Shared;
using Telvanex.Shared.Data;

namespace Telvanex.Data
{
	public class SWResultWrapper : ProtoResultWrapper
	{
		public AcqCol AcqCol { get; set; }
		public byte[] PngImage { get; set; }

		/// <summary>
		/// Holds its data in memory, so there is nothing to load and Childs is always empty.
		/// </summary>
		public override void LoadChilds() { }

		public override AcqCol LoadAsAcqCol()
		{
			return this.AcqCol;
		}

		public override AcqCol LoadAsAcqColRoot()
		{
			return LoadAsAcqCol();
		}

		public override CantileverInfo LoadAsCantileverInfo()
		{
			throw new NotSupportedException();
		}

		public override byte[] LoadAsImage()
		{
			return PngImage;
		}

		public override IEnumerable<DBResultWrapper> Childs
		{
			get { return new DBResultWrapper[0]; }
		}

		/// <summary>
		/// When both are set, the collection wins over the image; with neither set the type is
		/// Empty, which SaveResult rejects.
		/// </summary>
		public override DBTypesExtension.ProtoResultType TypeHint
		{
			get
			{
				if (AcqCol != null)
					return DBTypesExtension.ProtoResultType.AcqCol;
				if (PngImage != null)
					return DBTypesExtension.ProtoResultType.Image;
				return DBTypesExtension.ProtoResultType.Empty;
			}
		}
	}
}
