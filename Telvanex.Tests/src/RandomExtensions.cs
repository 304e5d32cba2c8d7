/*
 * Generates random command ids of one to three letters from CommandChars, whose alphabet leaves
 * out lowercase l and uppercase I.
 */
using NUnit.Framework.Internal;

namespace Telvanex.Tests
{
    internal static class RandomExtensions
    {
        private static readonly string CommandChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ";

        public static string NextCommandId(this Randomizer random)
        {
            var length = random.Next(1, 4);
            return random.GetString(length, CommandChars);
        }
    }
}
