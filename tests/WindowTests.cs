/*
 * Runs each extracted executable's real entry point on a background STA thread and waits for its
 * form to open. It then simulates navigations by invoking WebBrowser's protected OnNavigating on
 * the UI thread. Reading back Cancel shows the window's handler decision without loading any page.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Pelnetec.Controller.Tests {
// The two programs as installed: each extracted exe's own Main, until its window shows (needs a display: Xvfb).
public class WindowTests : Fixture {
    Form Start(string exe) {
        MethodInfo main = Assembly.LoadFrom(Path.Combine(Extracted(), exe)).EntryPoint;
        Thread ui = new Thread(() => main.Invoke(null, null)) { IsBackground = true }; ui.SetApartmentState(ApartmentState.STA); ui.Start();
        // 300 polls of 100 ms give about 30 seconds; if no form has opened by then, OpenForms[0]
        // fails.
        for (int i = 0; i < 300 && Application.OpenForms.Count == 0; i++) Thread.Sleep(100);
        return Application.OpenForms[0];
    }
    static bool Cancels(Form form, string address) {
        var e = new WebBrowserNavigatingEventArgs(new Uri(address), "");
        // Controls may only be touched on the thread that owns the form, so the call goes through
        // Invoke.
        form.Invoke((Action)(() => typeof(WebBrowser).GetMethod("OnNavigating", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Controls[0], new object[] { e })));
        return e.Cancel;
    }
    /// <summary>
    /// Closing in finally ends the window's message loop even when an assertion fails.
    /// </summary>
    void Check(string exe, string title) {
        Form form = Start(exe);
        try {
            Assert.Equal(title, form.Text);
            Assert.IsType<WebBrowser>(form.Controls[0]);
            Assert.False(Cancels(form, "https://portal.example/pc/vault.php"));
            Assert.True(Cancels(form, "https://other.example/pc/"));
        } finally { form.Invoke((Action)form.Close); }
    }
    [Fact] public void ControllerOpensItsPortalWindow() { Check("PelnetecController.exe", Policy.Product); }
    [Fact] public void BrowserOpensTheSameWindowTitled撼心浏览器() { Check("PelnetecBrowser.exe", "撼心浏览器"); }
}
}
