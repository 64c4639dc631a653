/*
 * Tests drive a SubSimulatedServer directly: each one builds a device from plain Items, connects
 * it from a pool thread, then polls a list of reports that the OperationComplete handler fills
 * with text copies of every point. WaitFor takes a starting index, so waits can be chained and a
 * test can check the first fitting report after an earlier one, such as the read that follows a
 * write.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriverObject;
using Operation;
using SimulatedView;
using Xunit;

namespace SimulatedView.Tests
{
    public class SubSimulatedServerTests
    {
        /// <summary>One report: read (true) or write (false), and each point's Path, Name and Value as text.</summary>
        private record Report(bool Read, List<(string Path, string Name, string Value)> Items)
        {
            /// <summary>
            /// Single throws when no point, or more than one, has that name, so tests give each
            /// point a distinct Name.
            /// </summary>
            public string Value(string name) => Items.Single(i => i.Name == name).Value;
        }

        /// <summary>
        /// Every connected device keeps a thread pool thread asleep for its scan interval, and the
        /// devices of earlier tests go on running.
        /// </summary>
        static SubSimulatedServerTests()
        {
            // Raising the pool's minimum lets new workers start at once instead of waiting for the
            // pool to add threads slowly while others sleep.
            ThreadPool.SetMinThreads(64, 64);
        }

        /// <summary>A read pass's report, which carries every point, not a status point's edge alone.</summary>
        private static readonly Func<Report, bool> FullRead = r => r.Read && r.Items.Count > 1;

        private readonly List<Report> reports = new List<Report>();
        private readonly SubSimulatedServer server = new SubSimulatedServer();

        public SubSimulatedServerTests()
        {
            server.OperationComplete += (read, items) =>
            {
                lock (reports)
                {
                    // Values are turned to text when the report arrives, so later changes to the
                    // driver's items do not alter a stored report; a null Value stays null.
                    reports.Add(new Report(read, items.Select(i => (i.Path, i.Name, i.Value?.ToString())).ToList()));
                }
            };
        }

        private static Item Point(string path, string name, int itemType = 1, bool systemFlag = false)
        {
            return new Item { Path = path, Name = name, ItemType = itemType, SystemFlag = systemFlag };
        }

        private static Device<Group<Item>> Device(string name, params List<Item>[] groups)
        {
            // A null entry in groups gives a Group whose ListItems is null, which the Connected
            // test passes to Connect.
            return new Device<Group<Item>> { Name = name, ListItems = groups.Select(g => new Group<Item> { ListItems = g }).ToList() };
        }

        /// <summary>
        /// Connects from a thread pool thread: BackgroundWorker posts its completion to the caller's
        /// synchronization context, and the test runner's has as few threads as the machine's cores.
        /// </summary>
        private int Connect(Device<Group<Item>> device)
        {
            return Task.Run(() => server.Connect(device)).Result;
        }

        /// <summary>Waits for the first report after index <paramref name="from"/> that fits; returns its index.</summary>
        private int WaitFor(Func<Report, bool> fits, int from = -1)
        {
            // Polls every 20 ms for up to ten seconds and holds the lock only while searching.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(20))
            {
                lock (reports)
                {
                    // FindIndex starts at from + 1, so the default -1 searches from 0, and passing
                    // an index returned earlier skips that report and everything before it.
                    int index = reports.FindIndex(from + 1, r => fits(r));
                    if (index >= 0)
                    {
                        return index;
                    }
                }
            }
            throw new TimeoutException("no such report");
        }

        private static List<SubItem> Values(params (string Path, object Value)[] values)
        {
            return values.Select(v => new SubItem { Path = v.Path, Value = v.Value }).ToList();
        }

        [Fact]
        public void MefFindsTheDriverBySymbol()
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(SubSimulatedServer).Assembly));
            var export = container.GetExports<IOperation, IDictionary<string, object>>()
                .Single(e => Equals(e.Metadata["Symbol"], "Simulated"));
            Assert.IsType<SubSimulatedServer>(export.Value);
        }

        [Fact]
        public void ConnectLoadsThePointsReportsThemAndLogsThem()
        {
            // Log/Items/Connected beside the Log assembly; deleting it first leaves only the files
            // this run writes.
            string itemsLog = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log", "Items", "Connected");
            if (Directory.Exists(itemsLog))
            {
                Directory.Delete(itemsLog, true);
            }

            // Connect must return 0 even when the second group's ListItems is null.
            Assert.Equal(0, Connect(Device("Connected", new List<Item> { Point("A", "A"), Point("B", "B", 0) }, null)));

            Report read = reports[WaitFor(FullRead)];
            Assert.Equal(new[] { ("A", "0"), ("B", "0") }, read.Items.Select(i => (i.Path, i.Value)).OrderBy(i => i.Path));
            string log = string.Concat(Directory.GetFiles(itemsLog).Select(File.ReadAllText));
            Assert.Contains("Path:A,Name:A", log);
            Assert.Contains("Path:B,Name:B", log);
        }

        [Fact]
        public void WritesAreEncodedAppliedAndReportedOnTheNextRead()
        {
            Connect(Device("Writes", new List<Item>
            {
                Point("Bool", "Bool", 0),
                Point("Text", "Text.0"), Point("Text", "Text.1"),
                Point("Count", "Count.0"), Point("Count", "Count.1"),
                Point("Short", "Short"), Point("Double", "Double"),
            }));

            // The five values check each encoding: Bool written as 5 reads 1, Count 300 reads 012C
            // (0x012C is 300), short -1 reads FFFF, and Text AB is spread over Text.0 and Text.1.
            // Double is left out of the write report and its point stays 0.
            server.WriteRun("Writes", Values(("Bool", "5"), ("Text", "AB"), ("Count", 300), ("Short", (short)-1), ("Double", 1.5)));
            int written = WaitFor(r => !r.Read);
            Assert.Equal(new[] { "Bool", "Count", "Count", "Short", "Text" }, reports[written].Items.Select(i => i.Path).OrderBy(p => p));
            Report read = reports[WaitFor(FullRead, written)];
            Assert.Equal("1", read.Value("Bool"));
            // Which of the two points with the same path takes which part is not fixed, so the
            // values are sorted before comparing.
            Assert.Equal(new[] { "0", "4142" }, new[] { read.Value("Text.0"), read.Value("Text.1") }.OrderBy(v => v));
            Assert.Equal(new[] { "0000", "012C" }, new[] { read.Value("Count.0"), read.Value("Count.1") }.OrderBy(v => v));
            Assert.Equal("FFFF", read.Value("Short"));
            Assert.Equal("0", read.Value("Double"));

            server.WriteRun("Writes", Values(("Bool", "False")));
            written = WaitFor(r => !r.Read, written);
            Assert.Equal("0", reports[WaitFor(FullRead, written)].Value("Bool"));
        }

        [Fact]
        public void WritesAreRoutedByDeviceName()
        {
            Connect(Device("First", new List<Item> { Point("P", "First.P") }));
            Connect(Device("Second", new List<Item> { Point("P", "Second.P") }));

            server.WriteRun("First", Values(("P", (short)7)));
            // A write to a device name that was never connected must change nothing, so 9 never
            // appears in any report.
            server.WriteRun("Unknown", Values(("P", (short)9)));
            int written = WaitFor(r => r.Read && r.Items[0] == ("P", "First.P", "0007"));
            Func<Report, bool> second = r => r.Read && r.Items[0].Name == "Second.P";
            // Two reads of Second after First's written value appears give a misrouted write time
            // to show up before the final check.
            WaitFor(second, WaitFor(second, written));

            lock (reports)
            {
                Assert.Equal(new[] { "0", "0007" }, reports.Where(r => r.Read).Select(r => r.Items[0].Value).Distinct().OrderBy(v => v));
            }
        }

        [Fact]
        public void StatusPointGoesToZeroOnTimeoutAndBackToOne()
        {
            int blocked = 0;
            server.OperationComplete += (read, items) =>
            {
                // Sleeping 1500 ms in the handler, longer than the 1000 ms TimeoutInterval, makes
                // one cycle miss its reply. Interlocked.Exchange lets only the first report with
                // the int Status 1 sleep.
                if (items.Any(i => i.Path == "Status" && Equals(i.Value, 1)) && Interlocked.Exchange(ref blocked, 1) == 0)
                {
                    Thread.Sleep(1500);
                }
            };
            Connect(Device("Status", new List<Item> { Point("Status", "Status", 0, true), Point("P", "P") }));

            // Reports hold text, so this compares against the strings 0 and 1, while the handler
            // above checks the live value.
            Func<Report, bool> status(string value) => r => r.Items.Any(i => i.Path == "Status" && i.Value == value);
            // The nested waits require the order 1, then 0, then 1 again; back is the index where
            // Status returned to 1.
            int back = WaitFor(status("1"), WaitFor(status("0"), WaitFor(status("1"))));

            // Cycles that get their reply keep it at 1.
            WaitFor(FullRead, WaitFor(FullRead, WaitFor(FullRead, back)));
            lock (reports)
            {
                Assert.DoesNotContain(reports.Skip(back), r => status("0")(r));
            }
        }
    }
}
