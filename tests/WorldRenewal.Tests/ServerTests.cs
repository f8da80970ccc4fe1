/*
 * Tests for the world-renewal plug-in, run against one in-process server built from a small text
 * world. The Server fixture writes a config folder, loads the world and runs one frame. Every test
 * in the collection then shares that state. Tests drive time with Frames, backdate zone visits
 * with Age, and read the plug-in's console log through Capture. The plug-in keeps static state, so
 * a test that changes a setting puts it back in a finally block or leaves the value the other
 * tests expect.
 */
using System;
using System.IO;
using System.Linq;
using Elralix.Admin;
using Elralix.Clock;
using Example;
using WorldRenewal.Core;
using Xunit;

namespace WorldRenewal.Tests
{
    /// <summary>
    /// One server for the whole process: World, Plugin and AdminChannel keep static state, so the
    /// world is loaded and the plug-in started once, and each test sets up the zones it uses.
    /// </summary>
    public sealed class Server
    {
        /// <summary>
        /// The two zone ranges are 32×3 and 3×3 zones, 105 in all, the count the first start
        /// reports. Positions map to zones by dividing by 64: the Crypt at 384,64 and the Beech and
        /// wall near it fall in zone 6,1, and the tomb at 576,64 falls in zone 9,1.
        /// </summary>
        public const string World = @"
world Test
time 5000
zones 0 0 31 2 Meadows
zones 36 0 38 2 Ocean
location StartTemple 0 64
location Crypt 384 64
prefab Player Player
prefab wall Piece WearNTear
prefab chest Piece WearNTear Container
prefab tomb TombStone
prefab Beech
player Admin 64 64 7 admin
player Guest 128 64 8
peer Lurker admin
object wall 70 0 70 creator=7 creatorName=Admin
object chest 60 0 60 creator=7
object wall 93 0 64 creator=8
object Beech 380 0 60
object wall 390 0 70
object tomb 576 0 64
";
        /// <summary>
        /// A fresh temp folder for each process, so files left by an earlier run are never read.
        /// </summary>
        public readonly string Config = Path.Combine(Path.GetTempPath(), "worldrenewal-" + Guid.NewGuid());
        public readonly Host Host;
        public readonly string FirstStart;
        public readonly string FirstVisits;

        public Server()
        {
            // The BountyHunt and MinePortal folders sit beside the plug-in's own config. The busy
            // and slot files written into them mark zones 12,1 and 28,1, which the real-pass test
            // expects to stay generated.
            Directory.CreateDirectory(Path.Combine(Config, "elralix.BountyHunt"));
            Directory.CreateDirectory(Path.Combine(Config, "elralix.MinePortal"));
            File.WriteAllText(Path.Combine(Config, "elralix.WorldRenewal.cfg"),
                "[General]\nCheckMinutes = 1\nMaxZonesPerPass = 200\n[Visits]\nTouchRadiusZones = 0\n");
            File.WriteAllText(Path.Combine(Config, "elralix.BountyHunt", "Test.busy.txt"), "охота 12 1\n");
            File.WriteAllText(Path.Combine(Config, "elralix.MinePortal", "Test.slots.txt"), "slot 28 1\n");
            // A local is used because a lambda cannot assign a readonly field, even inside the
            // constructor. Creating the host inside Capture puts the load messages into
            // FirstStart.
            Host host = null;
            FirstStart = Capture(() =>
            {
                host = new Host(World, Config);
                host.Frame();
            });
            Host = host;
            // The visit file is read right after the first frame, before any test rewrites the
            // book.
            FirstVisits = File.ReadAllText(VisitsPath);
        }

        public string VisitsPath => Path.Combine(Config, "elralix.WorldRenewal", "Test.visits");

        /// <summary>What the plug-in logged while the action ran.</summary>
        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // The finally block restores the real console even if the action throws, so later
            // tests' output is not lost.
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        public string Frames(int count) => Capture(() => { for (int i = 0; i < count; i++) Host.Frame(); });

        /// <summary>Frames until the next renewal pass has run.</summary>
        public string Pass() => Frames(61);

        /// <summary>The zones' blocks go unvisited for IdleDays and more.</summary>
        public static void Age(int x0, int x1)
        {
            // Covers one zone beyond each end and all three rows, so the surrounding block is idle
            // too. Age(16,16) backdates zones 15..17 × 0..2, nine entries, to 30 days ago, well
            // past IdleDays of 7.
            for (int x = x0 - 1; x <= x1 + 1; x++)
                for (int y = 0; y <= 2; y++)
                    Visits.Book.Set(new ZoneKey(x, y), RealClock.Now - 30 * 86400.0);
        }

