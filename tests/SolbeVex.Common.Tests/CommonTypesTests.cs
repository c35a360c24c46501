using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Async;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.Common.Threading;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class CommonTypesTests
    {
        private enum Mime
        {
            /// <summary>
            /// The description is used both for the string form and for parsing. Unknown has none,
            /// so its name is used.
            /// </summary>
            [Description("audio/mpeg")] Mp3,
            Unknown
        }

        private class Item : PropertyChangedNotifier
        {
            public void Change(string property) { RaisePropertyChanged(property); }
        }

        private class Base
        {
            /// <summary>
            /// The property is private in the base type. The check must therefore walk base types,
            /// since reflection on Derived does not return it.
            /// </summary>
            [RequiredProperty]
            private ILogger Logger { get; set; }

            public void SetLogger() { Logger = new NullLogger(); }
        }

        private class Derived : Base
        {
        }

        [Fact]
        public void UnixDateTimeCountsUtcMillisecondsFromTheEpoch()
        {
            // Passing local time shows the conversion goes back to UTC first: 1583402400 s plus
            // 500 ms.
            var local = new DateTime(2020, 3, 5, 10, 0, 0, 500, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(1583402400500L, UnixDateTime.Convert(local).TotalMilliseconds);

            var fromSeconds = UnixDateTime.Convert(1583402400L, UnixDateTimeUnit.Seconds);
            Assert.Equal(new DateTime(2020, 3, 5, 10, 0, 0, DateTimeKind.Utc), fromSeconds.DateTime);
            Assert.Equal(DateTimeKind.Utc, fromSeconds.DateTime.Kind);
            // Round trip through the millisecond unit keeps the 500 ms.
            Assert.Equal(1583402400500L, UnixDateTime.Convert(UnixDateTime.Convert(1583402400500L, UnixDateTimeUnit.Millisecond).DateTime).TotalMilliseconds);
        }

        [Fact]
        public void TwentyFourBitIntegersMarshalInTheByteOrderAsked()
        {
            // Only the low 24 bits are kept, so 0xAB is dropped. Native order is 56 34 12;
            // swapped, it is 12 34 56.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, Utilities.StructureToByteArray(UInt24.FromUInt32(0xAB123456).ChangeEndianess()));
            // ToUInt32B reads the three bytes as big-endian.
            Assert.Equal(0x123456u, Utilities.ByteArrayToStructure<UInt24>(new byte[] { 0x12, 0x34, 0x56 }).ToUInt32B());
            // -2 in 24-bit two's complement is FFFFFE, here in big-endian order.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFE }, Utilities.StructureToByteArray(Int24.FromInt32(-2).ChangeEndianess()));
            // Unswapped output is little-endian: 40 is 0x28.
            Assert.Equal(new byte[] { 0x28, 0x00, 0x00 }, Utilities.StructureToByteArray(Int24.FromUInt64(40)));
        }

        [Fact]
        public void BigEndianHelpersSwapAndReadTheFirstFourBytes()
        {
            // 0x00000009 with its bytes reversed.
            Assert.Equal(0x09000000u, Utilities.ConvertToBigEndian(9));
            // Only the first four bytes are read; the trailing 0xFF is ignored.
            Assert.Equal(0x80000102u, Utilities.ConvertFromBigEndian(new byte[] { 0x80, 0x00, 0x01, 0x02, 0xFF }));
        }

        [Fact]
        public void ArgumentsGroupTheValuesAfterEachName()
        {
            // "stray" comes before any name, so it belongs to none. Names match without case; the
            // empty string counts as a value.
            var args = new Arguments(new[] { "stray", "-update", @"C:\Main", "", @"C:\Update", "-Stop", "-password", "abc=" });

            Assert.True(args.ArgumentExists("update"));
            // Indexes are zero-based over update's values: C:\Main, "", C:\Update.
            Assert.Equal("", args.GetArgumentValue("update", 1));
            Assert.Equal(@"C:\Update", args.GetArgumentValue("update", 2));
            Assert.True(args.ArgumentExists("stop"));
            Assert.Equal("abc=", args.GetArgumentValueOrDefault("password", "none"));
            // A name given without a value falls back to the default, like an absent name.
            Assert.Equal("none", args.GetArgumentValueOrDefault("stop", "none"));
            Assert.Equal("none", args.GetArgumentValueOrDefault("domain", "none"));
            Assert.False(args.ArgumentExists("stray"));
            // Unlike GetArgumentValueOrDefault, an unknown name throws.
            Assert.Throws<ArgumentException>(() => args.GetArgumentValue("finalizeupdate"));
        }

        [Fact]
        public void CollectionsKeepTheirOrderAndLimits()
        {
            var headers = new KeyValueQueue<string>();
            headers.Add("content-type", "audio/mpeg");
            headers.Add("x", "1");
            headers.Add("content-type", "video/x-flv");
            // Duplicate keys are kept in insertion order. The indexer returns the first match, and
            // null when none matches.
            Assert.Equal("audio/mpeg", headers["content-type"]);
            Assert.Null(headers["user-agent"]);
            Assert.Equal(new[] { "content-type", "x", "content-type" }, headers.Select(h => h.Key));

            var history = new LimitedQueue<int>(3);
            history.Enqueue(1);
            history.Enqueue(2);
            Assert.False(history.IsFull);
            history.Enqueue(3);
            // Capacity 3: enqueuing 4 drops the oldest, 1.
            history.Enqueue(4);
            Assert.True(history.IsFull);
            Assert.Equal(new[] { 2, 3, 4 }, history.ToList());

            Assert.True(Collection.Equals<int>(null, null));
            Assert.False(Collection.Equals(new List<int>(), null));
            // ItemsEqual compares by position, so order matters.
            Assert.False(Collection.ItemsEqual(new List<int> { 1, 2 }, new List<int> { 2, 1 }));
            Assert.True(Collection.Equals(new List<string> { "a" }, new List<string> { "a" }));
        }

        [Fact]
        public void EnumStringsUseTheDescriptionElseTheName()
        {
            Assert.Equal("audio/mpeg", Utilities.ToString(Mime.Mp3));
            Assert.Equal("Unknown", Utilities.ToString(Mime.Unknown));
            // Parsing matches the description without case, not the member name.
            Assert.Equal(Mime.Mp3, "Audio/MPEG".ToEnum<Mime>());
            Assert.Throws<ArgumentException>(() => "Mp3".ToEnum<Mime>());
        }

        [Fact]
        public void ValueHelpersFollowTheirFormats()
        {
            Assert.Equal("A [ B ] [ C ]", new Exception("A", new Exception("B", new Exception("C"))).GetExceptionMessage());
            // 30000 / 1001 ≈ 29.97; a plain number is parsed as is.
            Assert.Equal(29.97, "30000/1001".GetFrameRate(), 2);
            Assert.Equal(25.0, "25".GetFrameRate());
            // 1536 / 1024 = 1.5. Below 1024 the size stays in bytes.
            Assert.Equal("1.5 KB", Utilities.FormatSize(1536, 3));
            Assert.Equal("512 B", Utilities.FormatSize(512, 3));
            // IsNumeric checks the value's type, so a numeric string is false.
            Assert.True(Utilities.IsNumeric(3u));
            Assert.False(Utilities.IsNumeric("3"));
            // 3,000,000,000 is above Int32.MaxValue (2,147,483,647) but within UInt32.
            Assert.False(Utilities.IsInt32("3000000000"));
            Assert.True(Utilities.IsUInt32("3000000000"));
        }

        [Fact]
        public void CollectionListenerFollowsItemsAddedAndRemoved()
        {
            var items = new ObservableCollection<Item> { new Item() };
            var heard = new List<object>();
            var listener = new PropertyChangedCollectionListener<Item>(this);
            listener.Handle("Name", (s, e) => heard.Add(s));
            listener.Ignore("Other");
            listener.Register(items);

            var added = new Item();
            items.Add(added);
            var removed = items[0];
            items.RemoveAt(0);
            // After removal the item is no longer heard, and "Other" is ignored, so only the added
            // item's Name change counts.
            removed.Change("Name");
            added.Change("Other");
            added.Change("Name");
            Assert.Equal(new object[] { added }, heard);

            // After Unregister, neither existing nor newly added items are heard.
            listener.Unregister();
            added.Change("Name");
            items.Add(new Item());
            items[1].Change("Name");
            Assert.Single(heard);
        }

        [Fact]
        public void DependenciesSetNamesTheMissingInheritedProperty()
        {
            var target = new Derived();
            var exception = Assert.Throws<DependencyMissingException>(() => InitializationCheck.DependenciesSet(target));
            Assert.Contains("Logger", exception.Message);

            target.SetLogger();
            InitializationCheck.DependenciesSet(target);
        }

        [Fact]
        public void ActionQueueRunsInOrderPastFailuresAndDrainsOnStop()
        {
            var done = new List<int>();
            var queue = new AsyncActionQueue { Name = "test queue" };
            queue.Enqueue(() => done.Add(1));
            // A throwing action does not stop the queue. Actions queued before Start run once it
            // starts.
            queue.Enqueue(() => { throw new InvalidOperationException(); });
            queue.Start();
            queue.Enqueue(() => { Thread.Sleep(100); done.Add(2); });
            queue.Enqueue(() => done.Add(3));
            // Dispose waits for queued actions, so action 2 still runs after its 100 ms sleep.
            queue.Dispose();
            Assert.Equal(new[] { 1, 2, 3 }, done);
        }

        [Fact]
        public void TimerQueueRemovingTheEarliestTaskLeavesTheNextAtItsOwnTime()
        {
            var ran = new List<string>();
            using (var queue = new TimerQueue<string>())
            {
                var early = new TimerTask<string>(DateTime.Now.AddMilliseconds(200), "A", ran.Add);
                queue.Add(early);
                queue.AddTask(DateTime.Now.AddMilliseconds(1500), "B", ran.Add);
                // Removing the earliest task must reschedule the timer for B. A never runs, and B
                // runs only at its own 1500 ms.
                Assert.True(queue.Remove(early));
                Thread.Sleep(500);
                Assert.Empty(ran);
                Thread.Sleep(1500);
                Assert.Equal(new[] { "B" }, ran);
            }
        }

        [Fact]
        public void AttributeManagerKeepsTypedValuesInItsFile()
        {
            var path = Path.Combine(Path.GetTempPath(), "attrtests-" + Guid.NewGuid().ToString("N"), "config.xml");
            try
            {
                // The folder is not created here. The writes create it, and the finally removes
                // it.
                var attributes = new AttributeManager(path, new NullLogger(), null);
                attributes.SetAttribute("Width", 640);
                attributes.SetAttribute("State", DayOfWeek.Friday);

                var reloaded = new AttributeManager(path, new NullLogger(), null);
                Assert.True(reloaded.AttributeExists("Width"));
                Assert.Equal(640, reloaded.GetAttribute("Width", 0));
                Assert.Equal(DayOfWeek.Friday, reloaded.GetAttribute("State", DayOfWeek.Monday));
                Assert.True(reloaded.GetAttribute("Missing", true));
                // A stored value of another type yields the default, not a conversion.
                Assert.Equal(7, reloaded.GetAttribute("State", 7));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }
    }
}
