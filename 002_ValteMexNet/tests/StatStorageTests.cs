/*
 * Checks the log-writing side of StatStorage. Each write appends a tab-separated line of
 * timestamp, tool, event, an optional value and a "-loc:" field. These tests also cover the
 * collection and micro-tool filters, the COM wrapper, the separate service log, trimming an
 * oversized log, and copying and clearing sent bytes.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace ValteMex.Net.ApplicationImprovementProgramLibrary.Tests
{
    public class StatStorageTests : TestScope
    {
        string[] Fields(string line)
        {
            return line.Split('\t');
        }

        [Fact]
        public void WriteAppendsTabSeparatedLinesToTheUserLog()
        {
            StatStorage.Write("Tool", "Opened");
            StatStorage.Write("Tool", StatStorage.CommonAppEvents.Start);
            StatStorage.Write("Tool", "Rows", 1.5);

            string[] lines = File.ReadAllLines(UserLog);
            Assert.Equal(3, lines.Length);
            string[] first = Fields(lines[0]);
            DateTime time;
            // The first field must parse as a round-trip ("O") timestamp.
            Assert.True(DateTime.TryParseExact(first[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time));
            Assert.Equal(new[] { "Tool", "Opened" }, new[] { first[1], first[2] });
            Assert.StartsWith("-loc:", first[3]);
            Assert.Equal("Start", Fields(lines[1])[2]);
            // With a value, the value is the fourth field and "-loc:" moves to the fifth.
            Assert.Equal(new[] { "Rows", "1.5" }, new[] { Fields(lines[2])[2], Fields(lines[2])[3] });
            Assert.StartsWith("-loc:", Fields(lines[2])[4]);
        }

        [Fact]
        public void WriteRecordsNothingWhileCollectionIsOffAndOnlyTheMicroToolWhenSet()
        {
            // With collection off, no call creates either the user or the service log.
            Settings.CollectionEnabled = false;
            StatStorage.Write("Tool", "Opened");
            StatStorage.Write("Tool", StatStorage.CommonAppEvents.Start);
            StatStorage.Write("Tool", "Rows", 1);
            StatStorage.WriteFromService("Service", "Started");
            Assert.False(StatStorage.LogFileExists());
            Assert.False(File.Exists(ServiceLog));

            Settings.CollectionEnabled = true;
            StatStorage.IsMicroTool = true;
            StatStorage.MicroToolName = "MicroTool";
            StatStorage.Write("OtherTool", "Opened");
            // Only the write whose tool name matches MicroToolName, here ignoring case, is kept,
            // and the line keeps the name as it was passed.
            StatStorage.Write("microtool", "Opened");

            string[] lines = File.ReadAllLines(UserLog);
            Assert.Single(lines);
            Assert.Equal("microtool", Fields(lines[0])[1]);
        }

        [Fact]
        public void ComWrapperRecordsLikeWrite()
        {
            IStatStorage storage = new StatStorageWrapper();
            storage.Write("ComTool", "Opened");

            Assert.Equal("ComTool", Fields(File.ReadAllLines(UserLog)[0])[1]);
        }

        [Fact]
        public void WriteFromServiceAppendsToTheServiceLog()
        {
            StatStorage.WriteFromService("Service", "Started");

            string[] line = Fields(File.ReadAllLines(ServiceLog)[0]);
            Assert.Equal(new[] { "Service", "Started" }, new[] { line[1], line[2] });
            // Service writes go only to the common-data log and leave the user log absent.
            Assert.False(StatStorage.LogFileExists());
        }

        [Fact]
        public void AWriteTrimsAnOversizedLogToItsLaterHalfAtMostOnceInTenMinutes()
        {
            // A 300-byte limit is passed by ten lines, yet all ten stay, because a size check is
            // skipped while LastFileSizeCheck is under ten minutes old.
            SetStoredValue("MaxFileSize", "300");
            for (int i = 0; i < 10; i++)
                StatStorage.Write("Tool", "Event" + i);
            long before = new FileInfo(UserLog).Length;
            Assert.Equal(10, File.ReadAllLines(UserLog).Length);

            Settings.LastFileSizeCheck = DateTime.Now.AddMinutes(-11);
            StatStorage.Write("Tool", "Last");

            string[] lines = File.ReadAllLines(UserLog);
            Assert.True(new FileInfo(UserLog).Length < before);
            // Four fields on every line shows the trim cut at a line boundary.
            Assert.All(lines, line => Assert.Equal(4, Fields(line).Length));
            Assert.Equal("Event9", Fields(lines[lines.Length - 2])[2]);
            Assert.Equal("Last", Fields(lines[lines.Length - 1])[2]);
        }

        [Fact]
        public void CopyLogFileFoldsInTheServiceLogAndClearLogBytesDropsWhatWasSent()
        {
            // With no log at all, CopyLogFile returns an empty string.
            Assert.Equal(string.Empty, StatStorage.CopyLogFile());
            StatStorage.Write("Tool", "Opened");
            StatStorage.WriteFromService("Service", "Started");
            Assert.True(StatStorage.LogFileExists());

            string copy = StatStorage.CopyLogFile();
            string[] copied = File.ReadAllLines(copy);
            File.Delete(copy);
            Assert.Equal(new[] { "Opened", "Started" }, new[] { Fields(copied[0])[2], Fields(copied[1])[2] });
            // Once folded into the copy, the service log file is gone.
            Assert.False(File.Exists(ServiceLog));

            StatStorage.Write("Tool", "Closed");
            // The first copied line plus its two-byte CR LF ending drops just "Opened". "Started"
            // now sits in the user log, ahead of the newer "Closed".
            StatStorage.ClearLogBytes(copied[0].Length + 2);
            string[] kept = File.ReadAllLines(UserLog);
            Assert.Equal(new[] { "Started", "Closed" }, new[] { Fields(kept[0])[2], Fields(kept[1])[2] });

            // Clearing as many bytes as the file holds removes the log entirely.
            StatStorage.ClearLogBytes(new FileInfo(UserLog).Length);
            Assert.False(StatStorage.LogFileExists());
        }
    }
}
