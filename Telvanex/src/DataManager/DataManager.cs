/*
 * Stores results through a helper bound to a database connector and announces each stored result
 * to ResultsChanged listeners on a thread-pool task. SetDataAccess must run before any save or
 * read, because it sets the connector and creates the helper. A top-level result or an empty group
 * raises Add with its own id, while a child result raises Modify with its parent's id. It also
 * resolves the temporary directory from the instrument layout.
 */
using Telvanex.Data;
using Telvanex.Data.Entities;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvanex.DataManager
{
    public class DataManager
    {
        private ResultToDBHelper resultToDBHelper;

        internal event EventHandler<ResultDataChangedEventArgs> ResultsChanged;

        private DBConnector DBConnector { get; set; }

        /// <summary>
        /// Replaces both connector and helper, so later calls go to the new database.
        /// </summary>
        internal void SetDataAccess(DBConnector dbAccess)
        {
            DBConnector = dbAccess;
            resultToDBHelper = new ResultToDBHelper(DBConnector);
        }

        internal int AddResultGroup()
        {
            DBResult dBResult =  resultToDBHelper.SaveEmptyGroup();
            OnResultAdded(dBResult.Id);

            return dBResult.Id;
        }

        internal void AddResultAsync(IResult result, Action<Exception> errorPublisher)
        {
            AddResultAsync(result, null, errorPublisher);
        }

        /// <summary>
        /// Returns at once; the save runs on the thread pool, always as a top-level result with no
        /// parent, and any exception goes to errorPublisher instead of the caller.
        /// </summary>
        internal void AddResultAsync(IResult result, List<ResultSetting> settings, Action<Exception> errorPublisher)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    AddResult(result, null, settings);
                }
                catch (Exception e)
                {
                    errorPublisher(e);
                }
            });
        }

        internal void AddResult(IResult result)
        {
            AddResult(result, null, null);
        }

        /// <summary>
        /// Wraps the one setting in a single-item list; a null setting gives a list holding null.
        /// </summary>
        internal void AddResult(IResult result, ResultSetting setting)
        {
            AddResult(result, null, new List<ResultSetting>() { setting });
        }

        internal void AddResult(IResult result, int? parentId)
        {
            AddResult(result, parentId, null);
        }

        internal void AddResult(IResult result, int? parentId, IEnumerable<ResultSetting> settings)
        {
            DBResult dBResult = SaveResult(result, parentId, settings);

            // Example: saving a child under parent 7 raises Modify for id 7, not for the child's
            // new id.
            if (parentId == null)
            {
                OnResultAdded(dBResult.Id);
            }
            else
            {
                OnResultUpdated((int)parentId);
            }
        }

        internal IEnumerable<IResult> GetAllResultsXml()
        {
            // Each row becomes a DBResultWrapper only as the returned sequence is enumerated.
            return DBConnector.GetResultsXml().Select(result => new DBResultWrapper() { InnerResult = result });
        }

        internal IResult GetResultXml(int resultId)
        {
            return new DBResultWrapper() { InnerResult = DBConnector.GetResultXml(resultId) };
        }

        /// <summary>
        /// An empty setting falls back to C:\TelvanexTemp. A configured path must end with the
        /// separator, e.g. "D:\Temp\". The directory is created when missing.
        /// </summary>
        internal DirectoryInfo GetTmpDir()
        {
            string path = InstrumentLayout.GetLayout().TempDir;
            if (String.IsNullOrEmpty(path))
            {
                path = Path.Combine("C:\\", "TelvanexTemp");
            }
            else if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                throw new InvalidOperationException("Configured temp path does not end with trailing separator");
            }

            // An existing directory is returned as is; CreateDirectory also creates any missing
            // parent directories.
            if (Directory.Exists(path))
                return new DirectoryInfo(path);

            return Directory.CreateDirectory(path);
        }

        private DBResult SaveResult(IResult result, int? parentId, IEnumerable<ResultSetting> settings)
        {
            return resultToDBHelper.SaveResult(result, parentId, settings);
        }

        private void OnResultAdded(int resultId)
        {
            RaiseEventAsync(ResultsChanged, new ResultDataChangedEventArgs(DataChangedAction.Add, new int[] { resultId }));
        }

        private void OnResultUpdated(int resultId)
        {
            RaiseEventAsync(ResultsChanged, new ResultDataChangedEventArgs(DataChangedAction.Modify, new int[] { resultId }));
        }

        /// <summary>
        /// The handler is read once when this is called; it then runs on a pool task, so handlers
        /// are off the UI thread and their exceptions never reach the caller.
        /// </summary>
        private void RaiseEventAsync<TArgs>(EventHandler<TArgs> handler, TArgs eventArgs) where TArgs : EventArgs
        {
            if (handler != null)
            {
                Task.Run(() => handler(this, eventArgs));
            }
        }
    }
}
