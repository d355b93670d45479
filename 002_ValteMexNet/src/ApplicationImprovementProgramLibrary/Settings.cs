/*
 * Persists the usage-collection settings as string values under a registry key in
 * HKEY_CURRENT_USER. A default is returned whenever the key cannot be opened, the value is absent
 * or the value fails to parse. Each property opens the key afresh through OpenSettingsKey, reads
 * or writes one value named after a SettingNames member, and closes it again. Failures inside the
 * try blocks are logged at debug level instead of being thrown. Most accessors hold a named mutex
 * while they touch the registry, so processes sharing the key do not interleave reads and writes.
 * The static constructor passes that mutex to MutexHelper.CheckAccessToMutex before any property
 * runs.
 */
using System;
using Microsoft.Win32;
using ValteMex.Common.Utility;
using ValteMex.Logging;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;

namespace ValteMex.Net.ApplicationImprovementProgramLibrary
{
    /// <summary>
    /// Each member's name, taken through ToString, is the registry value name it is stored under,
    /// so renaming a member leaves values already written under the old name unread.
    /// </summary>
    enum SettingNames
    {
        CollectionEnabled,
        DoNotSendTill,
        LastSendTime,
        SendFrequency,
        LastSendResult,
        LastFileSizeCheck,
        UploadURL,
        TestURL,
        MaxFileSize,
    }
    /// <summary>
    /// Stored as the member's number, which the getter parses back through int.TryParse.
    /// </summary>
    public enum SendResultEnum
    {
        /// <summary>
        /// NotSet is what the LastSendResult getter returns when the key can't be opened, the
        /// stored text isn't an integer, or an exception occurs.
        /// </summary>
        NotSet = -1,
        Success = 0,
        Failure = 1,
    }

    public static class Settings
    {
        /// <summary>
        /// This path is relative to HKEY_CURRENT_USER. StatStorage passes the current value to the
        /// sender process as /settingskey, so both sides use the same key.
        /// </summary>
        static string settingsKey = @"SOFTWARE\ValteMex\AppImprovementProgram\Settings";
        public static string SettingsKey
        {
            get { return settingsKey; }
            set { settingsKey = value; }
        }
        static Log _log = new Log();

        /// <summary>
        /// Static field initializers run in textual order, so this must stay above _mtx, whose
        /// initializer reads it.
        /// </summary>
        static string mutexName = "SW_APP_IMP_REGISTRY_MTX";
        public static string MutexName
        {
            get { return mutexName; }
            // This builds a new mutex under the new name and replaces _mtx. The new mutex does not
            // go through CheckAccessToMutex, which only the static constructor calls.
            set
            {
                mutexName = value;
                _mtx = new Mutex(false, mutexName);
            }
        }

        /// <summary>
        /// initiallyOwned is false, so creating the mutex never blocks. Callers take it with
        /// WaitOne and release it in a finally block.
        /// </summary>
        static Mutex _mtx = new Mutex(false, mutexName);


        /// <summary>
        /// This runs once, before first use of any member and after the field initializers, so _mtx
        /// already exists here.
        /// </summary>
        static Settings()
        {
            ValteMex.Net.ApplicationImprovementProgram.MutexHelper.CheckAccessToMutex(_mtx);
        }

