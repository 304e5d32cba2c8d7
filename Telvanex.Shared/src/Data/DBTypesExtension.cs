/*
 * Extension methods that classify a Telvanex.DB.ProtoResult by which of its payload properties is
 * set, and build a type hint string from the ProtoResult type name plus that classification.
 */
using Telvanex.Shared.Extensions;
using Telvanex.Shared.Units;

namespace Telvanex.Shared.Data
{
    public static class DBTypesExtension
    {
        public enum ProtoResultType
        {
            Empty = 0,
            Image = 1,
            AcqCol = 2,
            AcqGrp = 3,
            AcqDat = 4,
            CantileverInfo = 5
        }

        /// <summary>
        /// Payloads are checked in a fixed order and the first non-null one wins, so if several are
        /// set Image beats AcqCol, AcqCol beats AcqGrp, and so on; with none set the result is
        /// Empty.
        /// </summary>
        public static ProtoResultType GetResultType(this Telvanex.DB.ProtoResult r)
        {
            if (r.Image != null)
            {
                return ProtoResultType.Image;
            }
            else if (r.AcqCol != null)
            {
                return ProtoResultType.AcqCol;
            }
            else if (r.AcqGrp != null)
            {
                return ProtoResultType.AcqGrp;
            }
            else if (r.AcqDat != null)
            {
                return ProtoResultType.AcqDat;
            }
            else if (r.CantileverInfo != null)
            {
                return ProtoResultType.CantileverInfo;
            }
            else
            {
                return ProtoResultType.Empty;
            }
        }

        /// <summary>
        /// The hint is the ProtoResult type name, an underscore, then the enum member name, so a
        /// result holding only an AcqGrp gives a hint ending in "_AcqGrp".
        /// </summary>
        public static string GetDBTypeHint(this Telvanex.DB.ProtoResult r) => typeof(Telvanex.DB.ProtoResult)?.ToString() + "_" + r.GetResultType().ToString();

        /// <summary>
        /// Uses the same format as the overload above, so a hint built from the enum value alone
        /// matches one built from a result.
        /// </summary>
        public static string GetDBTypeHint(this ProtoResultType r) => typeof(Telvanex.DB.ProtoResult)?.ToString() + "_" + r.ToString();
    }
}
