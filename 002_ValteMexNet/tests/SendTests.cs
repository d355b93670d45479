/*
 * Checks that StatStorage.Write starts the upload tool only once a send is due. The first write
 * starts the send clock, a write is held back while DoNotSendTill lies ahead, and the next write
 * after it passes starts the tool exactly once. The tool runs as its own process, so the test
 * waits for its argument file and then reads it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ValteMex.Net.ApplicationImprovementProgramLibrary.Tests
{
    public class SendTests : TestScope
    {
        // The upload tool's stand-in, referenced by this project, lands beside the library and
        // appends its arguments to this file.
        readonly string startedWith = Path.Combine(Path.GetDirectoryName(typeof(StatStorage).Assembly.Location), "ValteMex.Net.ApplicationImprovementProgramConfig.log");

        [Fact]
        public void AWriteStartsTheUploadToolOnceASendIsDue()
        {
            // A file left by an earlier run would add lines and fail Assert.Single.
            File.Delete(startedWith);
            try
            {
                StatStorage.MicroToolName = "Micro Tool";
                StatStorage.Write("Tool", "First");
                Assert.True(DateTime.Now - Settings.LastSendTime < TimeSpan.FromMinutes(1), "the first write starts the send clock");

                // Fifteen days back exceeds the default fourteen-day SendFrequency, so only
                // DoNotSendTill holds back the "Held" write.
                Settings.LastSendTime = DateTime.Now.AddDays(-15);
                Settings.DoNotSendTill = DateTime.Now.AddDays(1);
                StatStorage.Write("Tool", "Held");

                Settings.DoNotSendTill = DateTime.Now.AddMinutes(-1);
                StatStorage.Write("Tool", "Due");

                Stopwatch waited = Stopwatch.StartNew();
                while (!File.Exists(startedWith) && waited.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(100);
                // The extra half second lets any second start append its line before the lines are
                // counted.
                Thread.Sleep(500);
                string[] starts = File.ReadAllLines(startedWith);
                Assert.Single(starts);
                Assert.Equal(new[] { "SENDLOGFILE", "/mtname:Micro Tool", "/settingskey:" + Settings.SettingsKey }, starts[0].Split('\t'));
            }
            finally
            {
                File.Delete(startedWith);
            }
        }
    }
}
