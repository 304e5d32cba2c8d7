using System.Windows;

namespace Telvanex
{
namespace PlateEditor
{
namespace Controls
{
    /// <summary>
    /// Provides utility extension methods that can be invoked on every object.
    /// </summary>
    static class ExtensionMethods
    {
        /// <summary>
        /// Returns the data context of the <paramref name="sender"/>, if it
        /// inherits from <see cref="System.Windows.FrameworkElement"/>, and
        /// the data context is of the requested <typeparamref name="T"/>.
        /// Becomes <see langword="null"/> if they do not match.
        /// </summary>
        /// <typeparam name="T">
        /// The type you expect the data context to be.
        /// </typeparam>
        /// <param name="sender">
        /// The DependecyObject whose data context you want to get.
        /// </param>
        /// <returns>
        /// Returns the data context of <paramref name="sender"/>
        /// at the requested type <typeparamref name="T"/>, if the
        /// <paramref name="sender"/> is a
        /// <see cref="System.Windows.FrameworkElement"/>, which has data
        /// context of type <typeparamref name="T"/>. Or null, if any of these
        /// conditions is not met.
        /// </returns>
        public static T GetDataContext<T>(this object sender) where T: class
        {
            // Both casts use "as", so a sender that is not a FrameworkElement, a null sender, or a
            // data context of another type all yield null and never throw.
            return (sender as FrameworkElement)?.DataContext as T;
        }
    }
}
}
}
