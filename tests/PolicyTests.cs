/*
 * Checks Policy against fixed addresses and an extracted package. Trusted must accept only https
 * addresses on the portal host whose path is /pc or below it. It must reject other schemes, hosts,
 * ports, user info and parent-directory steps, even when percent-encoded or written with
 * backslashes. NavigationKey must map a /pc address to a section name, and give an empty string
 * otherwise. VerifyPackage must accept a freshly extracted package and throw InvalidDataException
 * once files.json and the files disagree.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace Pelnetec.Controller.Tests {
public class PolicyTests : Fixture {
    [Theory]
    [InlineData("https://portal.example/pc/", true)]
    [InlineData("https://portal.example/pc", true)]
    [InlineData("https://portal.example/pc/vault.php?q=%41#top", true)]
    [InlineData("http://portal.example/pc/", false)]
    [InlineData("https://other.example/pc/", false)]
    [InlineData("https://portal.example:8443/pc/", false)]
    [InlineData("https://user@portal.example/pc/", false)]
    [InlineData("https://portal.example/pc/%2e%2e/admin", false)]
    [InlineData("https://portal.example/pc\\..\\admin", false)]
    [InlineData("https://portal.example/pc/../admin", false)]
    [InlineData("https://portal.example/pcx/", false)]
    [InlineData("pc/", false)]
    [InlineData(null, false)]
    public void TrustsOnlyThePortalsPcPath(string address, bool trusted) { Assert.Equal(trusted, Policy.Trusted(address)); }

    /// <summary>
    /// /pc and product.php both give home, while a bare index.php gives devices; a next= query
    /// names the section in place of the page it is passed to, whether that page is /pc/ or
    /// index.php.
    /// </summary>
    [Theory]
    [InlineData("https://portal.example/pc/", "home")]
    [InlineData("https://portal.example/pc", "home")]
    [InlineData("https://portal.example/pc/product.php", "home")]
    [InlineData("https://portal.example/pc/index.php", "devices")]
    [InlineData("https://portal.example/pc/?next=devices.php", "devices")]
    [InlineData("https://portal.example/pc/?next=control.html", "control")]
    [InlineData("https://portal.example/pc/index.php?next=workspace.php", "workspace")]
    [InlineData("https://portal.example/pc/control.php", "control")]
    [InlineData("https://portal.example/pc/workspace.html", "workspace")]
    [InlineData("https://portal.example/pc/vault.php", "vault")]
    [InlineData("https://portal.example/pc/other.php", "")]
    [InlineData("https://other.example/pc/vault.php", "")]
    public void NavigationKeyNamesTheSection(string address, string key) { Assert.Equal(key, Policy.NavigationKey(address)); }

    [Theory]
    [InlineData("changed")]
    [InlineData("four entries")]
    [InlineData("no controller")]
    [InlineData("path")]
    public void VerifyPackageRefusesABrokenPackage(string fault) {
        // The first call proves that the untouched package passes, so the later throw can come
        // only from the fault.
        string dir = Extracted(), json = Path.Combine(dir, "files.json");
        Policy.VerifyPackage(dir);
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(json));
        if (fault == "changed") File.AppendAllText(Path.Combine(dir, "pelnetec.ico"), "x");
        // This leaves the manifest one entry short while the file itself stays on disk.
        if (fault == "four entries") manifest.Remove("pelnetec.ico");
        // The same value moves under another name, so the refusal must come from the missing
        // controller entry and not from a value mismatch.
        if (fault == "no controller") { manifest["Other.exe"] = manifest["PelnetecController.exe"]; manifest.Remove("PelnetecController.exe"); }
        // The listed file really exists in the subfolder with matching content, so only the slash
        // path itself can cause the refusal.
        if (fault == "path") { Directory.CreateDirectory(Path.Combine(dir, "sub")); File.Copy(Path.Combine(dir, "pelnetec.ico"), Path.Combine(dir, "sub", "pelnetec.ico")); manifest["sub/pelnetec.ico"] = manifest["pelnetec.ico"]; }
        // For the changed case the manifest is written back as it was, and only the icon differs.
        File.WriteAllText(json, new JavaScriptSerializer().Serialize(manifest));
        Assert.Throws<InvalidDataException>(() => Policy.VerifyPackage(dir));
    }
}
}
