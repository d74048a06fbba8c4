using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]   // one display, one focus

namespace LanreVo.OsHelper.Tests
{
    internal static class Desk
    {
        // The lines typed into the helper, and its answers.
        public static List<Dictionary<string, object>> Ask(params string[] lines)
        {
            var output = new StringWriter();
            Program.Run(new StringReader(string.Join("\n", lines)), output);
            var json = new JavaScriptSerializer();
            return output.ToString().Trim().Split('\n').Select(json.Deserialize<Dictionary<string, object>>).ToList();
        }
    }

    // An xmessage window titled by its name, open until disposed.
    internal sealed class XMessage : IDisposable
    {
        public readonly Process Proc;
        public readonly WinInfo Win;

        public XMessage(string name, int x, int y)
        {
            Proc = Process.Start("xmessage", "-name " + name + " -geometry +" + x + "+" + y + " \"Save changes?\"");
            for (int i = 0; i < 100 && Win == null; i++, Thread.Sleep(50))
                Win = Wins.AppWindows().Find(w => w.Title == name && w.Proc.Pid == Proc.Id);
        }

        public void Dispose() { Proc.Kill(); Proc.WaitForExit(); }
    }

    // Windows of the tests' own, through libX11.
    internal static class X
    {
        private struct ClassHint { public string Name, Class; }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] private static extern IntPtr XCreateSimpleWindow(IntPtr d, IntPtr parent, int x, int y, uint w, uint h, uint border, UIntPtr fg, UIntPtr bg);
        [DllImport("libX11.so.6")] private static extern int XStoreName(IntPtr d, IntPtr w, string name);
        [DllImport("libX11.so.6")] private static extern int XSetClassHint(IntPtr d, IntPtr w, ref ClassHint hint);
        [DllImport("libX11.so.6")] private static extern int XMapWindow(IntPtr d, IntPtr w);
        [DllImport("libX11.so.6")] private static extern int XDestroyWindow(IntPtr d, IntPtr w);
        [DllImport("libX11.so.6")] private static extern int XSetInputFocus(IntPtr d, IntPtr w, int revertTo, IntPtr time);
        [DllImport("libX11.so.6")] private static extern int XSync(IntPtr d, bool discard);

        private static readonly IntPtr D = XOpenDisplay(null);

        public static IntPtr Window(IntPtr parent, string cls, string name, int x, int y, uint w, uint h, bool mapped = true)
        {
            IntPtr win = XCreateSimpleWindow(D, parent == IntPtr.Zero ? XDefaultRootWindow(D) : parent, x, y, w, h, 0, UIntPtr.Zero, UIntPtr.Zero);
            var hint = new ClassHint { Name = cls.ToLowerInvariant(), Class = cls };
            XSetClassHint(D, win, ref hint);
            XStoreName(D, win, name);
            if (mapped) XMapWindow(D, win);
            XSync(D, false);
            return win;
        }

        // A dialog at x,150 with a named Button, Edit and Static, and three children that Scan leaves out.
        public static IntPtr Form(int x = 200)
        {
            IntPtr top = Window(IntPtr.Zero, "Dialog", "Formular", x, 150, 300, 200);
            Window(top, "Button", "Speichern", 10, 20, 80, 24);
            Window(top, "Edit", "Hallo Welt", 10, 60, 150, 22);
            Window(top, "Static", "Name:", 10, 100, 60, 16);
            Window(top, "Button", "", 100, 20, 80, 24);
            Window(top, "Button", "Winzig", 200, 20, 3, 3);
            Window(top, "Button", "Versteckt", 200, 60, 80, 24, mapped: false);
            Focus(top);
            return top;
        }

        // PointerRoot (1) is no window: the focus follows the pointer.
        public static void Focus(IntPtr w) { XSetInputFocus(D, w, 1, IntPtr.Zero); XSync(D, false); }

        public static void Destroy(IntPtr w) { XDestroyWindow(D, w); XSync(D, false); }
    }
}
