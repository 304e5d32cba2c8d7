using System.Threading.Tasks;
using Telvanex.Shared.Logging;

namespace Telvanex.Base.Utils
{
    public static class TaskUtils
    {
        /// <summary>
        /// A continuation that logs the exceptions of a faulted task under the logger of T, so a
        /// fire-and-forget task does not fail unseen.
        /// </summary>
        public static void LogAsyncExceptions<T>(Task task)
        {
            if (task.IsFaulted)
            {
                LogFactory.GetLogger(typeof(T)).Error("An asynchronous task failed", task.Exception);
            }
        }
    }
}
