// Stand-in for the Windows shell's WScript.Shell COM object (Mono has no COM), loaded by ControllerSetup as
// "WScript.Shell, WScriptShell". Only what the setup calls: CreateShortcut and the shortcut's TargetPath,
// WorkingDirectory, IconLocation, Description and Save. A shortcut is saved as a small text file, a value a line.
using System.IO;

namespace WScript {
public class Shell {
    /// <summary>
    /// Any path works here; WScript.Shell demands .lnk or .url.
    /// </summary>
    public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
}
public class Shortcut {
    readonly string path;
    public string TargetPath { get; set; } public string WorkingDirectory { get; set; } public string IconLocation { get; set; } public string Description { get; set; }
    public Shortcut(string path) {
        this.path = path; if (!File.Exists(path)) return;
        string[] v = File.ReadAllLines(path); TargetPath = v[0]; WorkingDirectory = v[1]; IconLocation = v[2]; Description = v[3];
    }
    public void Save() { File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation, Description }); }
}
}
