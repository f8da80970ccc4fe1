using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// The modules of the current app domain announce themselves here, so that one of them —
    /// whichever registers first — can answer for all of them on the server. The table and the
    /// owner claim are kept as app domain data, shared by every assembly of the family.
    /// </summary>
    public sealed class AdminRegistry
    {
        /// <summary>
        /// Every assembly meant to share the table must use this exact string. A slot of a
        /// different type under this key makes Table throw.
        /// </summary>
        public const string SharedKey = "elralix.Admin.v1";

        private readonly string _key;
        public AdminRegistry(string key) { _key = key; }

        private Dictionary<string, Tuple<string[], Func<string, string, string, string>>> Table
        {
            get
            {
                // AppDomain data is visible to every assembly in the domain; that is how
                // separately built modules meet. Check-then-set is not locked, so all calls must
                // come from one thread.
                object cell = AppDomain.CurrentDomain.GetData(_key);
                if (cell == null)
                {
                    Dictionary<string, Tuple<string[], Func<string, string, string, string>>> fresh =
                        new Dictionary<string, Tuple<string[], Func<string, string, string, string>>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(_key, fresh);
                    return fresh;
                }
                // A slot holding some other type throws instead of being overwritten.
                return (cell as Dictionary<string, Tuple<string[], Func<string, string, string, string>>>)
                    ?? throw new InvalidOperationException("данные " + _key + " другого формата");
            }
        }

        /// <summary>Called from a module's Awake. Returns true when the module had registered before.</summary>
        public bool Register(string module, string[] verbs, Func<string, string, string, string> handler)
        {
            // The module name is trimmed and lowercased first, so " Demolish " registers as
            // "demolish". Verbs are not normalised and must already be lowercase.
            string name = (module ?? "").Trim().ToLowerInvariant();
            if (!AdminProtocol.IsName(name))
                throw new ArgumentException("имя модуля — латинские буквы: " + module);
            foreach (string verb in verbs ?? new string[0])
                if (!AdminProtocol.IsName(verb))
                    throw new ArgumentException("глагол — латинские буквы: " + verb);
            // All checks run before the table is touched, so a rejected call leaves any previous
            // entry in place.
            if (handler == null)
                throw new ArgumentNullException("handler");

            Dictionary<string, Tuple<string[], Func<string, string, string, string>>> table = Table;
            bool replaced = table.ContainsKey(name);
            // Re-registering replaces both verbs and handler; only the return value tells the
            // caller.
            table[name] = Tuple.Create(verbs ?? new string[0], handler);
            return replaced;
        }

        /// <summary>
        /// The first assembly of an app domain claims the owner role. Returns true for the
        /// claimant, also when it claims again.
        /// </summary>
        public bool ClaimOwner(string assembly)
        {
            if (string.IsNullOrEmpty(assembly))
                throw new ArgumentException("пустое имя сборки", "assembly");

            // The claim is a string slot of its own next to the table.
            string cell = _key + ".owner";
            // Ownership is by assembly name, so every module of the owning assembly gets true.
            string held = AppDomain.CurrentDomain.GetData(cell) as string;
            if (held == null)
            {
                AppDomain.CurrentDomain.SetData(cell, assembly);
                return true;
            }
            // No release exists: once the slot holds a name, no other assembly can become owner.
            return held == assembly;
        }

        /// <summary>The assembly that dispatches — for status reports of other modules.</summary>
        public string Owner { get { return AppDomain.CurrentDomain.GetData(_key + ".owner") as string ?? ""; } }

        /// <summary>The registered module names, sorted — for the help.</summary>
        public List<string> Modules()
        {
            // Ordinal order keeps the help and error listings stable and culture-independent.
            return Table.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The aggregate help page: one line per module with the verbs it knows.
        /// </summary>
        public string HelpText()
        {
            Dictionary<string, Tuple<string[], Func<string, string, string, string>>> table = Table;
            return table.Count == 0
                ? "на сервере нет модулей Elralix Admin"
                : string.Join("\n", Modules().Select(k => AdminProtocol.HelpLine(k, table[k].Item1)).ToArray());
        }

        /// <summary>Dispatches a checked request; an empty module is the aggregate help.</summary>
        public AdminReply Dispatch(string module, string line, string adminName, string adminId, out Exception error)
        {
            error = null;
            try
            {
                string name = (module ?? "").Trim().ToLowerInvariant();
                // Empty module means the aggregate help, matching Shown's "help".
                if (name == "")
                    return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(HelpText()));

                Dictionary<string, Tuple<string[], Func<string, string, string, string>>> table = Table;
                Tuple<string[], Func<string, string, string, string>> entry;
                if (!table.TryGetValue(name, out entry))
                    return new AdminReply(AdminProtocol.NoModule,
                        "модуля " + name + " нет на сервере; есть: " +
                        (table.Count == 0 ? "ничего" : string.Join(", ", Modules().ToArray())));

                // The line is trimmed, and the admin name and id are never null. An empty or null
                // result is reported as "готово".
                string text = entry.Item2((line ?? "").Trim(), adminName ?? "", adminId ?? "");
                return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(string.IsNullOrEmpty(text) ? "готово" : text));
            }
            catch (Exception e)
            {
                error = e;
                // A handler exception becomes a Failed reply with its message; the exception goes
                // out through error for the stack trace.
                return new AdminReply(AdminProtocol.Failed, AdminProtocol.Truncate("ошибка: " + e.Message));
            }
        }

        public static readonly AdminRegistry Shared = new AdminRegistry(SharedKey);
    }
}
