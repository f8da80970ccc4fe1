/*
 * Tests for the renewal and demolish core: RenewalPicker choosing idle zones, VisitBook reading,
 * writing, marking and converting visit times, BusyZones reading hunt lines, DemolishArgs reading
 * a radius and centre, and DemolishGate passing a run only after a matching recent scan.
 */
using System.Collections.Generic;
using System.Linq;
using WorldRenewal.Core;
using Xunit;

namespace WorldRenewal.Tests
{
    public class RenewalPickerTests
    {
        /// <summary>
        /// Columns x 0 to 6 by rows y 0 to 2, 21 zones; the tests expect picks only from the seven
        /// zones with y = 1.
        /// </summary>
        private static readonly List<ZoneKey> Row = Enumerable.Range(0, 7).SelectMany(x => new[] { new ZoneKey(x, 0), new ZoneKey(x, 1), new ZoneKey(x, 2) }).ToList();

        private static List<ZoneKey> Pick(VisitBook book, ZoneKey? protectedZone = null, int max = 100)
        {
            return RenewalPicker.Pick(Row, book, z => z.Y != 1, z => z.Equals(protectedZone), 1000, 100, max);
        }

        private static VisitBook Old()
        {
            var book = new VisitBook();
            foreach (var z in Row) book.Set(z, 0);
            return book;
        }

        [Fact]
        public void AnIdleBlockIsPicked()
        {
            Assert.Equal(7, Pick(Old()).Count);
        }

        [Fact]
        public void ARecentlyVisitedOrProtectedNeighbourKeepsTheBlock()
        {
            var book = Old();
            // A visit at 950, only 50 before the 1000 given to Pick, keeps the neighbouring (3,1)
            // back, while (1,1) is still picked.
            book.Set(new ZoneKey(3, 2), 950);
            Assert.DoesNotContain(new ZoneKey(3, 1), Pick(book));
            Assert.Contains(new ZoneKey(1, 1), Pick(book));
            // Protecting (5,0) drops the picks at x 4 to 6, those within one zone of it, leaving x
            // 0 to 3.
            var picked = Pick(Old(), new ZoneKey(5, 0));
            Assert.Equal(new[] { 0, 1, 2, 3 }, picked.Select(z => z.X).OrderBy(x => x));
        }

        [Fact]
        public void OldestComeFirstUpToMax()
        {
            var book = Old();
            // Column 4, last seen at 10, and column 2, seen at 20, come first and in that order
            // under max 2; max 0 gives none.
            foreach (var z in Row) book.Set(z, z.X == 4 ? 10 : z.X == 2 ? 20 : 500);
            Assert.Equal(new[] { new ZoneKey(4, 1), new ZoneKey(2, 1) }, Pick(book, max: 2));
            Assert.Empty(Pick(book, max: 0));
        }
    }

    public class VisitBookTests
    {
        [Fact]
        public void ParseSkipsAndCountsBadLines()
        {
            // Three lines count as bad and two zones remain; the trailing \r and the 1.5e9
            // exponent form are both accepted.
            var book = VisitBook.Parse("1 2 300\n\nx 2 3\n1  2 3\n4 5\n-3 -4 1.5e9\r\n", out int bad);
            Assert.Equal(3, bad);
            Assert.Equal(2, book.Count);
            Assert.True(book.TryGet(new ZoneKey(-3, -4), out double t) && t == 1.5e9);
        }

        [Fact]
        public void SerializeParsesBack()
        {
            var book = new VisitBook();
            book.Set(new ZoneKey(2, -1), 1797294638.2760637);
            book.Set(new ZoneKey(-5, 3), 12.25);
            var again = VisitBook.Parse(book.Serialize(), out int bad);
            Assert.Equal(0, bad);
            // A time with many decimals must survive a serialize, parse and serialize again as
            // identical text.
            Assert.Equal(book.Serialize(), again.Serialize());
        }

        [Fact]
        public void TouchMarksTheSquareAndAddUnknownOnlyNewZones()
        {
            var book = new VisitBook();
            // Radius 1 around (0,0) marks the 3×3 square, nine zones, all at time 50.
            book.Touch(new ZoneKey(0, 0), 1, 50);
            Assert.Equal(9, book.Count);
            Assert.True(book.TryGet(new ZoneKey(-1, 1), out double t) && t == 50);
            book.Changed = false;
            // AddUnknown adds and counts only zones not yet in the book, leaves Changed alone when
            // there are none, and never overwrites a known time: (1,1) keeps 50, not 99.
            Assert.Equal(0, book.AddUnknown(new[] { new ZoneKey(1, 1) }, 99));
            Assert.False(book.Changed);
            Assert.Equal(1, book.AddUnknown(new[] { new ZoneKey(1, 1), new ZoneKey(2, 2) }, 99));
            Assert.True(book.Changed);
            Assert.True(book.TryGet(new ZoneKey(1, 1), out t) && t == 50);
        }

