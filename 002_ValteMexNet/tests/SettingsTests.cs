/*
 * Checks that Settings reads back values written through its setters under the per-test key, and
 * that a value stored straight in the registry replaces the built-in default.
 */
using System;
using Xunit;

namespace ValteMex.Net.ApplicationImprovementProgramLibrary.Tests
{
    public class SettingsTests : TestScope
    {
        [Fact]
        public void SettingsKeepWhatIsSetUnderTheSettingsKey()
        {
            // A fixed time with whole seconds keeps the equality checks below exact.
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5);
            Settings.CollectionEnabled = false;
            Settings.SendFrequency = TimeSpan.FromDays(3);
            Settings.LastSendTime = time;
            Settings.DoNotSendTill = time.AddDays(1);
            Settings.LastFileSizeCheck = time.AddDays(2);
            Settings.LastSendResult = SendResultEnum.Failure;

            Assert.False(Settings.CollectionEnabled);
            Assert.Equal(TimeSpan.FromDays(3), Settings.SendFrequency);
            Assert.Equal(time, Settings.LastSendTime);
            Assert.Equal(time.AddDays(1), Settings.DoNotSendTill);
            Assert.Equal(time.AddDays(2), Settings.LastFileSizeCheck);
            Assert.Equal(SendResultEnum.Failure, Settings.LastSendResult);

            Settings.CollectionEnabled = true;
            Settings.SendFrequency = TimeSpan.FromHours(6);
            Assert.True(Settings.CollectionEnabled);
            // The test expects a SendFrequency under one day, such as six hours, to read back as
            // one day.
            Assert.Equal(TimeSpan.FromDays(1), Settings.SendFrequency);
        }

        [Fact]
        public void StoredValuesOverrideTheDefaults()
        {
            // TestScope has just created a fresh settings key with nothing stored in it, so these
            // are the defaults.
            Assert.True(Settings.CollectionEnabled);
            Assert.Equal(TimeSpan.FromDays(14), Settings.SendFrequency);
            Assert.Equal(DateTime.MinValue, Settings.LastSendTime);
            Assert.Equal(SendResultEnum.Success, Settings.LastSendResult);
            Assert.Equal(104857600, Settings.MaxFileSize);
            Assert.Equal("https://telemetry.example/ApplicationImprovementProgram/default.ashx", Settings.UploadURL);
            Assert.Equal("https://telemetry.example/ApplicationImprovementProgram/Test.ashx", Settings.TestURL);

            // Values are stored as registry strings; MaxFileSize must still come back as the
            // number 2048.
            SetStoredValue("MaxFileSize", "2048");
            SetStoredValue("UploadURL", "http://localhost/upload");
            SetStoredValue("TestURL", "http://localhost/test");
            Assert.Equal(2048, Settings.MaxFileSize);
            Assert.Equal("http://localhost/upload", Settings.UploadURL);
            Assert.Equal("http://localhost/test", Settings.TestURL);
        }
    }
}
