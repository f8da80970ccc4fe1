using System;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    /// <summary>
    /// Structured replies. A reply that starts with ui=1 is not a plain chat message but a
    /// page of lines, every line key=value with fields separated by ';':
    ///   note=текст
    ///   row=заголовок;значение;значение
    /// A page never exceeds the reply limit — how many lines were cut is named in more=.
    /// </summary>
    public static class AdminUi
    {
        /// <summary>The verb that asks a module for a structured page.</summary>
        public const string Verb = "ui";

        /// <summary>The marker before the lines: a reply that does not start with it is a chat message.</summary>
        public const string Head = "ui=1";

        /// <summary>A line of plain text.</summary>
        public const string NoteKey = "note";

        /// <summary>The line after a cut page: its value is how many lines were cut off.</summary>
        public const string MoreKey = "more";

        // Room left for the more= line.
        private const int Reserve = 16;

        /// <summary>One field of a row, with no separator and no control symbol in it; a bool is 1 or 0.</summary>
        public static string Field(object value)
        {
            // A bool becomes 1/0, not True/False. Numbers use the invariant culture, so 1.5 stays
            // "1.5" on a comma-decimal locale.
            string text = value is bool
                ? ((bool)value ? "1" : "0")
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] == ';') chars[i] = ',';
                else if (char.IsControl(chars[i])) chars[i] = ' ';
            return new string(chars).Trim();
        }

        /// <summary>One line of the page: its key and its fields.</summary>
        public static string Row(string key, params object[] fields)
        {
            // Lowercase a–z only, so a key can never hold '=', ';' or a newline.
            if (!AdminProtocol.IsName(key))
                throw new ArgumentException("ключ строки ui — латинские буквы в нижнем регистре: " + key);
            return key + "=" + string.Join(";", (fields ?? new object[0]).Select(Field).ToArray());
        }

        /// <summary>A page with a single note line.</summary>
        public static string Note(string text)
        {
            return Text(new[] {Row(NoteKey, text)});
        }

        /// <summary>
        /// The whole reply. No line is ever split: the first line that does not fit whole ends
        /// the page.
        /// </summary>
        public static string Text(IEnumerable<string> rows)
        {
            List<string> all = (rows ?? Enumerable.Empty<string>()).ToList();
            StringBuilder page = new StringBuilder(Head);
            for (int i = 0; i < all.Count; i++)
            {
                // Reserve keeps room for "\nmore=N". With MaxReply 4000, a row is added only while
                // the page stays within 3984 characters.
                if (page.Length + 1 + all[i].Length > AdminProtocol.MaxReply - Reserve)
                {
                    // What cannot fit into this page is named, not dropped.
                    page.Append('\n').Append(MoreKey).Append('=')
                        .Append((all.Count - i).ToString(CultureInfo.InvariantCulture));
                    break;
                }
                // Rows go in as given; only rows built by Row are sure to hold no newline.
                page.Append('\n').Append(all[i]);
            }
            return page.ToString();
        }
    }
}
