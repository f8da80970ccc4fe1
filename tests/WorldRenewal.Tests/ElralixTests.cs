/*
 * Tests for the admin protocol pieces and the clock: tokenising and parsing commands, checking and
 * truncating requests and replies, registering and dispatching modules, paging UI rows into one
 * reply, and moving a world time onto the real clock.
 */
using System;
using System.Linq;
using Elralix.Admin;
using Elralix.Clock;
using Xunit;

namespace WorldRenewal.Tests
{
    public class AdminCommandTests
    {
        [Fact]
        public void TokensKeepQuotedSpacesAndEmptyQuotes()
        {
            // Quotes keep inner spaces, and "" gives an empty token. A quote inside a word joins
            // with it, and an unclosed quote runs to the end with its trailing space kept.
            Assert.Equal(new[] { "a", "b c", "" }, AdminCommand.Tokens("a \"b c\" \"\""));
            Assert.Equal(new[] { "abc d" }, AdminCommand.Tokens("ab\"c d\""));
            Assert.Equal(new[] { "x", "open rest " }, AdminCommand.Tokens("  x \"open rest "));
            // The verb is trimmed and lowercased, while the argument keeps its case.
            var command = AdminCommand.Parse("  SCAN 30 Here ");
            Assert.Equal("scan", command.Verb);
            Assert.Equal("30 Here", command.Argument);
        }

        [Fact]
        public void TryIdNeedsTextAfterTheAt()
        {
            // Text after the @ is trimmed and must not be empty; on failure id is null.
            Assert.True(AdminCommand.TryId(" @ x ", out string id));
            Assert.Equal("x", id);
            Assert.False(AdminCommand.TryId("@", out id));
            Assert.False(AdminCommand.TryId("@  ", out id));
            Assert.False(AdminCommand.TryId("x", out id));
            Assert.Null(id);
        }
    }

    public class AdminProtocolTests
    {
        [Fact]
        public void CheckRefusesOldProtocolMissingPartsAndLongLines()
        {
            // A client on protocol 2 is refused by a server on 1, and a null module is Invalid.
            // With the 8-letter module, a line trimmed to 247 characters passes, while one of 248
            // is refused with a message naming 256.
            Assert.Contains("протокол сервера 1", AdminProtocol.Check(2, "demolish", "run").Text);
            Assert.Equal(AdminProtocol.Invalid, AdminProtocol.Check(1, null, "run").Code);
            Assert.Null(AdminProtocol.Check(1, "demolish", " " + new string('x', 256 - 9) + " "));
            Assert.Contains("256", AdminProtocol.Check(1, "demolish", new string('x', 256 - 8)).Text);
        }

        [Fact]
        public void ParseHelpKeepsValidModulesAndVerbs()
        {
            // Verbs with capitals and empty items are dropped. So are lines with a capitalised
            // module, no module name or no colon. Renewal ends with the verbs of its last line.
            var help = AdminProtocol.ParseHelp("demolish: scan, Run, \r\nBad: x\n: y\nno colon\nrenewal: a\nrenewal: status, dryrun");
            Assert.Equal(new[] { "demolish", "renewal" }, help.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "scan" }, help["demolish"]);
            Assert.Equal(new[] { "status", "dryrun" }, help["renewal"]);
        }

