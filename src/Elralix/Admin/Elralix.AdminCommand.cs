/*
 * Turns a raw command line into a verb and arguments for module handlers: Parse runs Tokens and
 * lowercases only the first token, so arguments keep their case, and TryId reads an @-prefixed
 * argument as a direct id.
 */
using System.Collections.Generic;
using System.Text;

namespace Elralix.Admin
{
    /// <summary>
    /// A command line split into a lowercase verb and its arguments; double quotes keep
    /// spaces inside one argument.
    /// </summary>
    public sealed class AdminCommand
    {
        public string Verb = "";
        public readonly List<string> Args = new List<string>();

        /// <summary>The arguments joined back with single spaces.</summary>
        public string Argument { get { return string.Join(" ", Args); } }

        /// <summary>
        /// Empty or blank text yields Verb "" with no arguments, which a handler then meets as an
        /// unknown verb.
        /// </summary>
        public static AdminCommand Parse(string text)
        {
            AdminCommand command = new AdminCommand();
            List<string> tokens = Tokens(text);
            if (tokens.Count == 0)
                return command;

            command.Verb = tokens[0].ToLowerInvariant();
            command.Args.AddRange(tokens.GetRange(1, tokens.Count - 1));
            return command;
        }

        public static List<string> Tokens(string text)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            bool started = false;
            string value = text ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // A quote only toggles the mode and is never kept, yet it starts a token, so ""
                // alone yields one empty argument and a"b c"d yields the single argument ab cd; an
                // unclosed quote keeps the rest of the line, spaces included.
                if (ch == '"')
                {
                    quoted = !quoted;
                    started = true;
                }
                else if (!quoted && char.IsWhiteSpace(ch))
                {
                    if (started)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        started = false;
                    }
                }
                else
                {
                    current.Append(ch);
                    started = true;
                }
            }
            if (started)
                tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>An argument of the form @id names an id directly.</summary>
        public static bool TryId(string argument, out string id)
        {
            string value = (argument ?? "").Trim();
            // A lone "@", or "@" followed only by spaces, gives no id, while "@ 12" gives "12".
            id = value.Length > 1 && value[0] == '@' ? value.Substring(1).Trim() : null;
            if (id == "")
                id = null;
            return id != null;
        }
    }
}
