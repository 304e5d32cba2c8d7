/*
 * Helpers shared by actions: one adds pixel-size metadata to a list of result settings, and the
 * others are extension methods that run a delegate on a WPF object's dispatcher thread. Each
 * dispatch variant runs the delegate inline when already on that thread and skips it silently when
 * the object is null or its dispatcher has begun or finished shutting down. They differ in whether
 * the caller waits and in how exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telvanex.Data.Entities;
using Telvanex.Data.Results;

namespace Telvanex.Actions
{
    internal static class ActionHelper
    {
        /// <summary>
        /// Pairs a key with the value's ToString text.
        /// </summary>
        private static readonly Func<string, object, Tuple<string, string>> toTuple =
            (x, y) => new Tuple<string, string>(x, y.ToString()); 

        // adds resolution information used for correct measurements
        internal static void AddMetaInformation(IList<ResultSetting> resultSettings, DisplayManager displayManager)
        {
            // Without display values nothing is added, so the list is left unchanged.
            if (!displayManager.HasValues)
            {
                return;
            }

            var tuples = new List<Tuple<string, string>>(2);

            tuples.Add(toTuple("ScaledPixelWidthInMicrometer", displayManager.PixelWidth.ToMicrometer()));
            tuples.Add(toTuple("ScaledPixelHeightInMicrometer", displayManager.PixelHeight.ToMicrometer()));

            // Both pixel sizes go into a single entry named ImageMetaData.
            var resultSetting = MetaDataHelper.ToResultMetaData("ImageMetaData", tuples);
            resultSettings.Add(resultSetting);
        }

        internal static void Dispatch(this DispatcherObject d, Action a)
        {
            if (d == null) return;
            if (d.CheckAccess())
                a();
            else
            {
                var cd = d.Dispatcher;
                if (cd.HasShutdownStarted || cd.HasShutdownFinished) return;
                try
                {
                    // Blocks until the delegate has run; a TaskCanceledException from the
                    // dispatcher is swallowed.
                    cd.Invoke(a);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        internal static void BeginDispatch(this DispatcherObject d, DispatcherPriority priority, Action a)
        {
            if (d == null) return;
            if (d.CheckAccess())
                a();
            else
            {
                var cd = d.Dispatcher;
                if (cd.HasShutdownStarted || cd.HasShutdownFinished) return;
                // Queued without waiting; the priority only matters off-thread, since the inline
                // path runs immediately.
                cd.BeginInvoke(priority, a);
            }
        }

        internal static void DispatchAndRethrow(this DispatcherObject d, Action a)
        {
            if (d == null) return;
            if (d.CheckAccess())
                a();
            else
            {
                Exception ex = null;

                var cd = d.Dispatcher;
                if (cd.HasShutdownFinished || cd.HasShutdownStarted)
                    return;

                // The exception is caught on the dispatcher thread and thrown again here, on the
                // caller's thread, after Invoke returns.
                cd.Invoke(() => { try { a(); } catch (Exception e) { ex = e; } });
                if (ex != null)
                    throw ex;
            }
        }
    }
}