        /// <summary>
        /// DeleteValue without the throwOnMissing flag throws when the value is absent. That case,
        /// like any other failure, only reaches the debug log.
        /// </summary>
        internal static void DeleteRegistryValue(SettingNames keyToDelete)
        {
            try
            {
                using (RegistryKey key = OpenSettingsKey())
                {
                    key.DeleteValue(keyToDelete.ToString());
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                _log.Debug("Unable to open delete value: " + keyToDelete.ToString() + "'\r\n" + ex.ToString());
            }
        }

        /// <summary>
        /// CreateSubKey opens the key for writing, or creates it when it is missing. On failure
        /// this logs and returns null, which is why every caller checks for null before using the
        /// key.
        /// </summary>
        static RegistryKey OpenSettingsKey()
        {
            try
            {
                return Registry.CurrentUser.CreateSubKey(SettingsKey);
            }
            catch (Exception ex)
            {
                _log.Debug("Unable to open registry key 'CurrentUser\\" + SettingsKey + "'\r\n" + ex.ToString());
            }
            return null;
        }

        public static long MaxFileSize
        {
            get
            {
                // 104857600 bytes is 100 × 1024 × 1024. It serves both as the registry default and
                // as the fallback when the stored value isn't a valid long.
                long maxFileSize = 104857600; // 100 MB
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return maxFileSize;
                        // GetValue substitutes the default when the value is missing. A stored
                        // "abc" fails long.TryParse and falls through to the 100 MB default.
                        string keyValue = key.GetValue(SettingNames.MaxFileSize.ToString(), maxFileSize).ToString();
                        key.Close();
                        long value = 0;
                        if (long.TryParse(keyValue, out value))
                            return value;
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.MaxFileSize.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }

                return maxFileSize;
            }
        }

        public static string UploadURL
        {
            get
            {
                // The built-in address is returned when the key can't be opened, the value is
                // absent or reading fails. This getter and TestURL read without waiting on _mtx.
                string uploadUrl = @"https://telemetry.example/ApplicationImprovementProgram/default.ashx";
                try
                {
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return uploadUrl;
                        uploadUrl = key.GetValue(SettingNames.UploadURL.ToString(), uploadUrl).ToString();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.UploadURL.ToString() + "\r\n" + ex.ToString());
                }
                return uploadUrl;
            }
        }