        [Fact]
        public void ToRealTimeConvertsOnlyWorldTimes()
        {
            var book = VisitBook.Parse("0 0 4700\n1 0 1700000000\n2 0 0\n", out _);
            // With the world clock at 5000 and the real clock at 1800000000, 4700 becomes
            // 1800000000 - 300 = 1799999700, while 1700000000 and 0 stay as they are. A second
            // pass converts nothing.
            Assert.Equal(1, book.ToRealTime(5000, 1800000000));
            Assert.True(book.Changed);
            Assert.Equal("0 0 1799999700\n1 0 1700000000\n2 0 0\n", book.Serialize());
            book.Changed = false;
            Assert.Equal(0, book.ToRealTime(5000, 1800000000));
            Assert.False(book.Changed);
        }
    }

    public class BusyZonesTests
    {
        [Fact]
        public void ParseTakesTheLastTwoNumbersAndCoversASquare()
        {
            // Each line gives its last two numbers. Lines without two, the null text and the
            // repeated 3 -4 add nothing. (4,-3), one zone off on both axes, is covered, while
            // (5,-4), two off in x, is not.
            var zones = BusyZones.ParseAll(new[] { "hunt 3 -4\r\nbad\nx 1 y\n3 -4", null, "-2\t7" });
            Assert.Equal(new[] { new ZoneKey(3, -4), new ZoneKey(-2, 7) }, zones);
            Assert.True(BusyZones.Covers(zones, new ZoneKey(4, -3)));
            Assert.False(BusyZones.Covers(zones, new ZoneKey(5, -4)));
        }
    }

    public class DemolishArgsTests
    {
        [Fact]
        public void RadiusAndCentreInEitherOrder()
        {
            // With default 20 and limit 40, a centre written x,z and a radius are accepted in
            // either order.
            var a = DemolishArgs.Parse(new[] { "120.5,-340", "30" }, 20, 40);
            Assert.Null(a.Error);
            Assert.True(a.HasCentre);
            Assert.Equal(new[] { 30, 120.5, -340 }, new[] { a.Radius, a.X, a.Z });
            var b = DemolishArgs.Parse(new string[0], 20, 40);
            Assert.Equal(20, b.Radius);
            Assert.False(b.HasCentre);
        }

        /// <summary>
        /// A zero radius, one over 40, two centres, three coordinates, two radii and NaN all fail.
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("41")]
        [InlineData("1,2", "3,4")]
        [InlineData("1,2,3")]
        [InlineData("10", "12")]
        [InlineData("NaN")]
        public void BadArgumentsFail(params string[] args)
        {
            var result = DemolishArgs.Parse(args, 20, 40);
            Assert.NotNull(result.Error);
            Assert.False(result.HasCentre);
        }
    }

    public class DemolishGateTests
    {
        [Fact]
        public void RunNeedsAFreshMatchingScanAndUsesItUp()
        {
            var gate = new DemolishGate();
            // A take is refused without a scan, or with another name, radius or centre. (3,4),
            // exactly 5 m from the scanned (0,0), passes once and is then used up, while (4,4),
            // about 5.7 m off, does not pass.
            Assert.NotNull(gate.Take("a", 20, 0, 0, 10));
            gate.Remember("a", 20, 0, 0, 10);
            Assert.NotNull(gate.Take("b", 20, 0, 0, 10));
            Assert.NotNull(gate.Take("a", 25, 0, 0, 10));
            Assert.NotNull(gate.Take("a", 20, 4, 4, 10));
            Assert.Null(gate.Take("a", 20, 3, 4, 100));
            Assert.NotNull(gate.Take("a", 20, 3, 4, 100));
        }

        [Fact]
        public void AnOldOrFutureScanIsDropped()
        {
            var gate = new DemolishGate();
            gate.Remember("a", 20, 0, 0, 10);
            // A take 121 s after the scan at 10 is past two minutes and is refused as older. That
            // scan is then gone, so the take at 20 asks for a scan first. A take at 5, before the
            // scan, is refused as older too.
            Assert.Contains("старше", gate.Take("a", 20, 0, 0, 131));
            Assert.Contains("сначала", gate.Take("a", 20, 0, 0, 20));
            gate.Remember("a", 20, 0, 0, 10);
            Assert.Contains("старше", gate.Take("a", 20, 0, 0, 5));
        }
    }
}
