/*
 * One-way binding converter that shortens a path to at most MaxPathLength characters. It keeps the
 * root and as many whole trailing segments as fit, with "..." between them.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Collections.Generic;

namespace Telvanex.Controls.Dialogs
{
    public class PathTrimmerConverter : IValueConverter
    {
        public uint MaxPathLength { get; set; }

        public object Convert(object value, System.Type targetType, object parameter,
                              CultureInfo culture)
        {
            // Non-string values leave the binding target unchanged.
            if (!(value is string stringValue))
                return Binding.DoNothing;
            
            if (stringValue.Length <= MaxPathLength)
                return stringValue;

            // Three or fewer characters leave no room for the ellipsis, so only the last
            // MaxPathLength characters are shown.
            if (MaxPathLength <= 3)
                return stringValue.Substring(stringValue.Length - (int)MaxPathLength);
            
            string root = Path.GetPathRoot(stringValue);

            int rootLen = root.Length;
            // Three characters are reserved for "...".
            int maxLen = (int)MaxPathLength - 3;
            if (root.Length + maxLen > stringValue.Length)
                return "..." + stringValue.Substring(stringValue.Length - maxLen);

            List<string> parts = new List<string>();
            foreach (string part in stringValue.Split(new char[] { Path.DirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                // The counter starts at the root length and adds each segment plus its separator,
                // from the last segment backward. For example, with MaxPathLength 16,
                // C:\a\bb\cc\file.txt gives maxLen 13; file.txt brings the total to 12 and is
                // kept, and cc reaches 15 and stops the loop, giving C:\...\file.txt.
                rootLen += part.Length + 1;
                if (rootLen > maxLen)
                    break;

                parts.Add(part);
            }

            if (parts.Count == 0)
            {
                if (root.Length > maxLen)
                    return "..." + stringValue.Substring(stringValue.Length - maxLen);
                // No whole segment fits, so the tail is cut mid-name. The result has root length +
                // 3 + (maxLen - root length), which is exactly MaxPathLength characters.
                return root + "..." + stringValue.Substring(stringValue.Length + root.Length - maxLen);
            }

            // The empty entry becomes first after the reverse, so the join puts a separator right
            // after the ellipsis.
            parts.Add(string.Empty);
            parts.Reverse();
            return root + "..." + string.Join(Path.DirectorySeparatorChar.ToString(), parts.ToArray());
        }

        public object ConvertBack(object value, System.Type targetType, object parameter,
                                  CultureInfo culture)
        {
            // Only the source-to-target direction is supported.
            throw new System.NotSupportedException();
        }
    }
}
