/*
 * Drives Setup against folders under the fixture root and a per-test registry key. Install runs
 * Setup.Install with a RegisterAt step that writes two shortcuts and no legacy ones. It returns
 * null for a fresh install and a backup folder for an upgrade. An optional fault action lets a
 * test throw partway through the install. The tests check extraction, upgrade with rollback,
 * refusal of foreign folders and shortcuts, and an uninstall that keeps logs.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Pelnetec.Controller.Tests {
public class SetupTests : Fixture {
    /// <summary>
    /// The exact set of files an extraction yields; an installed folder also holds
    /// ControllerSetup.exe.
    /// </summary>
    static readonly string[] Package = { ".pelnetec-controller", "files.json", "PelnetecController.exe", "PelnetecController.exe.config", "PelnetecBrowser.exe", "PelnetecBrowser.exe.config", "pelnetec.ico" };
    string Target { get { return Path.Combine(Root, "Programs", "PelnetecController"); } }
    string Link(string name) { return Path.Combine(Root, name + ".lnk"); }
    static string TargetOf(string shortcut) { return new WScript.Shell().CreateShortcut(shortcut).TargetPath; }
    string Install(Action<string> fault = null) { return Setup.Install(Target, t => Setup.RegisterAt(t, Key, new[] { Link("撼心互联"), Link("撼心浏览器") }, new string[0]), fault); }

    [Fact]
    public void ExtractLeavesTheVerifiedPackageInANewFolderOnly() {
        string dir = Path.Combine(Root, "out");
        Assert.Equal(0, Setup.Main(new[] { "--extract=" + dir }));
        Assert.Equal(Package.OrderBy(f => f, StringComparer.Ordinal), Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Policy.VerifyPackage(dir);
        // Extracting into an existing folder must throw IOException, so extraction never merges
        // with earlier content.
        Assert.Throws<IOException>(() => Setup.Extract(dir));
    }

    [Fact]
    public void InstallPlacesThePackageShortcutsAndKey() {
        Assert.Null(Install());
        foreach (var f in Package.Concat(new[] { "ControllerSetup.exe" })) Assert.True(File.Exists(Path.Combine(Target, f)), f);
        Assert.Equal(Path.Combine(Target, "PelnetecController.exe"), TargetOf(Link("撼心互联")));
        Assert.Equal(Path.Combine(Target, "PelnetecBrowser.exe"), TargetOf(Link("撼心浏览器")));
        using (var key = Registry.CurrentUser.OpenSubKey(Key)) {
            Assert.Equal("0.1.30-dashboard1", key.GetValue("DisplayVersion"));
            Assert.Equal("\"" + Path.Combine(Target, "ControllerSetup.exe") + "\" --uninstall", key.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void UpgradeKeepsTheOldInstallAndRestoresItAfterAFault() {
        string log = Path.Combine(Target, "log", "a.log");
        // The log file stands for user data: the upgrade must move the whole old folder, log
        // included, into the returned backup and leave the new install without it.
        Install(); Directory.CreateDirectory(Path.GetDirectoryName(log)); File.WriteAllText(log, "");
        string backup = Install();
        Assert.True(File.Exists(Path.Combine(backup, "log", "a.log")) && File.Exists(Path.Combine(backup, "PelnetecController.exe")));
        Assert.False(File.Exists(log));
        Directory.CreateDirectory(Path.GetDirectoryName(log)); File.WriteAllText(log, "");
        // The fault throws mid-install; the exception must reach the caller, and the previous
        // install, with its recreated log, must be back in place.
        Assert.Throws<InvalidOperationException>(() => Install(t => { throw new InvalidOperationException(); }));
        Assert.True(File.Exists(log) && File.Exists(Path.Combine(Target, "PelnetecController.exe")));
    }

    [Fact]
    public void InstallRefusesAFolderThatIsNotThisProductsAndChangesNothing() {
        // A folder holding an unknown file must be refused before anything is written, including
        // the registry key.
        Directory.CreateDirectory(Target); File.WriteAllText(Path.Combine(Target, "mine.txt"), "");
        Assert.Throws<IOException>(() => Install());
        Assert.Equal(new[] { Path.Combine(Target, "mine.txt") }, Directory.GetFileSystemEntries(Target));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        // Even a real install of this product is refused once an unknown file or an unknown cache
        // folder is added.
        Directory.Delete(Target, true); Install(); File.WriteAllText(Path.Combine(Target, "mine.txt"), "");
        Assert.Throws<IOException>(() => Install());
        File.Delete(Path.Combine(Target, "mine.txt")); Directory.CreateDirectory(Path.Combine(Target, "cache"));
        Assert.Throws<IOException>(() => Install());
        // After these refusals no extra folder is left beside the target, apart from any whose
        // name contains -stage-.
        Assert.Equal(new[] { Target }, Directory.GetDirectories(Path.GetDirectoryName(Target)).Where(d => !d.Contains("-stage-")));
    }

    [Fact]
    public void UninstallRemovesFilesShortcutsAndKeyButKeepsLogs() {
        string[] links = { Link("撼心互联"), Link("撼心浏览器") };
        Install();
        // Null means nothing had to be kept, so the whole folder, both shortcuts and the key are
        // gone.
        Assert.Null(Setup.RemoveInstalled(Target, () => Setup.UnregisterAt(Target, Key, links)));
        Assert.False(Directory.Exists(Target) || links.Any(File.Exists));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        Install(); Directory.CreateDirectory(Path.Combine(Target, "log")); File.WriteAllText(Path.Combine(Target, "log", "a.log"), "");
        // With a log present, removal returns a folder that keeps only the log subtree and no
        // top-level files.
        string kept = Setup.RemoveInstalled(Target, () => Setup.UnregisterAt(Target, Key, links));
        Assert.True(File.Exists(Path.Combine(kept, "log", "a.log")));
        Assert.Equal(new string[0], Directory.GetFiles(kept));
    }

    [Fact]
    public void ShortcutsKeepAnotherProgramsAndReplaceOwnedLegacyOnes() {
        string foreign = Link("撼心互联"), legacy = Link("撼心互联桌面控制端");
        // A shortcut with the product's name that targets another program must make Install throw
        // and must stay untouched.
        var shortcut = new WScript.Shell().CreateShortcut(foreign); shortcut.TargetPath = "/usr/bin/other.exe"; shortcut.Save();
        Assert.Throws<IOException>(() => Install());
        Assert.Equal("/usr/bin/other.exe", TargetOf(foreign));
        File.Delete(foreign); Install();
        // A legacy-named shortcut that targets the installed controller counts as owned, so
        // RegisterAt deletes it while it writes the new one.
        shortcut = new WScript.Shell().CreateShortcut(legacy); shortcut.TargetPath = Path.Combine(Target, "PelnetecController.exe"); shortcut.Save();
        Setup.RegisterAt(Target, Key, new[] { foreign }, new[] { legacy });
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(foreign));
    }
}
}