        [Fact]
        public void TruncateMarksTheCut()
        {
            // Replies are capped at 4000 characters, and the last one becomes … when anything was
            // cut; exactly 4000 passes untouched.
            Assert.Equal(4000, AdminProtocol.Truncate(new string('a', 5000)).Length);
            Assert.EndsWith("a…", AdminProtocol.Truncate(new string('a', 4001)));
            Assert.Equal(new string('a', 4000), AdminProtocol.Truncate(new string('a', 4000)));
        }
    }

    public class AdminRegistryTests
    {
        private readonly AdminRegistry _registry = new AdminRegistry("test." + Guid.NewGuid());

        [Fact]
        public void RegisterChecksNamesAndKeepsTheOldEntryOnRefusal()
        {
            Func<string, string, string, string> ok = (line, name, id) => "ok " + line;
            // Register trims and lowercases the module name. It returns false for a first entry
            // and true when it replaces one. A name with an inner space, a verb with capitals or a
            // null handler throws and leaves the entry as it was.
            Assert.False(_registry.Register(" Demolish ", new[] { "scan" }, ok));
            Assert.Throws<ArgumentException>(() => _registry.Register("de molish", new[] { "scan" }, ok));
            Assert.Throws<ArgumentException>(() => _registry.Register("demolish", new[] { "Run" }, ok));
            Assert.Throws<ArgumentNullException>(() => _registry.Register("demolish", new[] { "run" }, null));
            Assert.Equal("demolish: scan", _registry.HelpText());
            Assert.True(_registry.Register("demolish", new[] { "run" }, ok));
        }

        [Fact]
        public void DispatchAnswersHelpUnknownModulesAndFailures()
        {
            Assert.Equal("на сервере нет модулей Elralix Admin", _registry.Dispatch("", "x", "a", "b", out _).Text);
            _registry.Register("renewal", new[] { "status" }, (line, name, id) => line == "boom" ? throw new InvalidOperationException("сломалось") : line == "" ? null : line + "/" + name + "/" + id);
            _registry.Register("bounty", new string[0], (line, name, id) => "");
            // A blank module returns each module with its verbs, one per line.
            Assert.Equal("bounty: \nrenewal: status", _registry.Dispatch("  ", null, null, null, out _).Text);
            var missing = _registry.Dispatch("nope", "", "", "", out Exception error);
            Assert.Equal(AdminProtocol.NoModule, missing.Code);
            Assert.Equal("модуля nope нет на сервере; есть: bounty, renewal", missing.Text);
            // Module and line are trimmed and the module is lowercased, and a null id reaches the
            // handler as empty. A null reply becomes "готово". A thrown exception becomes Failed
            // with its message and is handed back through error.
            Assert.Equal("status/a/", _registry.Dispatch(" Renewal ", " status ", "a", null, out error).Text);
            Assert.Equal("готово", _registry.Dispatch("renewal", "", "a", "b", out error).Text);
            var failed = _registry.Dispatch("renewal", "boom", "a", "b", out error);
            Assert.Equal(AdminProtocol.Failed, failed.Code);
            Assert.Equal("ошибка: сломалось", failed.Text);
            Assert.IsType<InvalidOperationException>(error);
        }
    }

    public class AdminUiTests
    {
        [Fact]
        public void TextCutsWholeRowsAndNamesTheRest()
        {
            // A semicolon inside a field turns into a comma. The page starts with ui=1, keeps
            // whole rows within MaxReply and ends with more= and the number of rows left out.
            var rows = Enumerable.Range(0, 100).Select(i => AdminUi.Row("row", i, "x;y", new string('z', 50))).ToList();
            string page = AdminUi.Text(rows);
            var lines = page.Split('\n');
            Assert.True(page.Length <= AdminProtocol.MaxReply);
            Assert.Equal("ui=1", lines[0]);
            Assert.Equal("row=0;x,y;" + new string('z', 50), lines[1]);
            Assert.Equal("more=" + (100 - (lines.Length - 2)), lines.Last());
            Assert.Equal("ui=1\nnote=1", AdminUi.Note("1"));
        }
    }

    public class RealClockTests
    {
        [Fact]
        public void FromWorldKeepsTheDistanceFromNow()
        {
            // World clock 5000, real clock 1800000000: 4700, which is 300 s ago, maps to
            // 1799999700. 1e9, above the world clock, comes back unchanged, as do 0 and -5.
            Assert.Equal(1799999700, RealClock.FromWorld(4700, 5000, 1800000000));
            Assert.Equal(1e9, RealClock.FromWorld(1e9, 5000, 1800000000));
            Assert.Equal(0, RealClock.FromWorld(0, 5000, 1800000000));
            Assert.Equal(-5, RealClock.FromWorld(-5, 5000, 1800000000));
        }
    }
}
