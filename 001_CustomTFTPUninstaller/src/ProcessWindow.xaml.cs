/*
 * A WPF window that first asks whether to remove an installed TFTP server and then, if the user
 * agrees, runs the removal on a BackgroundWorker while showing a progress view. The worker finds
 * which install the registry records, stops the Windows service, copies the settings file to a
 * temp folder, runs the service unregister script and then the matching uninstaller silently.
 * Cancelling instead writes a flag value under the current user's registry key and closes. The
 * canClose field, shared by the click handlers, the completion handler and OnClosing, keeps the
 * window open while the worker runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.ServiceProcess;
using CustomTFTPUninstaller.Properties;


namespace CustomTFTPUninstaller
{
    public partial class ProcessWindow : Window
    {
        /// <summary>
        /// Formatted with the app's TFTPDisplayName for the question view; processFormat is used
        /// the same way for the progress view.
        /// </summary>
        const string messageFormat = "{0} free tool has been detected. To continue, the current version of the free tool will be uininstalled. No settings or saved files are lost during this process.";
        const string processFormat = "Please wait while {0} is been uninstalled.";

        /// <summary>
        /// False only between starting the worker and its completion, during which OnClosing
        /// cancels every close request, including the title bar button.
        /// </summary>
        bool canClose = true;
        BackgroundWorker worker;

        /// <summary>
        /// Key under HKEY_CURRENT_USER that the cancel button creates if missing and writes the
        /// value below into.
        /// </summary>
        const string uininstallCheckKey = @"SOFTWARE\\ValteMex.Net\\TFTP Server";
        const string uininstallCheckValue = @"TFTPUninstallResult";

        public ProcessWindow()
        {
            InitializeComponent();

            questionTB.Text = string.Format(messageFormat, (Application.Current as App).TFTPDisplayName);
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // Progress reporting is enabled, but no ProgressChanged handler is attached here, so
            // the progress view shows only static text.
            worker = new BackgroundWorker() { WorkerReportsProgress = true };

            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            worker.RunWorkerAsync();

            QuestionView.Visibility = Visibility.Hidden;
            ProcessView.Visibility = Visibility.Visible;
            processTextTb.Text = string.Format(processFormat, (Application.Current as App).TFTPDisplayName);

            // Set after RunWorkerAsync; the completion handler runs on the UI thread, so it cannot
            // reset the flag before this line finishes.
            canClose = false;
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            canClose = true;
            this.Close();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Every exception is swallowed so the completion handler always runs and closes the
            // window, whatever step failed.
            try
            {
                UninstallTFTP(worker);
            }
            catch
            {
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RegistryKey uninstallCheck = Registry.CurrentUser.OpenSubKey(uininstallCheckKey, true);
                if (uninstallCheck == null)
                {
                    uninstallCheck = Registry.CurrentUser.CreateSubKey(uininstallCheckKey);
                }

                // Stores the DWORD value 1; any registry failure is ignored and the window still
                // closes.
                uninstallCheck.SetValue(uininstallCheckValue, 1);
                uninstallCheck.Close();
            }
            catch
            {
                
            }

            this.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = !canClose;

            base.OnClosing(e);
        }

        private void UninstallTFTP(BackgroundWorker worker)
        {
            string productCode = null;            
            // The two known product codes are checked in order, so if both are registered the
            // first one wins.
            if (RegistryKeyExists(Registry.LocalMachine, string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{{{0}}}", "1AA86313-B188-498D-91CF-D017AC5A82A5")))
            {
                productCode = "1AA86313-B188-498D-91CF-D017AC5A82A5";
            }
            else if (RegistryKeyExists(Registry.LocalMachine, string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{{{0}}}", "BC3EE229-5486-40ad-8834-63B5BDC23C50")))
            {
                productCode = "BC3EE229-5486-40ad-8834-63B5BDC23C50";
            }

            if (!string.IsNullOrEmpty(productCode))
            {
                // The "as string" cast yields null if the value exists with a non-string type; a
                // missing value gives the empty default.
                string installPath = Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{{{0}}}", productCode), "InstallLocation", string.Empty) as string;

                // stop service
                StopService("ValteMex TFTP Server");

                // migrate settings
                string settingsPath = Path.Combine(Path.GetTempPath(), "TFTPSettingsMigration");
                // The settings copy happens before UnRegister.bat or any uninstaller is launched,
                // while the file is still at the install location.
                if (!Directory.Exists(settingsPath))
                {
                    Directory.CreateDirectory(settingsPath);
                }

                if (File.Exists(Path.Combine(installPath, "TFTPSettings.xml")))
                {
                    if (File.Exists(Path.Combine(settingsPath, "TFTPSettings.xml")))
                    {
                        // Clears a read-only attribute on an earlier copy, because File.Copy with
                        // overwrite fails on a read-only destination.
                        File.SetAttributes(Path.Combine(settingsPath, "TFTPSettings.xml"), FileAttributes.Normal);
                    }

                    File.Copy(Path.Combine(installPath, "TFTPSettings.xml"), Path.Combine(settingsPath, "TFTPSettings.xml"), true);
                }

                // remove service
                LaunchAppAndWait(installPath + @"\UnRegister.bat", "", true, false);

                // remove the app
                // check if we have Installer shield uninstall string
                if (RegistryKeyExists(Registry.LocalMachine, string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InstallShield_{{{0}}}", productCode)))
                {
                    string uninstallString = Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InstallShield_{{{0}}}", productCode), "UninstallString", string.Empty) as string;
                    // The last 22 characters of the stored string are dropped and the rest is run
                    // with "/s /uninst"; shorter strings launch nothing.
                    if (!string.IsNullOrEmpty(uninstallString) && uninstallString.Length >= 22)
                    {
                        uninstallString = uninstallString.Substring(0, uninstallString.Length - 22);

                        LaunchAppAndWait(uninstallString, "/s /uninst", true, false);
                    }
                }
                else
                {
                    // let's try msiexec
                    string uninstallString = Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{{{0}}}", productCode), "UninstallString", string.Empty) as string;
                    if (!string.IsNullOrEmpty(uninstallString))
                    {
                        // parse the string between msiexec.exe and /x 
                        string[] args = uninstallString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Tokens are lowercased so the "/x{" match below holds for "/X{" as well.
                        // For example, "MsiExec.exe /X{abc}" gives executable "msiexec.exe" and
                        // arguments "/x {abc} /qn".
                        List<string> list = args.Select(s => s.ToLowerInvariant()).ToList();
                        string msiexec = list.First();
                        list.RemoveAt(0);

                        for (int index = 0; index < list.Count; index++)
                        {
                            if (list[index].Contains(@"/x{"))
                            {
                                list[index] = list[index].Replace(@"/x{", "/x {");
                            }
                        }

                        LaunchAppAndWait(msiexec, string.Format("{0} {1}", string.Join(" ", list.ToArray()), "/qn"), true, false);
                    }
                }
            }
            else
            {
                // installed from binary
                if (RegistryKeyExists(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValteMex TFTP Server"))
                {
                    string uninstallString = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValteMex TFTP Server", "UninstallString", string.Empty) as string;
                    if (!string.IsNullOrEmpty(uninstallString))
                    {
                        // The executable ends at its closing quote when the string starts with one,
                        // else after ".exe", else at the first space; the remainder is its
                        // arguments. A string with no arguments launches nothing.
                        int exeIndex = uninstallString.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        int splitIndex = uninstallString.StartsWith("\"") ? uninstallString.IndexOf('"', 1) + 1 : (exeIndex >= 0 ? exeIndex + 4 : uninstallString.IndexOf(" "));
                        string executable = string.Empty;
                        string arguments = string.Empty;
                        if (splitIndex >= 0 && uninstallString.Length > splitIndex)
                        {
                            executable = uninstallString.Substring(0, splitIndex).Trim('"');
                            arguments = uninstallString.Substring(splitIndex).Trim();
                        }

                        if (!string.IsNullOrEmpty(executable) && !string.IsNullOrEmpty(arguments))
                        {
                            LaunchAppAndWait(executable, string.Format("/s {0}", arguments), true, false);
                        }
                    }
                }
            }
        }

        static void StopService(string name)
        {
            try
            {
                ServiceController service = new ServiceController(name);
                // A service already stopped or stopping is left alone; otherwise WaitForStatus has
                // no timeout and blocks the worker until the service reports Stopped.
                if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch
            {

            }
        }

        bool RegistryKeyExists(RegistryKey root, string name)
        {
            RegistryKey key = null;
            bool exists = false;

            try
            {
                // Opened read-only and closed in the finally block; an exception such as denied
                // access counts as the key not existing.
                key = root.OpenSubKey(name, false);
                exists = key != null;
            }
            catch
            {

            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            return exists;
        }

        private int LaunchAppAndWait(string fullname, string args, bool wait, bool showUI)
        {
            int returnCode = 0;

            try
            {
                using (Process process = new Process() { StartInfo = new ProcessStartInfo(fullname, args) })
                {
                    if (!showUI)
                    {
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }

                    // On OS major version 6 or later, the process is started with the runas verb.
                    if (Environment.OSVersion.Version.Major >= 6)
                    {
                        process.StartInfo.Verb = "runas";
                    }

                    if (process.Start())
                    {
                        if (wait)
                        {
                            process.WaitForExit();
                        }
                    }

                    // When the process did not start, or is still running because wait was false,
                    // reading ExitCode throws and the catch returns -1. Every caller in this
                    // window ignores the returned value.
                    returnCode = process.ExitCode;
                }
            }
            catch
            {
                returnCode = -1;
            }

            return returnCode;
        }
    }
}
