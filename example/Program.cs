/*
 * Reads commands from standard input one line at a time and drives a Host built from the world
 * file's text and the config folder, until end of input or "quit", and then stops it. Every line,
 * even a blank one, first advances one frame. "wait N" advances N more frames. Any other line goes
 * out as an admin request, and its reply code and text, or a no-reply notice, is printed.
 */
using System;
using System.IO;
using Elralix.Admin;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- WORLD_FILE CONFIG_DIR, then lines on standard input:
    /// "wait N", "NAME [MODULE [WORDS...]]" (an admin request from peer NAME) and "quit".
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- WORLD_FILE CONFIG_DIR");
                return 2;
            }
            Host host = new Host(File.ReadAllText(args[0]), args[1]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.Frame();
                // The limit of three keeps everything after the module, spaces included, as one
                // words argument.
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                if (words[0] == "wait")
                {
                    for (int i = int.Parse(words[1]); i > 0; i--) host.Frame();
                    continue;
                }
                AdminReply reply = host.Request(words[0], words.Length > 1 ? words[1] : "", words.Length > 2 ? words[2] : "");
                Console.WriteLine(reply == null ? "нет ответа от сервера для " + words[0] : "ответ " + reply.Code + ":\n" + reply.Text);
            }
            host.Stop();
            return 0;
        }
    }
}
