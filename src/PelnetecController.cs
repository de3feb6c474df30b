/*
 * Decides whether an address belongs to the portal, maps portal addresses to page keys, and checks
 * an installed folder against a hash manifest. Trusted admits only absolute URLs with Root's
 * scheme, host and port and a path under "pc". NavigationKey relies on Trusted and returns an
 * empty key for anything it rejects. VerifyPackage reads a JSON map of file names to hashes and
 * compares each entry with Hash's digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;

namespace Pelnetec.Controller {
public static class BuildInfo { public const string Version = "0.1.30-dashboard1"; public const string BuiltAt = "2026-11-19T22:25+08:00"; }
public static class Policy {
    public static Uri Root = new Uri(Site);
    public static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnetec", "Controller");
    public const string Site = "https://portal.example/pc/"; public const string Product = "示例科技 · 桌面控制端";
    public static string NavigationKey(string address) {
        if (!Trusted(address)) return "";
        Uri u = new Uri(address);
        string p = u.AbsolutePath;
        string target = HttpUtility.ParseQueryString(u.Query)["next"];
        // The root and index page branch on the "next" query value: "/pc/?next=control.php" gives
        // "control", "/pc/" with no "next" gives "home", and "/pc/index.php" with no "next" gives
        // "devices".
        if (p == "/pc/" || p == "/pc/index.php") {
            if (target == "control.html" || target == "control.php") return "control";
            if (target == "workspace.php" || target == "workspace.html") return "workspace";
            return p == "/pc/" && target == null ? "home" : "devices";
        }
        if (p == "/pc/vault.php") return "vault";
        if (p == "/pc" || p == "/pc/product.php") return "home";
        if (p == "/pc/control.php" || p == "/pc/control.html") return "control";
        if (p == "/pc/workspace.php" || p == "/pc/workspace.html") return "workspace";
        return "";
    }
    public static bool Trusted(string value) {
        // Any percent sign before the query or fragment, or any backslash anywhere, rejects the
        // address before parsing, so encoded or backslash path forms never reach the path check.
        if (value == null || value.Split('?','#')[0].IndexOf('%') >= 0 || value.IndexOf('\\') >= 0) return false;
        Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.UserInfo.Length > 0 || u.Scheme != Root.Scheme || u.IdnHost != Root.IdnHost || u.Port != Root.Port) return false;
        // The escaped path has no leading slash, so "/pc/x" arrives here as "pc/x". A percent sign
        // at this point means escaping changed a character, and the address is rejected.
        string path = u.GetComponents(UriComponents.Path, UriFormat.UriEscaped); if (path.IndexOf('%') >= 0 || path.IndexOf('\\') >= 0) return false;
        return path == "pc" || path.StartsWith("pc/", StringComparison.Ordinal);
    }
    /// <summary>
    /// Returns the SHA-256 digest as 64 lowercase hex characters with no dashes.
    /// </summary>
    public static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
    public static void VerifyPackage(string folder) {
        JavaScriptSerializer js = new JavaScriptSerializer();
        Dictionary<string, string> manifest = js.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, "files.json")));
        // Requires at least five entries, one of which must be the controller executable.
        if (manifest == null || manifest.Count < 5 || !manifest.ContainsKey("PelnetecController.exe")) throw new InvalidDataException("安装清单不完整");
        foreach (var item in manifest) {
            // Keys must be bare file names so that no entry points outside the folder. The hash
            // check is an exact string match, so an uppercase hex value in the manifest fails.
            if (Path.GetFileName(item.Key) != item.Key || item.Key == "." || item.Key == "..") throw new InvalidDataException("非法安装路径");
            if(Hash(Path.Combine(folder,item.Key))!=item.Value) throw new InvalidDataException("文件校验失败："+item.Key);
        }
    }
}
}
