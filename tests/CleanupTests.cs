/*
 * Tests plant a fake Mono registry, data folders and config folders under a fresh temporary home.
 * They then launch the cleanup program under mono, with its environment pointed at that home, and
 * check which keys, values, folders and log lines remain. xUnit makes a new instance per test, and
 * each instance creates its home in the constructor and deletes it in Dispose, so tests never
 * share files. Cleanup answers the program's dialogs in a fixed order through Click, which polls
 * xdotool, so an expected dialog that never appears fails the test after about 30 seconds.
 * MakeWordLightLeftovers plants matching and non-matching items, and AssertOnlyWordLightIsGone
 * checks that only the matching ones went.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Xunit;

// Each test runs the built WordLightCleanup.exe in a home of its own, on keys, values and folders it made there,
// and answers its dialogs on the X display by clicking their buttons with xdotool.
public class CleanupTests : IDisposable {
    static readonly DirectoryInfo TestBin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// Four parents up from a test output folder such as tests/bin/Debug/&lt;framework&gt; is the
    /// repository root.
    /// </summary>
    static readonly string Root = TestBin.Parent.Parent.Parent.Parent.FullName;
    /// <summary>
    /// Uses the same configuration and framework folder names as the tests, so both builds must
    /// match.
    /// </summary>
    static readonly string Exe = Path.Combine(Root, "src", "bin", TestBin.Parent.Name, TestBin.Name, "WordLightCleanup.exe");
    /// <summary>
    /// Ends in a backslash so subkey names can be appended directly.
    /// </summary>
    const string Windows = "CU\\Software\\Microsoft\\Windows\\CurrentVersion\\";

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder
    /// name.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "wlcleanup-" + Guid.NewGuid().ToString("N"));
    string Local => home + "/.local/share";
    string Log => home + "/Downloads/WordLightCleanup.log";

    public CleanupTests() {
        // Downloads must exist before the program writes its log there.
        Directory.CreateDirectory(home + "/Downloads");
    }

    public void Dispose() {
        // Recursive, so it removes whatever the test or the program left behind.
        Directory.Delete(home, true);
    }

    // A Mono registry key, "CU\path" or "CR\path": a folder per key, in lower case, its values in values.xml.
    string KeyFolder(string key) =>
        (key.StartsWith("CR") ? home + "/machine/ClassesRoot" : home + "/.mono/registry/CurrentUser") + key.Substring(2).ToLowerInvariant().Replace('\\', '/');

    /// <summary>
    /// Checks only that the folder exists; the key needs no values.xml.
    /// </summary>
    bool HasKey(string key) => Directory.Exists(KeyFolder(key));

    /// <summary>
    /// Throws if the key has no values.xml.
    /// </summary>
    string Values(string key) => File.ReadAllText(KeyFolder(key) + "/values.xml");

    // Values are "name=data".
    void Key(string key, params string[] values) {
        // Replaces all existing values of the key, because values.xml is rewritten whole.
        Directory.CreateDirectory(KeyFolder(key));
        // The name is the text before the first '=' and the data is everything after it, so
        // "WordLight_audiovideo=" gives empty data; names cannot contain '='. Escape keeps quotes,
        // ampersands and angle brackets valid in XML.
        File.WriteAllText(KeyFolder(key) + "/values.xml", "<values>" + string.Concat(values.Select(v => "<value name=\"" +
            SecurityElement.Escape(v.Split('=')[0]) + "\" type=\"string\">" + SecurityElement.Escape(v.Substring(v.IndexOf('=') + 1)) + "</value>")) + "</values>");
    }

    void Folder(string path) {
        Directory.CreateDirectory(Local + "/" + path);
        // A file inside lets tests tell a kept folder from one that was recreated empty.
        File.WriteAllText(Local + "/" + path + "/file", "x");
    }

    static string Run(string file, string arguments) {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            // Reads all output before waiting, so a full pipe cannot block the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    static void Click(string windowName) {
        // Up to 150 tries, 200 ms apart, about 30 seconds in all; the sleep runs only after a
        // miss.
        for (int tries = 0; tries < 150; tries++, Thread.Sleep(200)) {
            // The name is anchored with ^ and $ and its dots are escaped, so "v1.0" or "..." match
            // literally. Empty output leaves "" here, and only the first window found is used.
            string window = Run("xdotool", "search --onlyvisible --name \"^" + windowName.Replace(".", "\\.") + "$\"").Split('\n')[0];
            if (window != "") {
                // Gives a newly mapped window a moment to finish drawing before the click.
                Thread.Sleep(300);
                // Clicks 5,5 inside the found window; for a name such as "Yes" or "OK", that
                // window is the button.
                Run("xdotool", "mousemove --window " + window + " 5 5 click 1");
                return;
            }
        }
        throw new Exception("No window named " + windowName);
    }

    // Starts the program as the README does, answers the first dialog, then clicks OK in each dialog named after it
    // ("OK" alone for an untitled error dialog); returns what the program printed.
    string Cleanup(string answer, params string[] dialogs) {
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        // HOME moves the CurrentUser registry and the .local/share and .config folders into the
        // test home.
        start.EnvironmentVariables["HOME"] = home;
        // Puts the machine registry, including ClassesRoot, at home/machine, which KeyFolder
        // mirrors for "CR" keys.
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = home + "/machine";
        // Mono path mapping lets the program's backslash and mixed-case paths reach these
        // lower-case folders.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Programs in the repository's stubs folder take precedence over system ones with the same
        // name.
        start.EnvironmentVariables["PATH"] = Root + "/stubs:" + Environment.GetEnvironmentVariable("PATH");
        // Without these variables, the data and config folders fall back to the ones under HOME.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        using (var app = Process.Start(start)) {
            try {
                Click("WordLight Cleanup v1.0");
                // The answer is the button text "Yes", "No" or "Cancel".
                Click(answer);
                foreach (string dialog in dialogs) {
                    // For ("OK", "WordLight cleanup incomplete...") this clicks OK, then the
                    // titled window, then OK: three clicks.
                    if (dialog != "OK") Click(dialog);
                    Click("OK");
                }
                Assert.True(app.WaitForExit(30000), "the program did not end");
                return app.StandardOutput.ReadToEnd();
            }
            finally {
                // Kills a program left running by a failed step, so it does not outlive the test.
                if (!app.HasExited) app.Kill();
            }
        }
    }

    /// <summary>
    /// Every key here must be gone after a Yes or No run.
    /// </summary>
    static readonly string[] WordLightKeys = {
        "CU\\Software\\Classes\\WordLight", "CU\\Software\\Classes\\.wls", "CU\\Software\\Classes\\.wlq", "CU\\Software\\Classes\\WordLight_wls",
        "CU\\Software\\Classes\\WordLight_wlq", "CU\\Software\\Classes\\WordLight_audiovideo", "CU\\Software\\Classes\\WordLight_video",
        "CU\\Software\\Revival\\WordLight", Windows + "Explorer\\FileExts\\.wls", Windows + "Explorer\\FileExts\\.wlq",
        "CR\\WordLight", "CR\\.wls", "CR\\.wlq" };
    /// <summary>
    /// Keys that look similar but must survive.
    /// </summary>
    static readonly string[] OtherKeys = { "CU\\Software\\Classes\\.txt", "CU\\Software\\Revival\\Other", "CR\\.txt" };
    /// <summary>
    /// Keys whose WordLight values must go while their "Other" value stays.
    /// </summary>
    static readonly string[] ValueKeys = {
        "CR\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache",
        "CU\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache",
        Windows + "ApplicationAssociationToasts", Windows + "Explorer\\FileExts\\.mp3\\OpenWithProgids" };
    /// <summary>
    /// Apps must keep its file, and WordLight-Data is removed only on Yes.
    /// </summary>
    static readonly string[] Folders = { "WordLight", "WordLight-AppSource", "WordLight-Data", "WordLightBootstrap", "Apps" };

    void MakeWordLightLeftovers() {
        // Each key gets a shell subkey, so removal has to take the key's subtree too.
        foreach (string key in WordLightKeys.Concat(OtherKeys)) Key(key + "\\shell", "Name=x");
        // Value names include a path containing WordLight and the WordLight_audiovideo progid,
        // beside "Other".
        foreach (string key in ValueKeys) Key(key, "C:\\WordLight\\WordLight.exe.FriendlyAppName=WordLight", "WordLight_audiovideo=", "Other=");
        foreach (string folder in Folders) Folder(folder);
        Directory.CreateDirectory(home + "/.config/WordLight");
        Directory.CreateDirectory(home + "/.config/Other");
    }

    void AssertOnlyWordLightIsGone() {
        foreach (string key in WordLightKeys) Assert.False(HasKey(key), key);
        foreach (string key in OtherKeys) Assert.True(HasKey(key), key);
        foreach (string key in ValueKeys) Assert.Contains("name=\"Other\"", Values(key));
        // Only the first three keys must lose every WordLight value; OpenWithProgids is checked
        // for the progid alone.
        foreach (string key in ValueKeys.Take(3)) Assert.DoesNotContain("WordLight", Values(key));
        Assert.DoesNotContain("WordLight_audiovideo", Values(ValueKeys[3]));
        // WordLight-Data is left out because whether it goes depends on the answer.
        foreach (string folder in new[] { "WordLight", "WordLight-AppSource", "WordLightBootstrap" }) Assert.False(Directory.Exists(Local + "/" + folder), folder);
        Assert.True(File.Exists(Local + "/Apps/file"));
        Assert.False(Directory.Exists(home + "/.config/WordLight"));
        Assert.True(Directory.Exists(home + "/.config/Other"));
    }

    [Fact]
    public void CancelTouchesNothing() {
        MakeWordLightLeftovers();
        Cleanup("Cancel");
        foreach (string key in WordLightKeys) Assert.True(HasKey(key), key);
        foreach (string key in ValueKeys) Assert.Contains("WordLight", Values(key));
        foreach (string folder in Folders) Assert.True(File.Exists(Local + "/" + folder + "/file"), folder);
        Assert.True(Directory.Exists(home + "/.config/WordLight"));
        // Cancel must not create the log at all.
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void YesRemovesEverythingOfWordLight() {
        MakeWordLightLeftovers();
        Cleanup("Yes", "WordLight cleanup successful...");
        AssertOnlyWordLightIsGone();
        Assert.False(Directory.Exists(Local + "/WordLight-Data"));
        string log = File.ReadAllText(Log);
        // The path-named value is logged as a CR key.
        Assert.Contains("Removing CR key: C:\\WordLight\\WordLight.exe.FriendlyAppName", log);
        // The program joins these paths with backslashes, giving mixed separators in the log.
        Assert.Contains("Removing " + Local + "\\WordLight-Data\\", log);
        Assert.Contains("Removing " + home + "/.config\\WordLight", log);
    }

    [Fact]
    public void NoKeepsTheDataFolder() {
        MakeWordLightLeftovers();
        Cleanup("No", "WordLight cleanup successful...");
        AssertOnlyWordLightIsGone();
        Assert.True(File.Exists(Local + "/WordLight-Data/file"));
        string log = File.ReadAllText(Log);
        Assert.Contains("(except score or audio downloads and data files)", log);
        // On No, the data folder is not even mentioned in the log.
        Assert.DoesNotContain("WordLight-Data", log);
    }

    [Fact]
    public void ArchivedVersionsAreRemoved() {
        // Two word..tion_1 folders sit under the Apps/2.0 tree, one inside its Data branch, and
        // othe..tion_1 must be kept.
        foreach (string folder in new[] { "Apps/2.0/AB.C/DE.F/word..tion_1", "Apps/2.0/Data/GH.I/JK.L/word..tion_1/Data", "Apps/2.0/AB.C/DE.F/othe..tion_1" })
            Folder(folder);
        Cleanup("Yes", "WordLight cleanup successful...");
        Assert.False(Directory.Exists(Local + "/Apps/2.0/AB.C/DE.F/word..tion_1"));
        // The whole folder goes, not just its Data child.
        Assert.False(Directory.Exists(Local + "/Apps/2.0/Data/GH.I/JK.L/word..tion_1"));
        Assert.True(File.Exists(Local + "/Apps/2.0/AB.C/DE.F/othe..tion_1/file"));
    }

    // An uninstaller that notes in $HOME/uninstalls how it was run.
    void Uninstaller(string path) {
        // Appends the script's own path and arguments to $HOME/uninstalls.
        File.WriteAllText(path, "#!/bin/sh\necho \"$0 $*\" >> \"$HOME/uninstalls\"\n");
        Run("chmod", "+x \"" + path + "\"");
    }

    [Fact]
    public void PreV4AppRunsItsOwnUninstaller() {
        Folder("WordLight");
        Uninstaller(Local + "/WordLight/Update.exe");
        Uninstaller(home + "/Other.exe");
        // Version 3.2.1 sends the program down the pre v4 path.
        Key(Windows + "Uninstall\\WordLight", "DisplayName=WordLight", "DisplayVersion=3.2.1", "UninstallString=" + Local + "/WordLight/Update.exe --uninstall");
        Key(Windows + "Uninstall\\Other", "DisplayName=Other App", "DisplayVersion=3.0", "UninstallString=" + home + "/Other.exe --uninstall");
        Cleanup("Yes", "WordLight cleanup successful...");
        // Exactly one line, so the program added -s to the WordLight uninstall string and never
        // ran Other.exe.
        Assert.Equal(Local + "/WordLight/Update.exe --uninstall -s\n", File.ReadAllText(home + "/uninstalls"));
        Assert.Contains("Uninstalling pre v4 Windows app", File.ReadAllText(Log));
        Assert.True(HasKey(Windows + "Uninstall\\Other"));
    }

    [Fact]
    public void V4AppUninstallsThroughRundll32() {
        const string arguments = "dfshim.dll,ShArpMaintain WordLight.application, Culture=neutral, PublicKeyToken=abc, processorArchitecture=msil";
        // Version 4.0.2 selects the v4 path.
        Key(Windows + "Uninstall\\WordLight", "DisplayName=WordLight", "DisplayVersion=4.0.2", "UninstallString=rundll32.exe " + arguments);
        Assert.Contains("rundll32.exe " + arguments + "\n", Cleanup("Yes", "WordLight cleanup successful..."));
        Assert.Contains("Uninstalling v4+ Windows app", File.ReadAllText(Log));
    }

    [Fact]
    public void UnwritableLogIsReportedAndTheCleanupGoesOn() {
        // A directory at the log path makes the log file unwritable, so an untitled error dialog
        // comes before the result dialog.
        Directory.CreateDirectory(Log);
        Folder("WordLight");
        Cleanup("Yes", "OK", "WordLight cleanup incomplete...");
        // The cleanup still removed the folder despite the failed log.
        Assert.False(Directory.Exists(Local + "/WordLight"));
    }
}
