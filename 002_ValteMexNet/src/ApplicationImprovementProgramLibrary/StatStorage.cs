/*
 * Appends usage events as tab-separated lines to a per-user log file, or, for the service, to one
 * under common application data. Events are written only while Settings.CollectionEnabled is on
 * and, in micro-tool mode, only for that tool's application name. Each line holds a round-trip
 * timestamp, the application name, the event, an optional value and a country code worked out once
 * in the static constructor. After each per-user write, WriteLineToFile trims an oversized file
 * through CheckFileSize and, once the send interval stored in Settings has passed, launches a
 * companion executable. CopyLogFile snapshots the log into a temporary file, and ClearLogBytes
 * drops a given number of leading bytes. A named mutex, separate from the one in Settings,
 * serializes file changes across processes; it is re-entrant for its owning thread, which the
 * nested acquisitions through WriteFormattedText depend on.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using ValteMex.Logging;
using Microsoft.Win32;

namespace ValteMex.Net.ApplicationImprovementProgramLibrary
{
    /// <summary>
    /// The fixed GUID is the COM identity of this interface, and COM clients bound to it stop
    /// working if it changes.
    /// </summary>
    [System.Runtime.InteropServices.Guid("A50D6E74-4461-4a7b-9CD8-DAF4BE7F945C")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IStatStorage
    {
        void Write(string appName, string evnt);
    }

    /// <summary>
    /// COM callers cannot call static members, so this instance wrapper lets them reach
    /// StatStorage.Write(string, string), including its enabled and micro-tool checks.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("824E0349-C443-4198-B199-37B915AA83B3")]
    public class StatStorageWrapper : IStatStorage
    {
        public void Write(string appName, string evnt)
        {
            StatStorage.Write(appName, evnt);
        }
    }

    public static class StatStorage
    {
        /// <summary>
        /// GetPath joins this name onto ApplicationFolder under the chosen special folder.
        /// </summary>
        private const string FILENAME = "SWUsageStats.log";
        /// <summary>
        /// TrySendFile looks for this executable in the same directory as this assembly.
        /// </summary>
        private const string APP_NAME = "ValteMex.Net.ApplicationImprovementProgramConfig.exe";

        static Log _log = new Log();

        /// <summary>
        /// GetPath trims leading and trailing separators before calling Path.Combine, so a value
        /// set here may carry them or not.
        /// </summary>
        static string applicationFolder = Path.DirectorySeparatorChar + "ValteMex" + Path.DirectorySeparatorChar;
        public static string ApplicationFolder
        {
            get { return applicationFolder; }
            set { applicationFolder = value; }
        }

        /// <summary>
        /// This mutex is distinct from the Settings registry mutex, so file locking and registry
        /// locking are independent. It must stay above _mtx because static initializers run in
        /// textual order.
        /// </summary>
        static string mutexName = "SW_APP_IMPROV_PROGRAM_FILE_MTX";
        public static string MutexName
        {
            get { return mutexName; }
            // This replaces _mtx without running CheckAccessToMutex on the new mutex.
            set
            {
                mutexName = value;
                _mtx = new Mutex(false, mutexName);
            }
        }

        /// <summary>
        /// When IsMicroTool is true, this is compared with appName, ignoring case. It is also
        /// passed to the sender process as /mtname.
        /// </summary>
        static string microToolName = string.Empty;
        public static string MicroToolName
        {
            get { return microToolName; }
            set { microToolName = value; }
        }

        /// <summary>
        /// When true, CheckMicroToolName drops every event whose appName differs from
        /// MicroToolName.
        /// </summary>
        static bool isMicroTool = false;
        public static bool IsMicroTool
        {
            get { return isMicroTool; }
            set { isMicroTool = value; }
        }

        static Mutex _mtx = new Mutex(false, mutexName);

        /// <summary>
        /// Any exception here is swallowed, so CountryCode can stay null. Every line then ends with
        /// an empty '-loc:' field.
        /// </summary>
        static StatStorage()
        {
            try
            {
                ValteMex.Net.ApplicationImprovementProgram.MutexHelper.CheckAccessToMutex(_mtx);

                string country = string.Empty;
                using (RegistryKey geoKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo"))
                {
                    if (geoKey != null)
                    {
                        // The user's 'Nation' value is preferred. When the key or value is missing
                        // or empty, the GeoId of RegionInfo.CurrentRegion is used instead.
                        object countryObject = geoKey.GetValue("Nation");
                        if (countryObject != null)
                            country = countryObject.ToString();
                    }
                }

                if (string.IsNullOrEmpty(country))
                    country = RegionInfo.CurrentRegion.GeoId.ToString();
                CountryCode = country;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Write overloads that take this type log these member names through ToString.
        /// </summary>
        public enum CommonAppEvents
        {
            Start,
            StartWithArgs,
            End,
            Loading,
            LoadingComplete,
            LoadGadget,
            LoadTab,
            DeviceCountAtStart,
            DeviceCountAtEnd,
            DevicesImportedCount,
            CustomProperties,
            DeviceTreeFilters,
            DeviceTreeClickForMore,
            DeviceTreeSeeAll,
            GadgetPolledItemsCount,
            StartGadgetWithContext,
            ToolUsage,
            RememberedInterfaces,
            Version,
        }

        /// <summary>
        /// Builds a diagnostic listing of special-folder names and their resolved paths, framed by
        /// lines of asterisks. It reads and writes no log state.
        /// </summary>
        internal static string ShowAllSpecialPaths()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("************************************************************************");
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Desktop.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Programs.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Personal.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Personal.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Favorites.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Favorites));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Startup.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Recent.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Recent));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.SendTo.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.SendTo));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.StartMenu.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.MyMusic.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.DesktopDirectory.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.MyComputer.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.MyComputer));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Templates.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Templates));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.ApplicationData.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.LocalApplicationData.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.InternetCache.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.Cookies.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.Cookies));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.History.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.History));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.CommonApplicationData.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.System.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.System));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.ProgramFiles.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.MyPictures.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            sb.AppendFormat("{0} = {1}\r\n", Environment.SpecialFolder.CommonProgramFiles.ToString(), Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
            sb.AppendLine("************************************************************************");

            return sb.ToString();
        }

        internal static string GetLogFileAbsolutePath()
        {
            return GetPath(false);
        }

        internal static string GetLogFileAbsolutePathForService()
        {
            return GetPath(true);
        }

        /// <summary>
        /// forService selects CommonApplicationData, which all users share, instead of the per-user
        /// LocalApplicationData. The separators are trimmed because Path.Combine discards the first
        /// part when the second is rooted, as '\ValteMex\' would be.
        /// </summary>
        private static string GetPath(bool forService)
        {
            string path = (forService ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

            // make sure everything is actually there, sometimes these don't work correctly on vista boxes. 
            // otherwise we end up losing the data
            path = Path.Combine(path, ApplicationFolder.Trim(Path.DirectorySeparatorChar));
            path = Path.Combine(path, FILENAME.Trim(Path.DirectorySeparatorChar));
            // Creating the folder here lets File.AppendAllText succeed on the first write. If
            // creation fails, the empty path returned makes the later append throw, and the
            // callers swallow that.
            try
            {
                string fileFolder = Path.GetDirectoryName(path);
                if (!Directory.Exists(fileFolder))
                    Directory.CreateDirectory(fileFolder);
            }
            catch (Exception)
            {
                path = string.Empty;
            }

            return path;
        }

        /// <summary>
        /// This checks only the per-user log, not the service log.
        /// </summary>
        public static bool LogFileExists()
        {
            return File.Exists(GetLogFileAbsolutePath());
        }

        /// <summary>
        /// The static constructor sets this once.
        /// </summary>
        public static string CountryCode { get; private set; }

        /// <summary>
        /// The service variant applies the same gates and line format as Write(string, string), but
        /// it appends to the common-data log and never starts a send.
        /// </summary>
        public static void WriteFromService(string appName, string evnt)
        {
            if (Settings.CollectionEnabled == false)
                return;

            if (CheckMicroToolName(appName) == false)
                return;

            string now = DateTime.Now.ToString("O");
            WriteLineToFileForService(string.Format("{0}\t{1}\t{2}\t-loc:{3}\r\n", now, appName, evnt, CountryCode));
        }

        /// <summary>
        /// The gates run here and again inside Write(string, string), so Settings is read twice per
        /// event, and both checks must pass for a line to be written.
        /// </summary>
        public static void Write(string appName, StatStorage.CommonAppEvents evnt)
        {
            if (Settings.CollectionEnabled == false)
                return;

            if (CheckMicroToolName(appName) == false)
                return;

            Write(appName, evnt.ToString());
        }

        public static void Write(string appName, StatStorage.CommonAppEvents evnt, object extra)
        {
            if (Settings.CollectionEnabled == false)
                return;

            if (CheckMicroToolName(appName) == false)
                return;

            Write(appName, evnt.ToString(), extra);
        }

        public static void Write(string appName, string evnt)
        {
            if (Settings.CollectionEnabled == false)
                return;

            if (CheckMicroToolName(appName) == false)
                return;

            // Format 'O' gives a round-trip timestamp with fractional seconds and offset that does
            // not depend on the culture. Fields are tab-separated so a reader can split each line
            // on '\t'.
            string now = DateTime.Now.ToString("O");
            WriteLineToFile(string.Format("{0}\t{1}\t{2}\t-loc:{3}\r\n", now, appName, evnt, CountryCode));
        }

        public static void Write(string appName, string evnt, object value)
        {
            if (Settings.CollectionEnabled == false)
                return;

            if (CheckMicroToolName(appName) == false)
                return;

            string now = DateTime.Now.ToString("O");
            // Invariant culture keeps numbers the same across locales, so 1.5 is written as "1.5"
            // rather than "1,5". A null value becomes an empty field.
            WriteLineToFile(string.Format("{0}\t{1}\t{2}\t{3}\t-loc:{4}\r\n", now, appName, evnt, Convert.ToString(value, CultureInfo.InvariantCulture), CountryCode));
        }

        // this is only called from the service application so there is no need to check if it is enabled, the main EXE should have dont that
        static void WriteLineToFileForService(string line)
        {
            try
            {
                // Here the size check runs on every call, with no 10-minute gate. It runs before
                // the mutex is taken because CheckFileSize takes the mutex itself.
                CheckFileSize(true);
                _mtx.WaitOne();
                File.AppendAllText(GetLogFileAbsolutePathForService(), line);
            }
            catch (Exception)
            {
            }
            finally
            {
                _mtx.ReleaseMutex();
            }
        }

        static void WriteLineToFile(string line)
        {
            try
            {
                // The size is checked at most once per 10 minutes. With the last check at 10:00, a
                // write at 10:05 skips it and one at 10:11 runs it.
                if (Settings.LastFileSizeCheck.AddMinutes(10) < DateTime.Now)
                {
                    CheckFileSize();
                }

                // The mutex is taken only after the size check because CheckFileSize takes and
                // releases it on its own.
                _mtx.WaitOne();
                File.AppendAllText(GetLogFileAbsolutePath(), line);
            }
            catch (Exception)
            {
            }
            finally
            {
                _mtx.ReleaseMutex();
            }

            // With no send recorded, the clock starts now, so the first upload waits a full
            // SendFrequency instead of starting at once.
            if(Settings.LastSendTime == DateTime.MinValue)
            {
                Settings.LastSendTime = DateTime.Now;
                return;
            }

            // Both conditions must hold. DoNotSendTill must have passed (MinValue always has), and
            // the interval must have elapsed. With the default 14 days, a last send 15 days ago
            // starts a send, while one 13 days ago does nothing. This runs after every per-user
            // write, whether or not the append succeeded.
            if (Settings.DoNotSendTill < DateTime.Now && Settings.LastSendTime + Settings.SendFrequency < DateTime.Now)
            {
                TrySendFile();
            }
        }

        private static void TrySendFile()
        {
            // The sender is looked for beside this assembly's file, not in the current directory.
            // If it is absent nothing happens, and the same check runs again on the next write.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

            if (File.Exists(directory + APP_NAME))
            {
                // MicroToolName and the settings key are passed so the sender uses the same tool
                // filter and registry location. QuoteArgument quotes both.
                Process.Start(directory + APP_NAME, string.Format("SENDLOGFILE /mtname:{0} /settingskey:{1}", QuoteArgument(microToolName), QuoteArgument(Settings.SettingsKey)));
            }
        }

        /// <summary>
        /// Wraps a value in double quotes using the Windows command-line convention. Backslashes
        /// are literal unless they come before a quote: a run of n before an embedded quote becomes
        /// 2n+1, and a trailing run is doubled so it can't escape the closing quote. For example,
        /// a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\') { backslashes++; continue; }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// This takes the file mutex and then calls WriteLineToFile, which takes it again; a Mutex
        /// is re-entrant for its owning thread, and each WaitOne has its own ReleaseMutex. The text
        /// goes through the full per-user path, including the size check and the send check.
        /// </summary>
        static void WriteFormattedText(string text)
        {
            try
            {
                _mtx.WaitOne();
                WriteLineToFile(text);
            }
            catch (Exception)
            {

            }
            finally
            {
                _mtx.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes the first byteCount bytes of the per-user log and keeps the rest, deleting the
        /// file when byteCount equals its length. For example, with a 1000-byte file and byteCount
        /// 600, the last 400 bytes are read, the file is deleted, and those bytes are decoded as
        /// UTF-8 and appended to a new file.
        /// </summary>
        public static void ClearLogBytes(long byteCount)
        {
            string path = GetLogFileAbsolutePath();
            if (!File.Exists(path))
                return;
            try
            {
                _mtx.WaitOne();
                FileInfo file = new FileInfo(GetLogFileAbsolutePath());
                long iSizeInBytes = file.Length;
                if (iSizeInBytes == byteCount)
                {
                    //file uploaded already, delete it
                    File.Delete(path);
                    return;
                }

                // A byteCount larger than the file makes this negative, so the array allocation
                // throws. The exception is swallowed and the file is left as it was.
                int iBytesToCopy = (int)(iSizeInBytes - byteCount);
                byte[] data = new byte[iBytesToCopy];
                using (FileStream fs = File.OpenRead(path))
                {
                    int toRead = iBytesToCopy;
                    int read = 0;
                    // Seeking backwards from the end by the kept length lands exactly on the first
                    // byte to keep.
                    fs.Seek(iBytesToCopy * -1, SeekOrigin.End);
                    // Read may return fewer bytes than requested, so reading continues at the
                    // offset already filled.
                    while (toRead > 0)
                    {
                        int count = fs.Read(data, read, toRead);
                        if (count == toRead)//we read enough
                            break;
                        read += count;
                        toRead -= count;
                    }
                    fs.Close();
                }
                // The file is deleted first so that the append in WriteLineToFile recreates it
                // holding only the kept text.
                File.Delete(path);


                string sContent = Encoding.UTF8.GetString(data);

                if (!string.IsNullOrEmpty(sContent))
                {
                    // The mutex is still held here, and WriteFormattedText acquires it again on
                    // the same thread.
                    WriteFormattedText(sContent);
                }
            }
            catch(Exception)
            {
            	
            }
            finally
            {
                _mtx.ReleaseMutex();
            }
            return;
        }

        /// <summary>
        /// Returns the path of a temporary copy of the per-user log, or an empty string when there
        /// is no log or any step fails. Service-written events are first appended to the per-user
        /// log and the service log is deleted, so the copy includes them. This merge happens only
        /// when the per-user log already exists.
        /// </summary>
        public static string CopyLogFile()
        {
            string path = GetLogFileAbsolutePath();
            if (!File.Exists(path))
                return string.Empty;

            string copy = string.Empty;

            try
            {
                _mtx.WaitOne();
                copy = Path.GetTempFileName();

                // first, transfer any logs from the service over...
                string serviceLog = GetLogFileAbsolutePathForService();
                if (File.Exists(serviceLog))
                {
                    string log = File.ReadAllText(serviceLog);
                    WriteFormattedText(log);
                    File.Delete(serviceLog);
                }

                // GetTempFileName creates an empty file, and File.Copy without overwrite refuses
                // an existing target, so that file is deleted first.
                File.Delete(copy);
                File.Copy(path, copy);
            }
            catch (Exception)
            {
                copy = string.Empty;
            }
            finally
            {
                _mtx.ReleaseMutex();
            }

            return copy;
        }

        static void CheckFileSize()
        {
            CheckFileSize(false);
        }

        /// <summary>
        /// The check time is recorded before anything else, so the 10-minute window restarts even
        /// when the file is missing or an error follows. The size is compared in bytes with
        /// Settings.MaxFileSize.
        /// </summary>
        static void CheckFileSize(bool forService)
        {
            try
            {
                Settings.LastFileSizeCheck = DateTime.Now;

                string path = (forService ? GetLogFileAbsolutePathForService() : GetLogFileAbsolutePath());
                if (!File.Exists(path))
                    return;

                FileInfo fi = new FileInfo(path);
                string fileContents = string.Empty;
                long currentSize = 0;
                if (fi != null)
                {
                    currentSize = fi.Length;
                }
                long maxFileSize = Settings.MaxFileSize;

                if (currentSize > maxFileSize)
                {
                    try
                    {
                        _mtx.WaitOne();

                        using (StreamReader sr = File.OpenText(path))
                        {
                            fileContents = sr.ReadToEnd();
                            sr.Close();
                        }

                        // This keeps the second half by characters, then drops everything up to
                        // the first '\r' plus the character after it, so the file restarts at a
                        // line boundary. For example, "aaa\r\nbbb\r\nccc\r\n" (15 characters) is
                        // cut at index 7 to "b\r\nccc\r\n", and then to "ccc\r\n".
                        fileContents = fileContents.Substring(fileContents.Length / 2);
                        fileContents = fileContents.Substring(fileContents.IndexOf('\r') + 2);
                        // Deleting and then appending makes a fresh file that holds only the kept
                        // text.
                        File.Delete(path);
                        using (StreamWriter sw = File.AppendText(path))
                        {
                            sw.Write(fileContents);
                            sw.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Debug("Error rewriting log file: " + ex.ToString());
                    }
                    finally
                    {
                        _mtx.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Debug("Error Checking filesize: " + ex.ToString());
            }
        }

        /// <summary>
        /// Without micro-tool mode every appName passes. In micro-tool mode, only an appName equal
        /// to MicroToolName, ignoring case, passes.
        /// </summary>
        private static bool CheckMicroToolName(string appName)
        {
            if(isMicroTool)
            {
                return appName.Equals(microToolName, StringComparison.InvariantCultureIgnoreCase);
            }
            return true;
        }
    }
}
