/*
 * Decides whether the firmware updater can run and runs it. At startup it reads SMBIOS to check
 * the board manufacturer against a fixed list and to get the installed firmware version. It then
 * takes a version from the first .bin file name in the FWUpdate folder and sets bUpdateFW when
 * that version is the same or newer. When the user confirms, B_Ok_Click writes a one-line batch
 * file that runs the updater with its output sent to error.log, launches it hidden and polls it
 * while pumping the WPF dispatcher. It then reads the log for errors and switches the OK button to
 * restart the machine. sMsg is shared state: a non-empty message at each checkpoint closes the
 * window.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Intel_ME_Critical_FW_Update
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Device-type codes and device-change message values with the same numbers as the Windows
        /// WM_DEVICECHANGE definitions.
        /// </summary>
        public const int DBT_DEVTYP_OEM = 0;
        public const int DBT_DEVTYP_DEVNODE = 1;
        public const int DBT_DEVTYP_VOLUME = 2;
        public const int DBT_DEVTYP_PORT = 3;
        public const int DBT_DEVTYP_NET = 4;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        public const int DBT_DEVTYP_HANDLE = 6;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int WmDevicechange = 0x0219;
        /// <summary>
        /// Token access rights and the privilege name that go with the OpenProcessToken,
        /// LookupPrivilegeValue and AdjustTokenPrivileges imports below.
        /// </summary>
        public const int SE_PRIVILEGE_ENABLED = 2;
        public const int TOKEN_QUERY = 8;
        public const int TOKEN_ADJUST_PRIVILEGES = 32;
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        /// <summary>
        /// ExitWindowsEx flag bits. They combine by OR, for example EWX_REBOOT | EWX_FORCE = 6.
        /// </summary>
        public const int EWX_LOGOFF = 0;
        public const int EWX_SHUTDOWN = 1;
        public const int EWX_REBOOT = 2;
        public const int EWX_FORCE = 4;
        public const int EWX_POWEROFF = 8;
        public const int EWX_FORCEIFHUNG = 16;
        /// <summary>
        /// WaitForSingleObject return codes. 0xFFFFFFFF is both the INFINITE timeout and the
        /// WAIT_FAILED result, and the poll loop in B_Ok_Click stops on it as a result.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_ABANDONED = 0x00000080;
        private const uint WAIT_OBJECT_0 = 0x00000000;
        private const uint WAIT_TIMEOUT = 0x00000102;
        /// <summary>
        /// ShowWindow commands. Only SW_HIDE is passed, so the batch console window stays hidden.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_NORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_MAXIMIZE = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_SHOW = 5;
        private const int SW_MINIMIZE = 6;
        private const int SW_SHOWMINNOACTIVE = 7;
        private const int SW_SHOWNA = 8;
        private const int SW_RESTORE = 9;
        private const int SW_SHOWDEFAULT = 10;
        private const int SW_FORCEMINIMIZE = 11;
        private const int SW_MAX = 11;

        /// <summary>
        /// bSupport records a manufacturer match. bUpdateFW means the bin version is not older than
        /// the installed one. bSuccess is the outcome of the update run. bOverOldFW, when set,
        /// leaves the constructor showing only a Close button.
        /// </summary>
        private bool bOverOldFW;
        private bool bUpdateFW;
        private bool bSupport;
        private bool bSuccess;

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        /// <summary>
        /// With SEE_MASK_NOCLOSEPROCESS this fills hProcess. WaitForSingleObject polls that handle
        /// and CloseHandle releases it.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// strWindir is the root of the Windows drive, for example "C:\". strBaseDir normally ends
        /// with a backslash, and the string concatenations below depend on that.
        /// </summary>
        private string strWindir = "";
        private string strBaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Holds user-facing or log messages and also acts as an error flag: any non-empty value at
        /// the checkpoints closes the window.
        /// </summary>
        private string sMsg = "";
        /// <summary>
        /// sFW is the installed version without its "MEFW-" prefix. sfwname is the bin file name.
        /// sfwversion is the version cut out of that name.
        /// </summary>
        private string sFW = "";
        private string sfwname = "";
        private string sfwversion = "";
        /// <summary>
        /// Mode 1 means OK runs the update. Mode 2 means OK restarts the machine.
        /// </summary>
        private int buttonmode = 1;
        private CultureInfo TheCulture = CultureInfo.InvariantCulture;
        private EX_SMBIOSData _SMBIOSData = new EX_SMBIOSData();
        /// <summary>
        /// A relative path, so the log goes to the current working directory, which need not be
        /// strBaseDir.
        /// </summary>
        private string Log_FilePath = "FWLog.txt";
        /// <summary>
        /// Static, so appends from any instance or thread are serialized.
        /// </summary>
        private static object LogLock = new object();

        public MainWindow()
        {
            InitializeComponent();
            // A separator line marks the start of each run in the shared log.
            Print("===========================================================================================");
            strWindir = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

            // Picks a language dictionary by LCID; for example, 1041 loads MultiLang/1041.xaml.
            // Setting Source loads it at once, so a missing file throws and the 1033 dictionary is
            // used instead.
            ResourceDictionary langDictionary = new ResourceDictionary();
            int lcid = CultureInfo.CurrentCulture.LCID;
            try
            {
                langDictionary.Source = new Uri(string.Format(TheCulture, "pack://application:,,,/PELRAVEL ME FW Tool;Component/MultiLang/{0}.xaml", lcid), UriKind.RelativeOrAbsolute);
            }
            catch
            {
                langDictionary.Source = new Uri("pack://application:,,,/PELRAVEL ME FW Tool;Component/MultiLang/1033.xaml", UriKind.RelativeOrAbsolute);
            }
            // Merging the dictionary at application level lets TryFindResource keys such as
            // T_Close resolve from this window.
            Application.Current.Resources.MergedDictionaries.Add(langDictionary);

            // Fills the SMBIOS structures. Type 2 supplies the manufacturer, and type 0x8F
            // supplies the MEFW string.
            _SMBIOSData.QueryRAWBIOSData(false);
            string manufacturer = _SMBIOSData._SMBIOS_TYPE_2.Manufacturer;
            // The first name must match exactly and the others only as substrings. Upper-casing
            // with the invariant culture makes all three checks case-insensitive.
            if (manufacturer.ToUpperInvariant().Equals("PELRAVEL")
                || manufacturer.ToUpperInvariant().Contains("SYVANO")
                || manufacturer.ToUpperInvariant().Contains("MILENOR"))
            {
                bSupport = true;
            }

            if (bSupport)
            {
                // Removes a stale error.log from the base folder. The update run writes its own
                // error.log inside FWUpdate.
                if (File.Exists(strBaseDir + "error.log"))
                {
                    File.Delete(strBaseDir + "error.log");
                }

                sFW = _SMBIOSData._SMBIOS_TYPE_8F.MEFW;
                if (sFW.IndexOf("MEFW", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    sFW = sFW.Replace("MEFW-", "");
                }

                if (string.IsNullOrEmpty(sFW))
                {
                    sMsg = "FW version can't find!";
                    Print(sMsg);
                }
                else
                {
                    run_currentver.Text = sFW;
                    // These relative paths resolve against the working directory. The first path
                    // containing ".bin" is taken and the loop stops.
                    if (Directory.Exists("FWUpdate"))
                    {
                        foreach (string file in Directory.GetFiles("FWUpdate"))
                        {
                            if (file.Contains(".bin"))
                            {
                                // GetFiles returns paths that start with the folder name given, so
                                // stripping "FWUpdate\" leaves the bare file name.
                                sfwname = file.Replace("FWUpdate\\", "");
                                sfwversion = sfwname.Substring(3, sfwname.Length - 7);
                                break;
                            }
                        }

                        if (string.IsNullOrEmpty(sfwversion))
                        {
                            sMsg = "The specified bin file cannot be found.";
                            Print(sMsg);
                        }
                        else
                        {
                            bool parseFailed = false;
                            run_newver.Text = sfwversion;
                            // Version accepts two to four numeric parts separated by dots.
                            Version currentVersion = new Version(sFW);
                            Version newVersion = new Version();
                            try
                            {
                                newVersion = new Version(sfwversion);
                            }
                            catch
                            {
                                parseFailed = true;
                                sMsg = "The version number of the bin file failed to be parsed." + Environment.NewLine + "Please confirm whether the file name is correct.";
                                Print(sMsg);
                            }

                            if (!parseFailed)
                            {
                                if (currentVersion.Major == newVersion.Major)
                                {
                                    if (currentVersion.Minor == newVersion.Minor)
                                    {
                                        if (currentVersion.Build <= newVersion.Build)
                                        {
                                            bUpdateFW = true;
                                        }
                                    }
                                    else if (currentVersion.Minor < newVersion.Minor)
                                    {
                                        bUpdateFW = true;
                                    }
                                }
                                else if (currentVersion.Major < newVersion.Major)
                                {
                                    bUpdateFW = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        sMsg = "The specified folder cannot be found!";
                        Print(sMsg);
                    }
                }
            }
            else
            {
                sMsg = Convert.ToString(TryFindResource("T_MBNotSupport"));
                MessageBox.Show(sMsg, "PELRAVEL ME FW Tool");
            }

            // Any message recorded above ends the run here.
            if (!string.IsNullOrEmpty(sMsg))
            {
                Close();
            }

            // When set, only the Cancel button remains, relabelled as Close.
            if (bOverOldFW)
            {
                B_Ok.Visibility = Visibility.Collapsed;
                tb_Next.Visibility = Visibility.Collapsed;
                B_Cancel.Content = Convert.ToString(TryFindResource("T_Close"));
                return;
            }
            buttonmode = 1;
        }

        private void B_Ok_Click(object sender, RoutedEventArgs e)
        {
            // In mode 2 the OK button restarts Windows immediately through shutdown /r with a zero
            // delay.
            if (buttonmode != 1)
            {
                System.Diagnostics.Process.Start("shutdown", "/r /t 0");
                return;
            }

            // No newer firmware: shows the T_Msg4 text and leaves only a Close button.
            if (!bUpdateFW)
            {
                tb_Msg.Visibility = Visibility.Collapsed;
                tb_OMF.Visibility = Visibility.Collapsed;
                tb_NMF.Visibility = Visibility.Collapsed;
                tb_Msg2.Text = Convert.ToString(TryFindResource("T_Msg4"));
                tb_Msg2.Visibility = Visibility.Visible;
                B_Ok.Visibility = Visibility.Collapsed;
                tb_Next.Visibility = Visibility.Collapsed;
                B_Cancel.Content = Convert.ToString(TryFindResource("T_Close"));
                return;
            }

            bool timedOut = false;
            // Hiding every button keeps the user from starting a second run or closing the window
            // while the updater is running.
            tb_Msg.Visibility = Visibility.Collapsed;
            tb_OMF.Visibility = Visibility.Collapsed;
            tb_NMF.Visibility = Visibility.Collapsed;
            B_Ok.Visibility = Visibility.Collapsed;
            tb_Next.Visibility = Visibility.Collapsed;
            B_Cancel.Visibility = Visibility.Collapsed;
            tb_Msg2.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Visible;

            string updateDir = strBaseDir + "FWUpdate\\";
            string batchPath = updateDir + "Update.bat";
            // The batch writer below opens in append mode, so an old Update.bat must be removed
            // first or its earlier command would run again.
            if (File.Exists(batchPath))
            {
                File.Delete(batchPath);
            }

            // The 64-bit updater executable is chosen on a 64-bit OS.
            string updaterExe = Environment.Is64BitOperatingSystem ? "FWUpdLcl64.exe" : "FWUpdLcl.exe";
            // Builds: "<dir><updater>" -f "<dir><bin>" -Y -ALLOWSV > "<dir>error.log. The redirect
            // captures the updater's console output for the error scan below.
            string commandLine = "\"" + updateDir + updaterExe + "\""
                + string.Format(" -f \"{0}{1}\" -Y -ALLOWSV > \"{2}error.log", updateDir, sfwname, updateDir);
            using (StreamWriter writer = new StreamWriter(batchPath, true))
            {
                writer.WriteLine(commandLine);
                writer.Flush();
            }

            string errorLogPath = updateDir + "error.log";
            // The old log is cleared so the scan after the run sees only this run's output.
            if (File.Exists(errorLogPath))
            {
                File.Delete(errorLogPath);
            }

            SHELLEXECUTEINFO execInfo = default(SHELLEXECUTEINFO);
            execInfo.cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO));
            execInfo.lpVerb = null;
            execInfo.lpFile = batchPath;
            execInfo.lpParameters = null;
            execInfo.fMask = (uint)ShellExecuteMaskFlags.SEE_MASK_NOCLOSEPROCESS;
            execInfo.nShow = SW_HIDE;
            bool launched = ShellExecuteEx(ref execInfo);
            if (!launched)
            {
                sMsg = Convert.ToString(TryFindResource("T_FwUpdateFail"));
                MessageBox.Show(sMsg);
            }

            // Each wait lasts up to 100 ms. Every 10 waits (about one second) tickCount rises, so
            // 180 ticks give roughly three minutes plus the time spent in DoEvents. The loop also
            // ends on WAIT_FAILED, which is what a zero handle from a failed launch returns.
            uint waitResult = WaitForSingleObject(execInfo.hProcess, 100u);
            int waitCount = 0;
            int tickCount = 0;
            while (waitResult != WAIT_OBJECT_0 && waitResult != INFINITE)
            {
                // Lets the dispatcher render and handle input between waits, so the progress bar
                // keeps animating.
                new DoEvents().Do();
                waitResult = WaitForSingleObject(execInfo.hProcess, 100u);
                waitCount++;
                if ((waitCount % 10) == 0)
                {
                    tickCount++;
                    if (tickCount >= 180)
                    {
                        timedOut = true;
                        sMsg = "More time to update";
                        Print(sMsg);
                        break;
                    }
                }
            }
            // Releases the handle even after a timeout. This does not stop the updater process.
            CloseHandle(execInfo.hProcess);

            // A log line containing "Error" marks the update as failed. If the batch was started
            // and left no log, the run is treated as a success.
            if (File.Exists(errorLogPath))
            {
                try
                {
                    // The "Error" match is case-sensitive, and every matching line is written to
                    // the log.
                    string[] lines = File.ReadAllLines(errorLogPath);
                    bool hasError = false;
                    foreach (string line in lines)
                    {
                        if (line.Contains("Error"))
                        {
                            Print(line);
                            hasError = true;
                        }
                    }

                    if (hasError)
                    {
                        sMsg = Convert.ToString(TryFindResource("T_FwUpdateFail"));
                        MessageBox.Show(sMsg);
                    }
                    else
                    {
                        bSuccess = true;
                    }
                    // The log is deleted after a successful read, so it never carries over into a
                    // later run.
                    File.Delete(errorLogPath);
                }
                catch (Exception ex)
                {
                    sMsg = "Error file open fail : " + ex.Message;
                    Print(sMsg);
                    if (File.Exists(errorLogPath))
                    {
                        File.Delete(errorLogPath);
                    }
                }
            }
            else
            {
                bSuccess = launched;
            }

            // The batch file is removed once the run is over, whatever the outcome.
            if (File.Exists(batchPath))
            {
                File.Delete(batchPath);
            }

            // A timeout always overrides any success found in the log.
            if (timedOut)
            {
                sMsg = "ME FW update no respond.";
                Print(sMsg);
                bSuccess = false;
            }

            try
            {
                string result = bUpdateFW ? (bSuccess ? "SUCCESS" : "FAIL") : "No update required";
                Print(string.Format("Old FW Version : {0}, New FW Version : {1} : {2}", sFW, sfwversion, result));
            }
            catch (IOException ex)
            {
                sMsg = Convert.ToString(TryFindResource("T_LogWriteFail")) + ex.Message;
                MessageBox.Show(sMsg, "PELRAVEL ME FW Tool");
            }

            // sMsg is also set by a failed launch, a timeout, a log read failure or Print failing.
            // Any of these closes the window instead of offering a restart.
            if (!string.IsNullOrEmpty(sMsg))
            {
                Close();
                return;
            }

            // Success path: OK becomes T_Now (restart now) and Cancel becomes T_Later.
            buttonmode = 2;
            progressBar.Visibility = Visibility.Collapsed;
            tb_Msg2.Text = Convert.ToString(TryFindResource("T_Msg3"));
            B_Ok.Content = Convert.ToString(TryFindResource("T_Now"));
            B_Cancel.Content = Convert.ToString(TryFindResource("T_Later"));
            B_Ok.Visibility = Visibility.Visible;
            tb_Next.Visibility = Visibility.Collapsed;
            B_Cancel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Closes the window in both button modes without restarting.
        /// </summary>
        private void B_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Appends a line made of a millisecond timestamp, six spaces and the text, in UTF-8. Null
        /// or empty text is ignored. A write failure sets sMsg, so the next checkpoint closes the
        /// window.
        /// </summary>
        private void Print(string In_LogContent)
        {
            if (string.IsNullOrEmpty(In_LogContent))
            {
                return;
            }

            try
            {
                lock (LogLock)
                {
                    using (StreamWriter writer = new StreamWriter(Log_FilePath, true, Encoding.UTF8))
                    {
                        writer.WriteLine(string.Format("{0}      {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), In_LogContent));
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                sMsg = Convert.ToString(TryFindResource("T_LogWriteFail")) + ex.Message;
                MessageBox.Show(sMsg, "PELRAVEL ME FW Tool");
            }
        }

        /// <summary>
        /// Pushes a nested dispatcher frame and queues a Background-priority callback that ends it.
        /// Any pending work with higher priority, such as input and rendering, runs first. It must
        /// be called on the UI thread, because it uses CurrentDispatcher.
        /// </summary>
        public class DoEvents
        {
            public void Do()
            {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.Invoke(
                    DispatcherPriority.Background,
                    new DispatcherOperationCallback(state =>
                    {
                        ((DispatcherFrame)state).Continue = false;
                        return null;
                    }),
                    frame);
                Dispatcher.PushFrame(frame);
            }
        }

        /// <summary>
        /// The field order must match the native structure, because cbSize is set from
        /// Marshal.SizeOf and hProcess is read back after the call.
        /// </summary>
        public struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpVerb;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpParameters;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        /// <summary>
        /// Mask bits for the fMask field. Of these, only SEE_MASK_NOCLOSEPROCESS is set here.
        /// </summary>
        public enum ShellExecuteMaskFlags : uint
        {
            SEE_MASK_CLASSNAME = 0x00000001,
            SEE_MASK_CLASSKEY = 0x00000003,
            SEE_MASK_IDLIST = 0x00000004,
            SEE_MASK_INVOKEIDLIST = 0x0000000C,
            SEE_MASK_ICON = 0x00000010,
            SEE_MASK_HOTKEY = 0x00000020,
            SEE_MASK_NOCLOSEPROCESS = 0x00000040,
            SEE_MASK_CONNECTNETDRV = 0x00000080,
            SEE_MASK_FLAG_DDEWAIT = 0x00000100,
            SEE_MASK_DOENVSUBST = 0x00000200,
            SEE_MASK_FLAG_NO_UI = 0x00000400,
            SEE_MASK_UNICODE = 0x00004000,
            SEE_MASK_NO_CONSOLE = 0x00008000,
            SEE_MASK_ASYNCOK = 0x00100000,
            SEE_MASK_HMONITOR = 0x00200000,
            SEE_MASK_NOZONECHECKS = 0x00800000,
            SEE_MASK_NOQUERYCLASSSTORE = 0x01000000,
            SEE_MASK_WAITFORINPUTIDLE = 0x02000000,
            SEE_MASK_FLAG_LOG_USAGE = 0x04000000,
        }

        /// <summary>
        /// A TOKEN_PRIVILEGES holding one privilege. Pack = 1 lays Count, Luid and Attr out as 4 +
        /// 8 + 4 = 16 bytes, with no padding before Luid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }
    }
}
