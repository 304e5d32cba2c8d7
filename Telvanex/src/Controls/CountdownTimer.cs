/*
 * Counts down to a chosen end time on a dispatcher thread and publishes the time left as a
 * bindable, nullable TMinus. SetEnd stores the target and starts the timer; each tick computes end
 * minus now and raises a change, and once the end has passed the timer stops and TMinus is reset
 * to null. AbortTimer stops early, optionally clearing the state, and Dispose stops the timer and
 * detaches the tick handler.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Telvanex;

namespace Telvanex.Controls
{
    public class CountdownTimer : INotifyPropertyChanged,
                                          IDisposable
    {
        private readonly DispatcherTimer timer;
        private TimeSpan? tMinus;

        /// <summary>
        /// Takes the application's dispatcher, so Application.Current must exist when this overload
        /// runs.
        /// </summary>
        public CountdownTimer(TimeSpan updateInterval)
            : this(Application.Current.Dispatcher, updateInterval)
        {
        }

        public CountdownTimer(Dispatcher dispatcher, TimeSpan updateInterval)
        {
            this.timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
                             {
                                 Interval = updateInterval
                             };
            this.timer.Tick += TimerTick;
        }

        private DateTime end = DateTime.MinValue;

        /// <summary>
        /// If the timer is already running, only the end is replaced; TMinus changes on the next
        /// tick, not at once.
        /// </summary>
        public void SetEnd(DateTime end)
        {
            this.end = end;
            this.StartTimer();
        }

        /// <summary>
        /// Does nothing while the timer is stopped, so after AbortTimer(false) a later
        /// AbortTimer(true) leaves end and TMinus as they were.
        /// </summary>
        public void AbortTimer(Boolean reset)
        {
            if (this.timer.IsEnabled)
            {
                this.StopTimer(reset);
            }
        }

        private void StartTimer()
        {
            if (!this.timer.IsEnabled)
            {
                this.timer.Start();
            }
        }

        private void StopTimer(Boolean reset)
        {
            this.timer.Stop();
            if (reset)
            {
                this.end = DateTime.MinValue;
                this.TMinus = null;
            }
        }

        public TimeSpan? TMinus
        {
            get
            {
                return this.tMinus;
            }
            set
            {
                // The equality check drops duplicate notifications, so setting null twice after a
                // reset raises PropertyChanged once.
                if (Object.Equals(this.tMinus, value))
                {
                    return;
                }
                this.tMinus = value;
                this.NotifyPropertyChanged("TMinus");
            }
        }
        private void TimerTick(Object sender,
                               EventArgs e)
        {
            // Compared with local DateTime.Now. Example: end 10:00:05 and now 10:00:03.4 give 1.6
            // s; at 10:00:05.1 the difference is negative, so the timer stops and TMinus becomes
            // null rather than zero.
            TimeSpan tMinus = this.end - DateTime.Now;
            if (tMinus >= TimeSpan.Zero)
            {
                this.TMinus = tMinus;
            }
            else
            {
                this.StopTimer(true);
            }
        }

        public void Dispose()
        {
            this.timer.Stop();
            this.timer.Tick -= this.TimerTick;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName]
                                           String name = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this,
                                     new PropertyChangedEventArgs(name));
            }
        }
    }
}