        public static bool Generated(int x, int y) => WorldRenewal.World.GeneratedZones().Contains(new ZoneKey(x, y));

        public static int ObjectsIn(int x, int y) => WorldRenewal.World.ZoneObjects(new ZoneKey(x, y)).Count;
    }

    /// <summary>
    /// The collection fixture gives every class in "server" the same Server, and xUnit runs the
    /// tests of one collection one at a time, which the shared static state needs.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Server> { }

    [Collection("server")]
    public class PluginTests
    {
        private readonly Server _server;
        public PluginTests(Server server) { _server = server; }

        [Fact]
        public void LoadBindsSettingsAndRegistersBothModules()
        {
            Assert.Contains("World Renewal 0.1.5 загружен.", _server.FirstStart);
            // CheckMinutes comes from the written config. IdleDays is not in the file, so 7 is its
            // bound value when unset.
            Assert.Equal(1, Plugin.CheckMinutes.Value);
            Assert.Equal(7f, Plugin.IdleDays.Value);
            // An empty module and verb lists the registered modules and their verbs.
            AdminReply help = _server.Host.Request("Admin", "", "");
            Assert.Equal("demolish: status, help, scan, run\nrenewal: status, help, dryrun", help.Text);
        }

        [Fact]
        public void FirstStartCountsEveryGeneratedZoneVisitedNow()
        {
            Assert.Contains("первый запуск — 105 сгенерированных зон", _server.FirstStart);
            var book = VisitBook.Parse(_server.FirstVisits, out int bad);
            Assert.Equal(0, bad);
            Assert.Equal(105, book.Count);
            // Zone 1,1 stands for every zone: each one was stamped with the real time of the first
            // start.
            Assert.True(book.TryGet(new ZoneKey(1, 1), out double t) && RealClock.Now - t < 600);
        }

        [Fact]
        public void PlayersZonesAreMarkedVisitedEveryTenSeconds()
        {
            // Admin at 64,64 stands in zone 1,1 and nobody stands in 0,1. After ten frames only
            // 1,1 is re-stamped, and 0,1 keeps its marker value.
            Visits.Book.Set(new ZoneKey(1, 1), 1e9);
            Visits.Book.Set(new ZoneKey(0, 1), 1e9);
            _server.Frames(10);
            Assert.True(Visits.Book.TryGet(new ZoneKey(1, 1), out double t) && RealClock.Now - t < 60);
            Assert.True(Visits.Book.TryGet(new ZoneKey(0, 1), out t) && t == 1e9);
        }

        [Fact]
        public void AnExistingBookIsReadAndItsWorldTimesConverted()
        {
            // Two lines carry world-clock times and one cannot be parsed. Clearing Started makes
            // the next frame run startup again and reread the file.
            File.WriteAllText(_server.VisitsPath, Visits.Book.Serialize() + "20 1 4000\n20 2 4100\nbad line\n");
            Plugin.Started = false;
            string log = _server.Frames(1);
            Assert.Contains("посещения переведены на реальное время: 2.", log);
            Assert.Contains("испорченных строк пропущено 1.", log);
            var saved = VisitBook.Parse(File.ReadAllText(_server.VisitsPath), out int bad);
            Assert.Equal(0, bad);
            // A world time converts to now minus its age on the world clock. With the world clock
            // near its start of 5000, 4000 becomes about 1000 s ago, checked within 5 s.
            Assert.True(saved.TryGet(new ZoneKey(20, 1), out double t) && Math.Abs(RealClock.Now - (ZNet.instance.GetTimeSeconds() - 4000) - t) < 5);
        }

        [Fact]
        public void ADryRunPassOnlyLogs()
        {
            Plugin.DryRun.Value = true;
            Server.Age(16, 16);
            string log = _server.Pass();
            // Zone 16,1 holds no objects and no location, and in dry mode it stays generated.
            Assert.Contains("восстановил бы зону 16,1 (Meadows, локация —, объектов 0).", log);
            Assert.True(Server.Generated(16, 1));
            Assert.DoesNotContain("восстановлена", log);
        }

