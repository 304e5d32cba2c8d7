/*
 * Provides a helper that reads a typed DataContext from an event sender, and a pattern drawn as a
 * cross whose canvas anchor is the pattern position minus the cross leg size on both axes.
 */
using System.Windows;

namespace Telvanex.PlateEditor.Controls
{
    internal static class ExtensionMethods
    {
        /// <summary>
        /// Yields null when the sender is not a FrameworkElement or when its DataContext is not a
        /// T.
        /// </summary>
        public static T GetDataContext<T>(this object sender)
            where T : class => (sender as FrameworkElement)?.DataContext as T;
    }

    internal class OriginPattern : VisiblePattern
    {
        public const double CROSS_THICKNESS = 0.5;
        public const double CROSS_LEG_SIZE = 1;

        public override double UiCanvasLeft => Pattern == null ? 0 : Pattern.XPosition.ToMillimeter() - CROSS_LEG_SIZE;

        public override double UiCanvasBottom => Pattern == null ? 0 : Pattern.YPosition.ToMillimeter() - CROSS_LEG_SIZE;

        /// <summary>
        /// A generator already held in Generator is reused; a new cross generator is made only when
        /// none is set.
        /// </summary>
        protected override GeometryGenerator GetGenerator() => Generator ?? new CrossGenerator(CROSS_LEG_SIZE);
    }
}
