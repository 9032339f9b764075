/*
 * Removes an installed desktop app and its traces from the current Windows user profile. It runs
 * any registered uninstaller, then deletes the app's registry keys, file-type associations and
 * cache values, its local and roaming folders, and its archived version folders. Main first asks
 * whether to keep the app's data folder, opens a log file in the Downloads folder, calls DoItAll,
 * and then reports the outcome. Every step writes through MessageLog, which also keeps a full
 * in-memory copy of the log for the clipboard. Failures in the uninstall and folder steps set
 * CleanupIssue, failed registry deletions are ignored, and in every case the later steps still
 * run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WordLightCleanup {
    static class WLCleanup {
        // Get the local downloads folder... docs at http://msdn.microsoft.com/en-us/library/windows/desktop/dd378457(v=vs.85).aspx
        static Guid FolderDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        /// <summary>
        /// Returns an HRESULT, which GetDownloadsPath ignores. On success path receives a
        /// COM-allocated Unicode string that the caller must free. Flags 0 and a zero token ask for
        /// the current user's default location.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern int SHGetKnownFolderPath(
                ref Guid id, int flags,
                IntPtr token, out IntPtr path);

        /// <summary>
        /// Scratch buffer for a message being built, reused by several handlers before it is shown
        /// and logged.
        /// </summary>
        static string sLogLine = "";
        /// <summary>
        /// Whole log text, with each message prefixed by CRLF. It is filled even when the log file
        /// could not be opened.
        /// </summary>
        static string sLogLinesAll = "";
        /// <summary>
        /// Set by any failing step. Main uses it to choose between the incomplete and the
        /// successful closing message.
        /// </summary>
        static bool CleanupIssue = false;
        /// <summary>
        /// True when the user picks No. It keeps the data folder under local app data and changes
        /// the wording of the log and the final message.
        /// </summary>
        static bool SkipData = false;
        /// <summary>
        /// Null if the log file could not be opened. MessageLog checks for that and then keeps only
        /// the in-memory copy.
        /// </summary>
        private static StreamWriter swLog;

        /// <summary>
        /// Windows Forms dialogs and Clipboard.SetText at the end of Main need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string sLog = "";
            // GetDownloadsPath returns null when the shell leaves no path. Since null + "\\" is
            // "\\", the check below treats that case as no folder.
            string sDownload = GetDownloadsPath();
            sDownload += "\\";
            // Falls back to a fixed folder on drive C and creates it, so the log has somewhere to
            // go.
            if (sDownload == "\\" || !Directory.Exists(sDownload)) {
                sDownload = "C:\\Downloads\\";
                // Create the default local Download folder if it doesn't exist...
                Directory.CreateDirectory(sDownload);
            }
            // If the folder is still missing, sLog stays empty, File.AppendText below throws, and
            // the catch sets CleanupIssue. Cleanup then runs with the in-memory log only.
            if (Directory.Exists(sDownload)) {
                sLog = sDownload + "WordLightCleanup.log";
            }

            var version = new Version(FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductVersion);
            System.Windows.Forms.DialogResult res = MessageBox.Show("This app removes all WordLight files, folders and registry entries. Downloaded score and audio files are unaffected. It can help if WordLight is unable to upgrade or start.\r\n\nYou should first try using Windows Control Panel; Programs and Features to uninstall WordLight.\r\n\n      Yes:        Cleanup everything\r\n      No:        Cleanup but keep local information\r\n      Cancel:  Don't touch a thing!", "WordLight Cleanup v" + version.ToString(2), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk);
            // Cancel exits before anything is logged or removed. Yes and No both run the whole
            // cleanup, and No only keeps the data folder.
            if (res == DialogResult.Cancel) {
                return;
            }
            if (res == DialogResult.No) {
                SkipData = true;
            }
            try {
                // An earlier log is deleted, so AppendText starts a new file holding only this
                // run.
                if (File.Exists(sLog)) {
                    File.Delete(sLog);
                }
                swLog = File.AppendText(sLog);
                MessageLog("WordLightCleanup starting up at " + DateTime.Now.ToString());
            }
            catch (Exception exerr) {
                string sInner = exerr.InnerException == null ? "" : exerr.InnerException.ToString();
                sLogLine = "WordLightCleanup: Exception: " + exerr.Message +
                    "\r\n\nError detail:" + sInner;
                MessageShow(sLogLine);
                MessageLog(sLogLine);
                CleanupIssue = true;
            }
            // Runs even when the log could not be opened, because MessageLog tolerates a null
            // writer.
            DoItAll();
            // The writer is closed before the clipboard copy and the final dialog, so the file on
            // disk is complete while the user reads the message.
            if (swLog != null) {
                swLog.Close();
                swLog.Dispose();
            }
            if (sLogLinesAll.Length > 0) {
                Clipboard.SetText(sLogLinesAll);
            }
            if (CleanupIssue) {
                MessageBox.Show("Not all WordLight files, folders and registry entries may have been removed.\r\n\nPlease review any prior messages, or check the log at " + sLog + " (log has been copied to your clipboard).",
                    "WordLight cleanup incomplete...", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            else {
                MessageBox.Show("All WordLight files, folders and registry entries have been removed, except " +
                    (SkipData ? " your data files and " : "") +
                    "any downloaded scores or audio files.\r\n\nThe log has been copied to your clipboard and saved at " + sLog,
                    "WordLight cleanup successful...", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Runs the cleanup groups in a fixed order: the uninstaller first, while its files still
        /// exist, then registry keys and values, then folders, then archived versions. Each group
        /// has its own try, so a failure in one group does not skip the others.
        /// </summary>
        private static void DoItAll() {
            string sApp;
            try {
                MessageLog("Uninstalling Windows app...");
                string sUninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                // Searches only the current user's Uninstall key. OpenSubKey returns null when
                // that key is absent, and the whole uninstall step is then skipped.
                Microsoft.Win32.RegistryKey regUninstall = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sUninstallKey);
                if (regUninstall != null) {
                    foreach (string sKey in regUninstall.GetSubKeyNames()) {
                        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sUninstallKey + "\\" + sKey);
                        // Matches any entry whose DisplayName contains the app name, so several
                        // installed copies are uninstalled in turn.
                        if (key.GetValue("DisplayName") != null && key.GetValue("DisplayName").ToString().Contains("WordLight")) {
                            string sUninstallString = key.GetValue("UninstallString").ToString();
                            string sVersion = key.GetValue("DisplayVersion").ToString();
                            // Reads only the first character of DisplayVersion as the major
                            // version: "3.2.1" gives 3 and takes the older path, "4.0.2" gives 4
                            // and takes the rundll32 path, and an empty version gives 0.
                            int iVersion = sVersion.Length > 0 ? Convert.ToInt32(sVersion.Substring(0,1)) : 0;
                            if (sUninstallString.Length != 0) {
                                // Older installs register a command such as "C:\app\run.exe
                                // --uninstall". The executable is cut out before " --uninstall"
                                // and started again with "--uninstall -s".
                                if (iVersion <= 3) {
                                    ProcessStartInfo pSIapp = new ProcessStartInfo {
                                        FileName = sUninstallString.Substring(0, sUninstallString.IndexOf(" --uninstall")),
                                        Arguments = "--uninstall -s"
                                    };
                                    MessageLog("Uninstalling pre v4 Windows app: " + regUninstall.Name + "; " + pSIapp.FileName);
                                    // WaitForExit makes each uninstall finish before the next
                                    // entry is handled or any files are deleted.
                                    Process.Start(pSIapp).WaitForExit();
                                }
                                else {
                                    // Newer installs register a rundll32 command line. Its prefix
                                    // is stripped, and the rest is passed as arguments to
                                    // rundll32.exe, which is started directly without the shell.
                                    var pSIapp = new ProcessStartInfo {
                                        FileName = "rundll32.exe",
                                        Arguments = sUninstallString.Replace("rundll32.exe ", ""),
                                        UseShellExecute = false
                                    };
                                    MessageLog("Uninstalling v4+ Windows app " + regUninstall.Name + "; " + pSIapp.FileName);
                                    Process.Start(pSIapp).WaitForExit();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exerr) {
                string sInner = "";
                if (exerr.InnerException != null) {
                    sInner = exerr.InnerException.ToString();
                }
                // An exception here ends the loop over any remaining uninstall entries, but the
                // registry and file steps below still run.
                MessageLog("Error uninstalling app: " + exerr.Message + "\r\n\nError detail:" + sInner);
                CleanupIssue = true;
            }

            MessageLog("Removing registry entries...");
            // Remove the records we created earlier - Current User
            try {
                // Passing false makes DeleteSubKeyTree skip a missing key without throwing. The
                // catch absorbs other errors, such as denied access, and none of these registry
                // steps set CleanupIssue.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\WordLight", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Revival\\WordLight", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            // Classes root
            try {
                // ClassesRoot is a merged view of the per-user and machine-wide class keys, so
                // deletions here may need rights the user lacks and then fall into the catch.
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree("WordLight", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(".wlq", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(".wls", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            // And the file extension records (removing these records are the only way to reverse the
            // WordLight auto-assignment of .wls and .wlq...).
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.wlq", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.wls", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }

            // The MUICache in the registry often points to old WordLight install folders -- clean it up.
            ClearRegistry("CR", "Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache");
            // Only values whose names contain the app name are deleted; the keys themselves and
            // other programs' values stay.
            ClearRegistry("CU", "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache");
            ClearRegistry("CU", "Software\\Microsoft\\Windows\\CurrentVersion\\ApplicationAssociationToasts");

            // Split() with no arguments splits on whitespace, giving thirteen media extensions
            // whose Open With lists may name the app.
            string[] formats = ".flac .mp3 .wav .wma .avi .flv .mkv .mov .mp4 .mpeg .ogg .wmv .webm".Split();
            foreach (string format in formats) {
                // OpenSubKey returns null for an extension without this key. DeleteValue then
                // throws inside the try and is ignored, as is a missing value, so every extension
                // is tried.
                using (Microsoft.Win32.RegistryKey regProgids = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + format + "\\OpenWithProgids", true)) {
                    try {
                        regProgids.DeleteValue("WordLight_audiovideo");
                    }
                    catch {
                        // Don't worry if this doesn't work...
                    }
                }
            }

            // Remove the OpenWith records from the Software tree (and anything else containing WordLight in the name). Should not impact standard WordLight file uninstall.
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\.wls", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\WordLight_wls", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\.wlq", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\WordLight_wlq", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\WordLight_audiovideo", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }
            try {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\WordLight_video", false);
            }
            catch {
                // Don't worry if this doesn't work...
            }

            // Local app data root, used both for the folder deletions and for the archived-version
            // scan below.
            string sAppDataLocalFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Remove the program files
            try {
                sLogLine = "Removing all folders and files (except score or audio downloads" + (SkipData ? " and data files" : "") + ")...";
                MessageLog(sLogLine);
                sApp = sAppDataLocalFolder + "\\WordLight\\";
                if (Directory.Exists(sApp)) {
                    MessageLog("Removing " + sApp);
                    // A recursive delete throws if a file is locked. That jumps to the catch and
                    // skips the remaining folders in this block.
                    Directory.Delete(sApp, true);
                }
                sApp = sAppDataLocalFolder + "\\WordLight-AppSource\\";
                if (Directory.Exists(sApp)) {
                    MessageLog("Removing " + sApp);
                    Directory.Delete(sApp, true);
                }
                sApp = sAppDataLocalFolder + "\\WordLight-Data\\";
                // SkipData spares only this folder; the other folders are removed in both modes.
                if (Directory.Exists(sApp) && !SkipData) {
                    MessageLog("Removing " + sApp);
                    Directory.Delete(sApp, true);
                }
                sApp = sAppDataLocalFolder + "\\WordLightBootstrap\\";
                if (Directory.Exists(sApp)) {
                    MessageLog("Removing " + sApp);
                    Directory.Delete(sApp, true);
                }
                // And anything we initiated in roaming as well...
                sApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\WordLight";
                if (Directory.Exists(sApp)) {
                    MessageLog("Removing " + sApp);
                    Directory.Delete(sApp, true);
                }
            }
            catch (Exception exerr) {
                string sInner = "";
                if (exerr.InnerException != null) {
                    sInner = exerr.InnerException.ToString();
                }
                sLogLine = "Error removing files and folders: " + exerr.Message +
                    "\r\n\nError detail:" + sInner;
                MessageShow(sLogLine, "Unable to remove all files and folders for WordLight");
                MessageLog(sLogLine);
                CleanupIssue = true;
            }

            // And remove the archived versions...
            int pos = sAppDataLocalFolder.Length + 10;
            try {
                if (Directory.Exists(sAppDataLocalFolder + "\\Apps\\2.0")) {
                    // The directory list is read in full before the loop, so folders already
                    // deleted on earlier iterations can still appear. The Exists check below skips
                    // them.
                    foreach (string oldVers in Directory.GetDirectories(sAppDataLocalFolder + "\\Apps\\2.0", "*", SearchOption.AllDirectories)) {
                        // Paths under Apps\2.0\Data carry the extra five-character "Data\"
                        // segment, so the offset moves the cut past it.
                        int offset = oldVers.Contains("\\Apps\\2.0\\Data") ? 5 : 0;
                        if (oldVers.Contains("word.")) {
                            // Trims the path back to its first segment after the base. For a root
                            // "R" of length 1, "R\Apps\2.0\ab\cd\word.x" gives pos 11, the
                            // remainder "ab\cd\word.x", and nextSlash 2, so "R\Apps\2.0\ab" is
                            // removed.
                            int nextSlash = oldVers.Substring(pos + offset).IndexOf("\\");
                            string sFolderToRemove = nextSlash < 0 ? oldVers : oldVers.Substring(0, pos + offset + nextSlash);
                            if (Directory.Exists(sFolderToRemove)) {
                                MessageLog("Removing " + sFolderToRemove);
                                Directory.Delete(sFolderToRemove, true);
                            }
                        }
                    }
                }
            }
            catch (Exception exerr) {
                string sInner = "";
                if (exerr.InnerException != null) {
                    sInner = exerr.InnerException.ToString();
                }
                // A locked file under these folders ends the scan early. The message asks for a
                // restart and a rerun.
                sLogLine = "Some files were locked - please restart your computer and rerun this cleanup" + exerr.Message +
                    "\r\n\nError detail:" + sInner;
                MessageShow(sLogLine, "Unable to complete cleanup...");
                MessageLog(sLogLine);
                CleanupIssue = true;
            }
            MessageLog("WordLightCleanup complete");
        }

        /// <summary>
        /// Shows a stop dialog with the message plus a fixed line asking for a screenshot. Callers
        /// pair it with MessageLog so the same text is also logged.
        /// </summary>
        private static void MessageShow(string Message, string Title = "") {
            MessageBox.Show(Message + "\r\n\nPlease send a screen shot of this error to support@cleanup-help.example.", Title, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
        /// <summary>
        /// Every log line goes to the in-memory copy and, when the file opened, to the log file as
        /// well.
        /// </summary>
        private static void MessageLog(string Message) {
            sLogLinesAll += "\r\n" + Message;
            if (swLog != null)
                swLog.WriteLine(Message);
        }

        // Clear registry entries that were created when the app was started (if possible)...
        private static void ClearRegistry(string Hive, string SubKey) {
            // Hive "CR" selects ClassesRoot and "CU" selects CurrentUser; any other string does
            // nothing. The key is opened writable, and a missing key gives null, which is skipped.
            if (Hive == "CR") {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(SubKey, true)) {
                    if (regKey != null) {
                        // GetValueNames returns an array, so deleting values inside the loop does
                        // not disturb the enumeration.
                        foreach (string sValueName in regKey.GetValueNames()) {
                            if (sValueName.Contains("WordLight")) {
                                MessageLog("Removing " + Hive + " key: " + sValueName);
                                regKey.DeleteValue(sValueName);
                            }
                        }
                    }
                }
            }
            else if (Hive == "CU") {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SubKey, true)) {
                    if (regKey != null) {
                        foreach (string sValueName in regKey.GetValueNames()) {
                            if (sValueName.Contains("WordLight")) {
                                MessageLog("Removing " + Hive + " key: " + sValueName);
                                regKey.DeleteValue(sValueName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current user's Downloads folder path, or null when the pointer stays zero.
        /// It throws NotSupportedException on Windows versions before major version 6, where this
        /// known-folder call is not available.
        /// </summary>
        private static string GetDownloadsPath() {
            if (Environment.OSVersion.Version.Major < 6) throw new NotSupportedException();
            IntPtr pathPtr = IntPtr.Zero;
            try {
                SHGetKnownFolderPath(ref FolderDownloads, 0, IntPtr.Zero, out pathPtr);
                return Marshal.PtrToStringUni(pathPtr);
            }
            finally {
                // Frees the shell-allocated string after it has been copied into a managed string.
                // FreeCoTaskMem on a zero pointer does nothing.
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }
    }
}