        [Fact]
        public void ARealPassRenewsIdleZonesAndLeavesExcludedOnesAlone()
        {
            Plugin.DryRun.Value = false;
            try
            {
                // Zone 6,1 holds the Crypt and two objects, so it is the one checked as renewed.
                // It must also lose its objects, un-place its location and get a fresh visit
                // stamp.
                Server.Age(3, 13);
                Server.Age(27, 29);
                Server.Age(36, 38);
                string log = _server.Pass();
                Assert.Contains("восстановлена зона 6,1 (Meadows, локация Crypt, объектов 2).", log);
                Assert.False(Server.Generated(6, 1));
                Assert.Equal(0, Server.ObjectsIn(6, 1));
                Assert.False(ZoneSystem.instance.m_locationInstances[new Vector2s(6, 1)].m_placed);
                Assert.True(Visits.Book.TryGet(new ZoneKey(6, 1), out double t) && RealClock.Now - t < 60);
                // These aged zones must survive the pass: 9,1 holds the tomb, 12,1 and 28,1 are
                // named in the busy and slot files, and 37,1 is Ocean. The tomb's zone keeps its
                // one object.
                foreach (int x in new[] { 4, 9, 12, 28, 37 })
                    Assert.True(Server.Generated(x, 1), "zone " + x + ",1");
                Assert.Equal(1, Server.ObjectsIn(9, 1));
            }
            finally { Plugin.DryRun.Value = true; }
        }

        [Fact]
        public void RenewalAnswersStatusDryrunAndUnknownVerbs()
        {
            string status = _server.Host.Request("Admin", "renewal", "status").Text;
            Assert.Contains("пробный (DryRun = true)", status);
            Assert.Contains("занятых охотой: 1", status);
            AdminReply dryrun = _server.Host.Request("Admin", "renewal", "dryrun");
            Assert.Equal(AdminProtocol.Done, dryrun.Code);
            Assert.StartsWith("проход выбрал бы сейчас зон: ", dryrun.Text);
            // Verbs match without regard to case. "run" exists only for demolish, so renewal
            // refuses it.
            Assert.Contains("с назад)", _server.Host.Request("Admin", "renewal", "DRYRUN").Text);
            Assert.Equal("неизвестное действие «run»; есть: status, help, dryrun", _server.Host.Request("Admin", "renewal", "run").Text);
        }

        [Fact]
        public void DemolishRunsOnlyAfterAMatchingScan()
        {
            // A run needs an earlier scan with the same radius. Around Admin at 64,64, radius 30
            // takes the walls at 70,70 and 93,64 and the chest at 60,60, so 3 objects: 2 by
            // creator 7 and 1 by creator 8.
            Assert.StartsWith("сначала scan", _server.Host.Request("Admin", "demolish", "run 30").Text);
            string scan = _server.Host.Request("Admin", "demolish", "scan 30").Text;
            Assert.Contains("будет разобрано 3 (сундуков 1)", scan);
            Assert.Contains("по создателям: Admin — 2, Guest — 1", scan);
            Assert.Contains("радиус не тот", _server.Host.Request("Admin", "demolish", "run 20").Text);
            Assert.Contains("разбирается 3", _server.Host.Request("Admin", "demolish", "run 30").Text);
            // One object is left in zone 1,1, and it is none of the three demolished ones.
            Assert.Equal(1, Server.ObjectsIn(1, 1));
            Plugin.DemolishEnabled.Value = false;
            // The flag is put back so a later demolish test can still run.
            Assert.Contains("Enabled = false", _server.Host.Request("Admin", "demolish", "scan").Text);
            Plugin.DemolishEnabled.Value = true;
        }

        [Fact]
        public void CommandFilesAreCarriedOut()
        {
            // Each module reads its own command file from the config folder. Within ten frames
            // both are carried out, and the renewal file is then deleted.
            File.WriteAllText(Path.Combine(_server.Config, "elralix.WorldRenewal.command"), "status\n");
            File.WriteAllText(Path.Combine(_server.Config, "elralix.WorldRenewal.demolish.command"), "scan 10 1000,1000");
            string log = _server.Frames(10);
            Assert.Contains("Обновление мира: режим: включён, пробный", log);
            Assert.Contains("Снос: круг 10 м вокруг 1000,1000: будет разобрано 0", log);
            Assert.False(File.Exists(Path.Combine(_server.Config, "elralix.WorldRenewal.command")));
        }

        [Fact]
        public void TheChannelRefusesNonAdminsAndBadRequests()
        {
            string log = Server.Capture(() =>
            {
                // Two denied requests give a single log line, so a repeated refusal is not logged
                // again.
                Assert.Equal(AdminProtocol.Denied, _server.Host.Request("Guest", "renewal", "status").Code);
                Assert.Equal(AdminProtocol.Denied, _server.Host.Request("Guest", "renewal", "status").Code);
            });
            Assert.Single(log.Split('\n'), l => l.Contains("отказано Guest"));
            // Lurker is an admin peer with no character in the world. "bounty" is not a registered
            // module, even though its config folder exists.
            Assert.Contains("персонаж не в мире", _server.Host.Request("Lurker", "", "").Text);
            Assert.Equal(AdminProtocol.NoModule, _server.Host.Request("Admin", "bounty", "").Code);
        }
    }
}
