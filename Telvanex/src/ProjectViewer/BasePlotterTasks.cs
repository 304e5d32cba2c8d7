namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// One job for a plotter's worker: what to do and the UI state it was asked in.
    /// </summary>
    public class BasePlotterTasks
    {
        internal readonly WpfBaseState State;
        internal readonly WorkerTasks Task;

        public BasePlotterTasks(WpfBaseState state, WorkerTasks task)
        {
            State = state;
            Task = task;
        }
    }
}