        public static string TestURL
        {
            get
            {
                // Same fallback rules as UploadURL, with its own built-in address.
                string testUrl = @"https://telemetry.example/ApplicationImprovementProgram/Test.ashx";
                try
                {
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return testUrl;
                        testUrl = key.GetValue(SettingNames.TestURL.ToString(), testUrl).ToString();
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.TestURL.ToString() + "\r\n" + ex.ToString());
                }
                return testUrl;
            }
        }


        public static bool CollectionEnabled
        {
            get
            {
                // -1 is the 'on' encoding. It stays -1 only if an exception occurs before
                // int.TryParse, and then the fallback below reports true.
                int on = -1;
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        // A key that cannot be opened means collection is reported as off.
                        if (key == null)
                            return false;
                        // A missing value defaults to -1, so a user with no stored setting counts
                        // as enabled. Any integer other than 0 means on.
                        string value = key.GetValue(SettingNames.CollectionEnabled.ToString(), -1).ToString();
                        key.Close();
                        if (int.TryParse(value, out on))
                        {
                            return (on == 0) ? false : true;
                        }   
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.CollectionEnabled.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }

                // This is reached when parsing fails, since int.TryParse then leaves on at 0 and
                // the result is false. It is also reached after an exception before parsing, where
                // on is still -1 and the result is true.
                return (on == 0) ? false : true;
            }
            set
            {
                try
                {
                    _mtx.WaitOne();
                    // On is stored as the string "-1" and off as "0", matching what the getter
                    // treats as enabled and disabled.
                    int on = (value == true) ? -1 : 0;
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return;
                        key.SetValue(SettingNames.CollectionEnabled.ToString(), on.ToString());
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to set value " + SettingNames.CollectionEnabled.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
            }
        }

        public static TimeSpan SendFrequency
        {
            get
            {
                // Fourteen days is the default. TimeSpan.ToString writes it as "14.00:00:00", the
                // same text form the setter stores. Stored text that TimeSpan.TryParse rejects
                // also falls back to this value.
                TimeSpan ts = TimeSpan.FromDays(14);
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return ts;
                        string value = key.GetValue(SettingNames.SendFrequency.ToString(), ts.ToString()).ToString();
                        key.Close();
                        TimeSpan tsRet = new TimeSpan(0);
                        if (TimeSpan.TryParse(value, out tsRet))
                        {
                            return tsRet;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.SendFrequency.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }

                return ts;
            }
            set
            {
                try
                {
                    // Values under one day, negative ones included, are raised to exactly one day
                    // before the mutex is taken. For example, 6 hours is stored as "1.00:00:00".
                    if (value.TotalDays < 1)
                        value = TimeSpan.FromDays(1);
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return;
                        key.SetValue(SettingNames.SendFrequency.ToString(), value.ToString());
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to set value " + SettingNames.SendFrequency.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
            }
        }

        public static DateTime LastSendTime
        {
            get
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return DateTime.MinValue;
                        // A missing value reads as "0". Any text DateTime.TryParse rejects gives
                        // DateTime.MinValue, which StatStorage treats as no send recorded yet.
                        string value = key.GetValue(SettingNames.LastSendTime.ToString(), 0).ToString();
                        key.Close();
                        DateTime dt = new DateTime();
                        // Parsing uses the current culture, matching the setter's
                        // value.ToString(). Text written under one regional date format may not
                        // parse under another, and then MinValue is returned.
                        if (DateTime.TryParse(value, out dt))
                        {
                            return dt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.LastSendTime.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
                return DateTime.MinValue;
            }
            set
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return;
                        // The value is stored as text in the current culture's default date-time
                        // format, not in a round-trip form.
                        key.SetValue(SettingNames.LastSendTime.ToString(), value.ToString());
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to set value " + SettingNames.LastSendTime.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Storage and parsing work the same way as LastSendTime. When unset, MinValue counts as
        /// already passed in StatStorage's send check, so nothing is held back.
        /// </summary>
        public static DateTime DoNotSendTill
        {
            get
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return DateTime.MinValue;
                        string value = key.GetValue(SettingNames.DoNotSendTill.ToString(), 0).ToString();
                        key.Close();
                        DateTime dt = new DateTime();
                        if (DateTime.TryParse(value, out dt))
                        {
                            return dt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.DoNotSendTill.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
                return DateTime.MinValue;
            }
            set
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return;
                        key.SetValue(SettingNames.DoNotSendTill.ToString(), value.ToString());
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to set value " + SettingNames.DoNotSendTill.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
            }
        }

        public static SendResultEnum LastSendResult
        {
            get
            {
                int eVal = -1;
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return SendResultEnum.NotSet;
                        // A missing value reads as "0", which passes int.TryParse and is handed to
                        // EnumHelper.ParseEnum as the text "0".
                        string value = key.GetValue(SettingNames.LastSendResult.ToString(), 0).ToString();
                        key.Close();
                        if (int.TryParse(value, out eVal))
                            return EnumHelper.ParseEnum<SendResultEnum>(eVal.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.LastSendResult.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
                return SendResultEnum.NotSet;
            }
            set
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return;
                        // The numeric value is stored, so Failure becomes "1", matching the
                        // integer round trip the getter performs.
                        key.SetValue(SettingNames.LastSendResult.ToString(), ((int)value).ToString());
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to set value " + SettingNames.LastSendResult.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// StatStorage.CheckFileSize writes this each time it runs. StatStorage.WriteLineToFile
        /// compares it plus 10 minutes with now to decide whether to check again, so an unset
        /// MinValue makes the first write check at once.
        /// </summary>
        public static DateTime LastFileSizeCheck
        {
            get
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return DateTime.MinValue;
                        string value = key.GetValue(SettingNames.LastFileSizeCheck.ToString(), 0).ToString();
                        key.Close();
                        DateTime dt = new DateTime();
                        if (DateTime.TryParse(value, out dt))
                        {
                            return dt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to get value " + SettingNames.LastFileSizeCheck.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
                return DateTime.MinValue;
            }
            set
            {
                try
                {
                    _mtx.WaitOne();
                    using (RegistryKey key = OpenSettingsKey())
                    {
                        if (key == null)
                            return;
                        key.SetValue(SettingNames.LastFileSizeCheck.ToString(), value.ToString());
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Debug("Unable to set value " + SettingNames.LastFileSizeCheck.ToString() + "\r\n" + ex.ToString());
                }
                finally
                {
                    _mtx.ReleaseMutex();
                }
            }
        }
    }
}
