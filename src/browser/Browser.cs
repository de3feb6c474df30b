/*
 * Opens Program's guarded portal window under another title.
 */
using System;
using System.Windows.Forms;

namespace Pelnetec.Controller {
public static class Browser {
    [STAThread] public static void Main() { Application.Run(Program.Window("撼心浏览器")); }
}
}
