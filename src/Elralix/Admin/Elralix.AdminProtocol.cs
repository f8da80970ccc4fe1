using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// The command channel of Elralix modules.
    ///
    /// The client sends the protocol version (int32), the request id (int32), the module name
    /// (string) and the command line (string); the server answers with the protocol version,
    /// the same id, a code and a text. Code 0 is done, 1 is refused, 2 is a module the server
    /// does not have, 3 is a module handler that failed, 4 is an invalid request.
    ///
    /// The server re-checks for admin status on every request and logs every
    /// applied command and every refusal.
    /// </summary>
    public static class AdminProtocol
    {
        /// <summary>Version of the request and reply packages.</summary>
        public const int Version = 1;

        /// <summary>
        /// Client and server must register these exact names, or requests and replies go unheard.
        /// </summary>
        public const string RequestRpc = "Elralix_Admin";
        public const string ReplyRpc = "Elralix_AdminReply";

        /// <summary>
        /// Limits the joined, trimmed form from Shown, not the raw strings in the package.
        /// </summary>
        public const int MaxLine = 256;
        // A help or status page fits into one reply: the channel has no second package.
        public const int MaxReply = 4000;

        public const int Done = 0;
        public const int Denied = 1;
        public const int NoModule = 2;
        public const int Failed = 3;
        public const int Invalid = 4;

        /// <summary>A line a peer wrote into the log stays readable.</summary>
        public const int MaxLogText = 300;

        /// <summary>
        /// Trims a reply to what one answer package carries. The cut is visibly
        /// marked and the reply still arrives.
        /// </summary>
        public static string Truncate(string text)
        {
            string value = text ?? "";
            // Never longer than MaxReply: a 5000-character text becomes 3999 characters plus the
            // ellipsis.
            return value.Length > MaxReply ? value.Substring(0, MaxReply - 1) + "…" : value;
        }

        /// <summary>
        /// What is wrong with the request itself, or null when it may go on to the admin
        /// and module checks.
        /// </summary>
        public static AdminReply Check(int protocol, string module, string line)
        {
            // Checked first, so an outdated client gets the update hint rather than a generic
            // complaint.
            if (protocol != Version)
                return new AdminReply(Invalid, string.Format("неверный запрос: обновите Elralix Admin (протокол сервера {0})", Version));
            if (module == null || line == null)
                return new AdminReply(Invalid, "неверный запрос");
            // Measured on the joined form: module "demolish" with line " run 30 " counts as
            // "demolish run 30", 15 characters.
            if (Shown(module, line).Length > MaxLine)
                return new AdminReply(Invalid, string.Format("строка длиннее {0} символов", MaxLine));
            return null;
        }

        /// <summary>What the module is asked to do, as one short line.</summary>
        public static string Shown(string module, string line)
        {
            string name = (module ?? "").Trim();
            // An empty module name asks for the help.
            return name == "" ? "help" : (name + " " + (line ?? "").Trim()).Trim();
        }

        /// <summary>A string from the wire in a log: control symbols — newline and tab among
        /// them — become spaces, so every entry stays on one line, and a longer text is cut.</summary>
        public static string ForLog(string s)
        {
            char[] chars = (s ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (char.IsControl(chars[i])) chars[i] = ' ';
            // Cut after the replacement, to MaxLogText characters, with no marker.
            return chars.Length > MaxLogText ? new string(chars, 0, MaxLogText) : new string(chars);
        }

        /// <summary>The first line of a reply — what a command log says about it.</summary>
        public static string FirstLine(string text)
        {
            // \r is removed so the first line of a CRLF reply does not end in a carriage return.
            string value = (text ?? "").Replace("\r", "");
            int stop = value.IndexOf('\n');
            return stop < 0 ? value : value.Substring(0, stop);
        }

        /// <summary>One line of a module's help: its verbs are its vocabulary.</summary>
        public static string HelpLine(string module, IEnumerable<string> verbs)
        {
            return module + ": " + string.Join(", ", verbs);
        }

        /// <summary>
        /// The module → verb map of a help page: one "module: verb, verb" line per module.
        /// Lines that do not start with a valid module name are left out.
        /// </summary>
        public static Dictionary<string, string[]> ParseHelp(string text)
        {
            Dictionary<string, string[]> result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int at = raw.IndexOf(':');
                // Skips lines with no colon and lines that begin with one.
                if (at <= 0) continue;
                string name = raw.Substring(0, at).Trim();
                if (!IsName(name)) continue;
                // A later line for the same module replaces the earlier one. Verbs failing IsName
                // are dropped: "demolish: scan, Run, " gives demolish → [scan].
                result[name] = raw.Substring(at + 1).Split(',')
                                  .Select(v => v.Trim()).Where(IsName).ToArray();
            }
            return result;
        }

        /// <summary>A module or a verb is a lowercase latin word.</summary>
        public static bool IsName(string s)
        {
            // ASCII a–z only. Digits, '_', uppercase and spaces fail, and so does the empty
            // string.
            return !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z');
        }

        /// <summary>What to say about a verb the module does not know.</summary>
        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            return (string.IsNullOrEmpty(verb) ? "укажите действие" : "неизвестное действие «" + verb + "»")
                   + "; есть: " + string.Join(", ", verbs);
        }
    }

    public sealed class AdminReply
    {
        public readonly int Code;
        public readonly string Text;

        public AdminReply(int code, string text)
        {
            Code = code;
            // Text is never null, so callers may pass it straight to Truncate or FirstLine.
            Text = text ?? "";
        }
    }
}
