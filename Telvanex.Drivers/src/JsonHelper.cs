/*
 * Parses a JSON-like string into a dictionary of raw string values, nested dictionaries, or lists
 * of dictionaries. ParseString scans characters in mode 1 (collecting a key) or mode 2 (collecting
 * a value). It recurses into segments whose closing bracket GetSegmentEnding finds. All other
 * characters, including quotes and spaces, are kept as-is.
 */
namespace Telvanex.Drivers;

using Telvanex.Shared.Exceptions;

internal class JsonHelper
{
    public static Dictionary<string, object> ParseString(string s)
    {
        var brakets = new Stack<char>();
        var mode = 0;
        var key = string.Empty;
        var value = string.Empty;
        Dictionary<string, object> result = [];

        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch is '{' or '[')
            {
                if (ch == '[')
                {
                    // Only arrays of objects are accepted. Each element is parsed recursively, and
                    // a following ',' is stepped over. Example: "{l:[{a:1},{b:2}]}" maps l to a
                    // list of two dictionaries.
                    var end = GetSegmentEnding(s, i);
                    List<object> list = [];
                    var j = i + 1;
                    for (; j < end; j++)
                    {
                        if (s[j] != '{')
                            throw new BotException("list of values is not supported");
                        var end2 = GetSegmentEnding(s, j);
                        list.Add(ParseString(s[j..(end2 + 1)]));
                        if (s[end2 + 1] == ',')
                            j = end2 + 1;
                        else
                            j = end2;
                    }

                    result.Add(key, list);
                    // Setting i to the array's end lets the loop increment skip the ']', so it
                    // never reaches the bracket check.
                    key = ""; i = j;
                }
                else if (mode == 2)
                { // hash in hash
                    // A '{' after ':' is a nested object. Its span is parsed and skipped, and the
                    // cleared key stops the next ',' or '}' from adding it again.
                    var end = GetSegmentEnding(s, i);
                    var childResult = ParseString(s[i..(end + 1)]);
                    i = end;
                    result.Add(key, childResult);

                    key = "";
                    value = "";
                }
                else
                {
                    brakets.Push(ch);
                    mode = 1;
                }
            }
            else if (ch is '}' or ']')
            {
                var targetSimbol = ch == '}' ? '{' : '[';
                if (brakets.Peek() != targetSimbol)
                    throw new BotException("Unbalanced brackets");
                brakets.Pop();
                if (key != "")
                    result.Add(key, value);

                key = "";
                value = "";
                mode = 1;
            }
            else if (ch == ':' && mode != 2)
            {
                // A ':' inside a value falls to the else branch and is kept, so "t:1:2" stores
                // "1:2".
                if (string.IsNullOrEmpty(key))
                    throw new BotException("no key");
                mode = 2;
            }
            else if (ch == ',')
            {
                // A repeated key makes Dictionary.Add throw ArgumentException; an empty key, as
                // after a nested value, adds nothing.
                if (key != "")
                    result.Add(key, value);

                key = "";
                value = "";
                mode = 1;
            }
            else
            {
                if (mode == 1)
                    key += ch;
                else if (mode == 2)
                    value += ch;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the index of the bracket closing the one at start. Example: in "{a:{b:1}}" from
    /// start 3, it returns 7.
    /// </summary>
    private static int GetSegmentEnding(string s, int start)
    {
        var ch = s[start];
        var brakets = new Stack<char>();

        for (var i = 0; start + i < s.Length; i++)
        {
            ch = s[start + i];
            if (ch is '{' or '[')
                brakets.Push(ch);
            if (ch is '}' or ']')
            {
                var targetSimbol = ch == '}' ? '{' : '[';
                if (brakets.Peek() != targetSimbol)
                    throw new BotException("Unbalanced brackets");
                brakets.Pop();
                if (brakets.Count == 0)
                    return start + i;
            }
        }

        // Reached when the string ends before the bracket at start closes.
        throw new BotException("Unbalanced brackets");
    }
}
