/*
 * Shortens file paths for one-way display bindings to at most MaxPathLength characters, keeping
 * the root and as many trailing segments as fit after a "..." marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace Telvanex.Controls.Dialogs
{
    public class PathTrimmerConverter : IValueConverter
    {
        public uint MaxPathLength { get; set; }

        public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            if (!(value is string input))
                return Binding.DoNothing;
            if (input.Length <= MaxPathLength)
                return input;
            // Too short for an ellipsis, so only the path's tail is kept; a limit of 0 yields an
            // empty string.
            if (MaxPathLength <= 3)
                return input.Substring(input.Length - (int)MaxPathLength);

            var rootPart = System.IO.Path.GetPathRoot(input);
            var stringConcatenationLength = rootPart.Length;
            int remainingMaxPathLength = (int)MaxPathLength - 3;
            // The root would leave no room, so only the ellipsis and the tail are returned.
            if (rootPart.Length + remainingMaxPathLength > input.Length)
                return "..." + input.Substring(input.Length - remainingMaxPathLength);

            List<string> partsShort = new List<string>();
            foreach (var part in input.Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                // Each segment costs its length plus one separator. Example: with a backslash
                // separator, "C:\Users\me\Documents\file.txt" and a limit of 20 leave 17
                // characters; "file.txt" brings the count from 3 to 12, "Documents" would reach
                // 22, so the loop stops.
                stringConcatenationLength += part.Length + 1;
                if (stringConcatenationLength > remainingMaxPathLength)
                    break;
                partsShort.Add(part);
            }

            // Not even the last segment fits, so the root is kept and the string's tail fills the
            // remaining space.
            if (partsShort.Count == 0)
                return rootPart + "..." + input.Substring(input.Length + rootPart.Length - remainingMaxPathLength);

            // The empty entry becomes a leading separator after the reversal, giving
            // "C:\...\file.txt".
            partsShort.Add(string.Empty);
            partsShort.Reverse();
            return rootPart + "..." + string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), partsShort.ToArray());
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
