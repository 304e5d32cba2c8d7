/*
 * Adapts a stored DBResult to the ProtoResultWrapper contract. Its members load the DBResult and
 * either convert it through ResultToDBHelper or read fields of the deserialized ProtoResult.
 * Children are wrapped the same way on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Data.Entities;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using static Telvanex.Shared.Data.DBTypesExtension;
using Telvanex.Shared.Units;

namespace Telvanex.Data
{
    public class DBResultWrapper : ProtoResultWrapper
    {
        public DBResult InnerResult { get; set; }

        /// <summary>
        /// Maps the stored type hint string back to the enum by comparing against every value's
        /// hint; returns Empty if none match.
        /// </summary>
        public override ProtoResultType TypeHint
        {
            // This is a linear scan over the enum. If two values share a hint, the first one in
            // enum order wins.
            get
            {
                foreach (var value in Enum.GetValues(typeof(ProtoResultType)))
                {
                    if (InnerResult.TypeHint == ((ProtoResultType)value).GetDBTypeHint())
                    {
                        return (ProtoResultType)value;
                    }
                }
                return ProtoResultType.Empty;
            }
        }

        public override void LoadChilds()
        {
            InnerResult.Load();
        }

        public override AcqCol LoadAsAcqCol()
        {
            // A deep load comes before converting the whole tree. The root variant below loads
            // only one level.
            InnerResult.LoadDeep();
            return ResultToDBHelper.DbColToSwCol(InnerResult);
        }

        public override AcqCol LoadAsAcqColRoot()
        {
            InnerResult.Load();
            return ResultToDBHelper.DbColToSwColRoot(InnerResult);
        }

        public override byte[] LoadAsImage()
        {
            // Assumes the loaded content is a ProtoResult that carries an image. Any other content
            // makes the cast throw.
            return ((DB.ProtoResult)InnerResult.GetResultData()).Image.imageData;
        }

        public override CantileverInfo LoadAsCantileverInfo()
        {
            DB.CantileverInfo cInfo = ((global::Telvanex.DB.ProtoResult)InnerResult.GetResultData()).CantileverInfo;
            // The protobuf Specified flags become nulls, so sensitivity and spring constant that
            // were never stored stay absent rather than reading as 0.
            double? springConstant = cInfo.springConstantSpecified ? cInfo.springConstant : default(double?);
            double? sens = cInfo.sensitivitySpecified ? cInfo.sensitivity : default(double?);
            CantileverInfo.ContactTypes type = cInfo.contactType;
            // Width and length are stored as plain numbers in micrometres.
            return new CantileverInfo(cInfo.typeName, Length.FromMicrometer(cInfo.width), Length.FromMicrometer(cInfo.length), sens, springConstant, type);
        }

        /// <summary>
        /// Select is deferred, so each enumeration builds fresh wrappers. A missing child list
        /// gives an empty sequence.
        /// </summary>
        public override IEnumerable<DBResultWrapper> Childs => InnerResult.Children == null ? new DBResultWrapper[0] : InnerResult.Children.Select(x => new DBResultWrapper()
        {
            InnerResult = x
        });
    }
}
