/*
 * Converts software results into rows of the proto result store and back. SaveResult writes an
 * acquisition collection as a tree, the collection first, then each group under it and each
 * channel under its group, or a PNG image as a single row, then wraps the new id as a DBResult and
 * links any given settings to it. The static DbColToSwCol methods go the other way, walking a
 * loaded DBResult and its Children to rebuild the collection with its groups and channels. Both
 * directions map the intention enum case by case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DB = Telvanex.DB;
using Telvanex.Data.Entities;
using Telvanex.Shared.Data;
using Telvanex.Shared;

namespace Telvanex.Data
{
	/// <summary>
	/// Does the work to insert SW data and its settings into the database.
	/// </summary>
	public class ResultToDBHelper
	{
		private readonly DBConnector dbAccess;
		public ResultToDBHelper(DBConnector dbAccess)
		{
			this.dbAccess = dbAccess;
		}

		public DBResult SaveEmptyGroup()
		{
			var insertedId = HelperAddEmptyGroup(null);
			return dbAccess.WrapProtoResultXml(insertedId, DBTypesExtension.ProtoResultType.Empty);
		}

		/// <summary>
		/// Saves a SW result and all its settings to the database
		/// </summary>
		public DBResult SaveResult(IResult result, int? parentId, IEnumerable<ResultSetting> settings)
		{
			// Only SWResultWrapper is accepted; any other IResult, or null, ends in
			// ArgumentException.
			var swResult = result as SWResultWrapper;
			if (swResult == null)
				throw new ArgumentException("Only software results are allowed to be serialized");

			int insertedId = 0;
			DBResult dbResult = null;
			if (swResult.TypeHint == DBTypesExtension.ProtoResultType.AcqCol)
			{
				// The collection row is inserted first because its id is the parent for each group
				// row, and each group id in turn parents its channel rows.
				insertedId = HelperAddAcqCol(swResult.AcqCol, parentId);
				foreach (var swAcqGroup in swResult.AcqCol)
				{
					var groupId = HelperAddAcqGrp(swAcqGroup, insertedId);
					foreach (var swAcqData in swAcqGroup.Channels)
					{
						HelperAddAcqDat(swAcqData, groupId);
					}
				}
			}
			else if (swResult.TypeHint == DBTypesExtension.ProtoResultType.Image)
			{
				insertedId = HelperAddPngImage(swResult.PngImage, parentId);
			}
			else
				throw new ArgumentException("Cannot save result of type " + swResult.TypeHint.ToString());

			dbResult = dbAccess.WrapProtoResultXml(insertedId, swResult.TypeHint);

			if (settings != null && dbResult != null)
			{
				foreach (var setting in settings)
				{
					// Each setting is saved before the relation is inserted, and the relation uses
					// setting.Id as read after that save.
					dbAccess.SaveSettingXml(setting);
					dbAccess.InsertRelationXml(dbResult.Id, setting.Id);
				}
			}
			return dbResult;
		}

		private int HelperAddEmptyGroup(int? parent)
		{
			var inserResult = new global::Telvanex.DB.ProtoResult();
			return dbAccess.AddProtoResultXml(inserResult, parent);
		}

		private int HelperAddPngImage(byte[] pngData, int? parent)
		{
			var insertResult = new global::Telvanex.DB.ProtoResult();
			insertResult.Image = new global::Telvanex.DB.Image();
			insertResult.Image.encoding = global::Telvanex.DB.Image.Encodings.Png;
			insertResult.Image.imageData = pngData;
			return dbAccess.AddProtoResultXml(insertResult, parent);
		}

		private int HelperAddAcqCol(AcqCol acqCol, int? parent)
		{
			//convert intention enum
			DB.AcqCol.Intentions intention;
			// Each software intention is mapped by name to its database counterpart; a value
			// outside the six listed cases throws before anything is written.
			switch (acqCol.Intention)
			{
				case AcqCol.Intentions.Preview:
					intention = DB.AcqCol.Intentions.Preview;
					break;
				case AcqCol.Intentions.Recording:
					intention = DB.AcqCol.Intentions.Recording;
					break;
				case AcqCol.Intentions.ResonanceSpectrum:
					intention = DB.AcqCol.Intentions.ResonanceSpectrum;
					break;
				case AcqCol.Intentions.Sweep:
					intention = DB.AcqCol.Intentions.Sweep;
					break;
				case AcqCol.Intentions.Curve:
					intention = DB.AcqCol.Intentions.Curve;
					break;
				case AcqCol.Intentions.MultiMeasurementUnit:
					intention = DB.AcqCol.Intentions.MultiMeasurementUnit;
					break;
				default:
					throw new ArgumentException("Unsupported intention");
			}

			var insertResult = new global::Telvanex.DB.ProtoResult();
			insertResult.AcqCol = new global::Telvanex.DB.AcqCol { intention = intention };
			return dbAccess.AddProtoResultXml(insertResult, parent);
		}

		private int HelperAddAcqGrp(AcqGrp acqGrp, int parent)
		{
			var insertResult = new global::Telvanex.DB.ProtoResult();
			insertResult.AcqGrp = new global::Telvanex.DB.AcqGrp();
			insertResult.AcqGrp.samplingRate = acqGrp.SamplingRate;
			insertResult.AcqGrp.userTag = acqGrp.UserTag;

			return dbAccess.AddProtoResultXml(insertResult, parent);
		}

		public static AcqCol DbColToSwColRoot(DBResult dbr)
		{
			// Reads only the collection row's intention and returns it without groups; the data
			// must be a ProtoResult with AcqCol set or the cast or member access throws.
			return new AcqCol(ConvertAcqColIntention(((global::Telvanex.DB.ProtoResult)dbr.GetResultData()).AcqCol.intention));
		}

		public static AcqCol DbColToSwCol(Telvanex.Data.Entities.DBResult dbr)
		{
			var dbResult = (global::Telvanex.DB.ProtoResult)dbr.GetResultData();
			// Data without an AcqCol part yields an empty Preview collection instead of an error.
			if (dbResult.AcqCol != null)
			{
				var swAcqCol = new AcqCol(ConvertAcqColIntention(dbResult.AcqCol.intention));
				foreach (var child in dbr.Children)
				{
					var childData = (global::Telvanex.DB.ProtoResult)child.GetResultData();
					// Children that are not groups are skipped; each group's own children supply
					// its channels.
					if (childData.AcqGrp != null)
					{
						var acqDatas = GetChildrenAsAcqDat(child);
						// The group is built with the user tag and sampling rate stored at save
						// time, mirroring HelperAddAcqGrp.
						var swAcqGrp = new AcqGrp(childData.AcqGrp.userTag, acqDatas, childData.AcqGrp.samplingRate);
						swAcqCol.Add(swAcqGrp);
					}
				}
				return swAcqCol;
			}

			return new AcqCol(AcqCol.Intentions.Preview);
		}

		public static AcqCol.Intentions ConvertAcqColIntention(global::Telvanex.DB.AcqCol.Intentions intention)
		{
			switch (intention)
			{
				case global::Telvanex.DB.AcqCol.Intentions.Preview:
					return AcqCol.Intentions.Preview;
				case global::Telvanex.DB.AcqCol.Intentions.Recording:
					return AcqCol.Intentions.Recording;
				case global::Telvanex.DB.AcqCol.Intentions.ResonanceSpectrum:
					return AcqCol.Intentions.ResonanceSpectrum;
				case global::Telvanex.DB.AcqCol.Intentions.Sweep:
					return AcqCol.Intentions.Sweep;
				case global::Telvanex.DB.AcqCol.Intentions.Curve:
					return AcqCol.Intentions.Curve;
				case global::Telvanex.DB.AcqCol.Intentions.MultiMeasurementUnit:
					return AcqCol.Intentions.MultiMeasurementUnit;
			}
			// Reached only for an intention value outside the six mapped cases.
			throw new ArgumentException("intention");
		}

		private static IEnumerable<AcqDat> GetChildrenAsAcqDat(DBResult dbr)
		{
			var ret = new List<AcqDat>();
			foreach (var child in dbr.Children)
			{
				var childData = (global::Telvanex.DB.ProtoResult)child.GetResultData();
				if (childData.AcqDat != null)
				{
					// The channel samples are copied into a new array with ToArray.
					var acqDat = new AcqDat(childData.AcqDat.signalName, childData.AcqDat.data.ToArray());
					ret.Add(acqDat);
				}
			}
			return ret;
		}

		private int HelperAddAcqDat(AcqDat acqDat, int parent)
		{
			var insertResult = new global::Telvanex.DB.ProtoResult();
			insertResult.AcqDat = new global::Telvanex.DB.AcqDat();
			// Channel data is appended to the list the new AcqDat already holds; the code relies
			// on that list existing after construction.
			insertResult.AcqDat.data.AddRange(acqDat.Data);
			insertResult.AcqDat.signalName = acqDat.SignalName;

			return dbAccess.AddProtoResultXml(insertResult, parent);
		}
	}
}
