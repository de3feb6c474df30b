/*
 * Builds the one application window: a full-size WebBrowser that opens Policy.Root and cancels
 * every navigation Policy.Trusted rejects.
 */
using System;
using System.Windows.Forms;

namespace Pelnetec.Controller {
public static class Program {
    [STAThread] public static void Main() { Application.Run(Window(Policy.Product)); }
    public static Form Window(string title) {
        Form form = new Form { Text = title, Width = 1280, Height = 800 };
        WebBrowser web = new WebBrowser { Dock = DockStyle.Fill };
        web.Navigating += (s, e) => { if (!Policy.Trusted(e.Url.OriginalString)) e.Cancel = true; };
        // The handler is attached before Navigate, so the first load is checked as well.
        form.Controls.Add(web); web.Navigate(Policy.Root);
        return form;
    }
}
}
