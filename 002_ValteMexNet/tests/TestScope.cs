/*
 * Isolates tests that share static state. Each test instance points Settings at its own key under
 * HKCU\SOFTWARE and StatStorage at its own folder name. That name is used under both
 * LocalApplicationData and CommonApplicationData, and Dispose deletes the key and both folders.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ValteMex.Net.ApplicationImprovementProgramLibrary.Tests
{
    /// <summary>
    /// Parallel tests would overwrite each other's static key and folder, so this collection runs
    /// one at a time.
    /// </summary>
    [CollectionDefinition("Static settings", DisableParallelization = true)]
    public class StaticSettingsCollection
    {
    }

    /// <summary>
    /// Settings and StatStorage are static: each test gets a settings key and a log folder of its
    /// own, and removes them when it ends.
    /// </summary>
    [Collection("Static settings")]
    public abstract class TestScope : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form gives 32 hex digits with no hyphens, so every instance gets a
        /// distinct name.
        /// </summary>
        readonly string folder = "ValteMexTests" + Guid.NewGuid().ToString("N");

        protected TestScope()
        {
            Settings.SettingsKey = @"SOFTWARE\" + folder;
            StatStorage.ApplicationFolder = folder;
        }

        protected string UserLog
        {
            get { return LogPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        protected string ServiceLog
        {
            get { return LogPath(Environment.SpecialFolder.CommonApplicationData); }
        }

        string LogPath(Environment.SpecialFolder root)
        {
            return Path.Combine(Environment.GetFolderPath(root), folder, "SWUsageStats.log");
        }

        /// <summary>
        /// Writes straight to the registry, bypassing the Settings setters, as a value stored by
        /// some other means would.
        /// </summary>
        protected void SetStoredValue(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Settings.SettingsKey))
            {
                key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            StatStorage.IsMicroTool = false;
            StatStorage.MicroToolName = string.Empty;
            // Passing false keeps cleanup from throwing when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(Settings.SettingsKey, false);
            foreach (string log in new[] { UserLog, ServiceLog })
            {
                if (Directory.Exists(Path.GetDirectoryName(log)))
                    Directory.Delete(Path.GetDirectoryName(log), true);
            }
        }
    }
}
