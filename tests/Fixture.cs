using System;
using System.IO;
using Microsoft.Win32;

namespace Pelnetec.Controller.Tests {
// A test's own temporary folder and HKCU key, removed after it; never the real install folder or Uninstall key.
public abstract class Fixture : IDisposable {
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "pelnetec-test-" + Guid.NewGuid().ToString("N"));
    protected readonly string Key = "Software\\PelnetecControllerTests\\" + Guid.NewGuid().ToString("N");
    protected Fixture() { Directory.CreateDirectory(Root); }
    /// <summary>
    /// Extract needs a folder that does not exist yet.
    /// </summary>
    protected string Extracted() { string dir = Path.Combine(Root, "package"); Setup.Extract(dir); return dir; }
    /// <summary>
    /// False: tests that never create the key, or uninstall it, dispose without error.
    /// </summary>
    public void Dispose() { Directory.Delete(Root, true); Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
}
}
