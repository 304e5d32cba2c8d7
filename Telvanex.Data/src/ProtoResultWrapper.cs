/*
 * Declares what a stored result must offer: child loading, the type hint, and conversion into
 * acquisition collections, images or cantilever info.
 */
using System.Collections.Generic;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using static Telvanex.Shared.Data.DBTypesExtension;

namespace Telvanex.Data
{
    public abstract class ProtoResultWrapper : ResultBase
    {
        public abstract AcqCol LoadAsAcqCol();
        public abstract AcqCol LoadAsAcqColRoot();
        public abstract CantileverInfo LoadAsCantileverInfo();
        public abstract byte[] LoadAsImage();
        public abstract void LoadChilds();
        public abstract IEnumerable<DBResultWrapper> Childs { get; }
        public abstract ProtoResultType TypeHint { get; }
    }
}
