using System;
using System.Collections.Concurrent;
using System.Threading;
using NUnit.Framework;
using Telvanex.Initialization;
using R = Telvanex.Initialization.InitializationManager.Resources;

namespace Telvanex.Tests
{
    public class StartInitializationTests
    {
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Start-up: each step runs once the resources it depends on are there, and shutdown runs
        /// the steps the other way round.
        /// </summary>
        [Test]
        public void StepsStartAfterTheirDependenciesAndShutDownInReverse()
        {
            var log = new ConcurrentQueue<string>();
            var manager = new InitializationManager(null);
            manager.Register("video", R.VideoPipeline, R.DevCamera | R.CoordinateSystems, () => log.Enqueue("+video"), () => log.Enqueue("-video"));
            manager.Register("_internal_wpf", R.WPF, R.None, () => { }, () => { });
            manager.Register("camera", R.DevCamera, R.WPF, () => log.Enqueue("+camera"), () => log.Enqueue("-camera"));
            manager.Register("coordinates", R.CoordinateSystems, R.DevCamera, () => log.Enqueue("+coordinates"), () => log.Enqueue("-coordinates"));

            manager.BeginInitialize();
            Assert.That(WaitFor(() => manager.IsInitialized(R.VideoPipeline)), Is.True);
            Assert.That(log, Is.EqualTo(new[] { "+camera", "+coordinates", "+video" }));

            manager.BeginShutdown();
            Assert.That(WaitFor(() => log.Count == 6), Is.True);
            Assert.That(log, Is.EqualTo(new[] { "+camera", "+coordinates", "+video", "-video", "-coordinates", "-camera" }));
        }

        /// <summary>
        /// A step waiting for a resource nobody provides (the WPF resource before the main window
        /// registers it), alone or beside one that is provided, makes the graph invalid.
        /// </summary>
        [Test]
        public void AStepWaitingForAMissingResourceStopsTheStart()
        {
            var manager = new InitializationManager(null);
            manager.Register("_internal_devInitProgress", R.DeviceInitDlg, R.WPF, () => { }, () => { });
            Assert.That(() => manager.BeginInitialize(), Throws.InvalidOperationException);

            var partly = new InitializationManager(null);
            partly.Register("_internal_wpf", R.WPF, R.None, () => { }, () => { });
            partly.Register("camera", R.DevCamera, R.WPF | R.CoordinateSystems, () => { }, () => { });
            Assert.That(() => partly.BeginInitialize(), Throws.InvalidOperationException);
        }
    }
}
