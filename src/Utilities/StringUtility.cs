using System;

namespace FenreNix.Utilities
{
    public static class StringUtility
    {
        /// <summary>
        /// Replaces only the first occurrence of search; text without it comes back unchanged.
        /// </summary>
        public static string ReplaceFirst(string text, string search, string replace)
        {
            int index = text.IndexOf(search, StringComparison.Ordinal);
            if (index < 0)
            {
                return text;
            }
            return text.Substring(0, index) + replace + text.Substring(index + search.Length);
        }
    }
}
