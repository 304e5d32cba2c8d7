using System;
using System.Windows.Input;
using Telvanex.Shared;

namespace Telvanex
{
    /// <summary>
    /// The program's own routed commands for results; Environment binds them on every window.
    /// </summary>
    public static class ApplicationCommands
    {
        public static readonly RoutedCommand AddToMediaBarCommand = new RoutedCommand(nameof(AddToMediaBarCommand), typeof(ApplicationCommands));
        public static readonly RoutedCommand ExportResultCommand = new RoutedCommand(nameof(ExportResultCommand), typeof(ApplicationCommands));

        /// <summary>
        /// Adds a result to the media bar; set by Environment.
        /// </summary>
        public static Action<IResult> addToMediaBarAction;
    }
}
