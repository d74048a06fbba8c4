/*
 * Identifies top-level windows and the processes behind them, and brings a chosen window to the
 * foreground. Describe turns one handle into a WinInfo (frame bounds, opacity, title, class,
 * topmost layer, app and minimized flags) and resolves its process through OwnerPid and the cached
 * Proc lookup. All, AppWindows, Front and At build on Describe, while FindApp and MainWindowOf
 * search the AppWindows list. ProcJson and WinJson turn the results into Obj maps. Higher and
 * Elevated compare token elevation, and Focus switches the foreground and then polls until the
 * switch shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LanreVo.OsHelper
{
    /// <summary>
    /// Process identity as Proc fills it; Proc starts every string as empty, so none of them is
    /// null.
    /// </summary>
    internal sealed class ProcInfo
    {
        public uint Pid;
        public string Name;     // Chrome, Notepad
        public string Exe;      // chrome.exe, notepad.exe
        public string Path;     // where it lives on disk
    }

    /// <summary>
    /// Snapshot of one top-level window as Describe builds it; X and Y come from Bounds in screen
    /// pixels, and W and H are clamped at zero.
    /// </summary>
    internal sealed class WinInfo
    {
        public IntPtr Hwnd;
        public ProcInfo Proc;
        public string Title, Cls;
        public int X, Y, W, H;
        /// <summary>
        /// Set by Describe to 3 for WS_EX_TOPMOST windows and to 0 otherwise.
        /// </summary>
        public int Layer;
        /// <summary>
        /// Ranges from 0 to 1: 0 for click-through windows, the layered alpha byte divided by 255
        /// when one is set, and 1 otherwise.
        /// </summary>
        public double Alpha;
        public bool App;
        public bool Minimized;
    }

    internal static class Wins
    {
        /// <summary>
        /// Keyed by pid and filled by Proc on first lookup, with no eviction here, so a pid later
        /// reused by another program still returns the first entry.
        /// </summary>
        private static readonly Dictionary<uint, ProcInfo> Procs = new Dictionary<uint, ProcInfo>();

        public static ProcInfo Proc(uint pid)
        {
            // Resolution runs as follows: the image path comes from a limited-query handle, Exe is
            // its lowercased file name, and Name is its trimmed FileDescription. For example, a
            // path ending in notepad.exe with the description "Notepad" gives Exe "notepad.exe"
            // and Name "Notepad".
            ProcInfo cached;
            if (Procs.TryGetValue(pid, out cached)) return cached;
            var info = new ProcInfo { Pid = pid, Name = "", Exe = "", Path = "" };
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h != IntPtr.Zero)
            {
                try
                {
                    var sb = new StringBuilder(1024);
                    // Passed in as the buffer capacity and returned as the count of characters
                    // written, so ToString(0, size) takes exactly the path.
                    int size = sb.Capacity;
                    if (Native.QueryFullProcessImageName(h, 0, sb, ref size))
                        info.Path = sb.ToString(0, size);
                }
                finally { Native.CloseHandle(h); }
            }
            if (info.Path.Length > 0)
            {
                info.Exe = System.IO.Path.GetFileName(info.Path).ToLowerInvariant();
                try
                {
                    var v = FileVersionInfo.GetVersionInfo(info.Path);
                    string d = v.FileDescription;
                    if (!string.IsNullOrWhiteSpace(d)) info.Name = d.Trim();
                }
                catch { }
            }
            // Reached when OpenProcess or the path query failed, or the description was blank.
            // ProcessName "chrome" then gives Exe "chrome.exe" and Name "chrome".
            if (info.Exe.Length == 0 || info.Name.Length == 0)
            {
                try
                {
                    var p = Process.GetProcessById((int)pid);
                    if (info.Exe.Length == 0) info.Exe = (p.ProcessName + ".exe").ToLowerInvariant();
                    if (info.Name.Length == 0) info.Name = p.ProcessName;
                }
                catch { }
            }
            // Last fallback strips ".exe" from Exe; if every lookup failed, Exe is empty and Name
            // stays empty too.
            if (info.Name.Length == 0)
                info.Name = info.Exe.EndsWith(".exe") ? info.Exe.Substring(0, info.Exe.Length - 4) : info.Exe;
            Procs[pid] = info;
            return info;
        }

        public static string Text(IntPtr hwnd)
        {
            // A zero or negative length gives ""; the buffer is capped at 4096, so a longer title
            // comes back truncated.
            int n = Native.GetWindowTextLength(hwnd);
            if (n <= 0) return "";
            var sb = new StringBuilder(Math.Min(n + 1, 4096));
            Native.GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string ClassOf(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            Native.GetClassName(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        // A cloaked window occupies its rectangle, is "visible" and has
        // dimensions, yet is not shown.  Cloaking is the tell, and it costs
        // one call.
        public static bool Cloaked(IntPtr hwnd)
        {
            try
            {
                // 4 is the size of the int; a failed DWM call or an exception both count as not
                // cloaked.
                int cloaked;
                return Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Frames hosted by applicationframehost.exe belong to the host process, so the first child
        /// window with a different, nonzero pid is taken as the real app. With no such child, the
        /// host pid is kept.
        /// </summary>
        public static uint OwnerPid(IntPtr hwnd)
        {
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            if (Proc(pid).Exe != "applicationframehost.exe") return pid;
            uint inner = 0;
            Native.EnumChildWindows(hwnd, (child, _) =>
            {
                uint p;
                Native.GetWindowThreadProcessId(child, out p);
                if (p != pid && p != 0) { inner = p; return false; }
                return true;
            }, IntPtr.Zero);
            return inner == 0 ? pid : inner;
        }

        public static bool Bounds(IntPtr hwnd, out Native.RECT r)
        {
            // DWM gives the real frame; GetWindowRect adds an invisible shadow
            // border that throws a cropped screenshot off by several pixels.
            try
            {
                // The DWM rectangle is used only when the call succeeds and the rectangle is
                // non-empty; otherwise GetWindowRect decides both r and the result.
                if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out r,
                                                 Marshal.SizeOf(typeof(Native.RECT))) == 0
                    && r.Right > r.Left && r.Bottom > r.Top)
                    return true;
            }
            catch { }
            return Native.GetWindowRect(hwnd, out r);
        }

        public static WinInfo Describe(IntPtr hwnd)
        {
            Native.RECT r;
            // The return value is ignored; degenerate extents end up as zero width or height
            // through Math.Max below.
            Bounds(hwnd, out r);

            long ex = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
            long style = Native.GetWindowLong(hwnd, Native.GWL_STYLE);

            double alpha = 1.0;
            // Transparency is checked before layering, so a window with both styles reports alpha
            // 0.
            if ((ex & Native.WS_EX_TRANSPARENT) != 0)
            {
                alpha = 0;   // click-through: alpha was never the point
            }
            else if ((ex & Native.WS_EX_LAYERED) != 0)
            {
                byte a; uint flags, key;
                // An alpha byte of 128 gives about 0.502; a layered window using only a color key,
                // without LWA_ALPHA, keeps alpha 1.
                if (Native.GetLayeredWindowAttributes(hwnd, out key, out a, out flags)
                    && (flags & Native.LWA_ALPHA) != 0) alpha = a / 255.0;
            }

            string title = Text(hwnd);
            IntPtr owner = Native.GetWindow(hwnd, Native.GW_OWNER);
            bool toolWin = (ex & Native.WS_EX_TOOLWINDOW) != 0;
            bool appWin = (ex & Native.WS_EX_APPWINDOW) != 0;

            // Minimized is true when either the style bit or IsIconic says so.
            return new WinInfo
            {
                Hwnd = hwnd,
                Proc = Proc(OwnerPid(hwnd)),
                Title = title,
                Cls = ClassOf(hwnd),
                X = r.Left, Y = r.Top,
                W = Math.Max(0, r.Right - r.Left), H = Math.Max(0, r.Bottom - r.Top),
                Layer = (ex & Native.WS_EX_TOPMOST) != 0 ? 3 : 0,
                Alpha = alpha,
                // An app window has a title and is either unowned and not a
                // tool window, or explicitly asked for the taskbar.
                App = ((owner == IntPtr.Zero && !toolWin) || appWin) && title.Length > 0,
                Minimized = (style & Native.WS_MINIMIZE) != 0 || Native.IsIconic(hwnd),
            };
        }

        /// <summary>
        /// Keeps windows that are visible, uncloaked, not minimized and of positive size, in
        /// EnumWindows order; unlike AppWindows, it ignores the App flag.
        /// </summary>
        public static List<WinInfo> All()
        {
            var list = new List<WinInfo>();
            Native.EnumWindows((hwnd, _) =>
            {
                if (!Native.IsWindowVisible(hwnd) || Cloaked(hwnd)) return true;
                var w = Describe(hwnd);
                if (w.Minimized) return true;
                if (w.W <= 0 || w.H <= 0) return true;
                list.Add(w);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Filters on visibility, cloaking and the App flag only, so minimized app windows are
        /// included; FindApp and MainWindowOf search this list.
        /// </summary>
        public static List<WinInfo> AppWindows()
        {
            var list = new List<WinInfo>();
            Native.EnumWindows((hwnd, _) =>
            {
                if (!Native.IsWindowVisible(hwnd) || Cloaked(hwnd)) return true;
                var w = Describe(hwnd);
                if (!w.App) return true;
                list.Add(w);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        public static Obj ProcJson(ProcInfo p, WinInfo w = null)
        {
            // The exe name is emitted under "bundle"; title and class are added only when a window
            // is passed.
            var o = new Obj { ["pid"] = (long)p.Pid, ["name"] = p.Name, ["bundle"] = p.Exe };
            if (w != null) { o["title"] = w.Title; o["cls"] = w.Cls; }
            return o;
        }

        public static Obj WinJson(WinInfo w)
        {
            // Extends the ProcJson map with layer, alpha, geometry and the App flag.
            var o = ProcJson(w.Proc, w);
            o["layer"] = w.Layer;
            o["alpha"] = w.Alpha;
            o["x"] = w.X; o["y"] = w.Y; o["width"] = w.W; o["height"] = w.H;
            o["app"] = w.App;
            return o;
        }

        public static WinInfo Front()
        {
            IntPtr h = Native.GetForegroundWindow();
            if (h == IntPtr.Zero) return null;
            // The foreground handle may be a child; its root is the real window.
            IntPtr root = Native.GetAncestor(h, 2 /*GA_ROOT*/);
            // Falls back to the handle itself when GetAncestor returns no root.
            return Describe(root != IntPtr.Zero ? root : h);
        }

        public static WinInfo At(int x, int y)
        {
            IntPtr h = Native.WindowFromPoint(new Native.POINT { X = x, Y = y });
            if (h == IntPtr.Zero) return null;
            IntPtr root = Native.GetAncestor(h, 2);
            return Describe(root != IntPtr.Zero ? root : h);
        }

        // True when a process is running with higher privileges than this one.
        // Input and focus requests from a lower-privileged process do not
        // reach such a window, so it is worth reporting up front.
        public static bool Higher(uint pid)
        {
            // If this process is itself elevated, nothing counts as higher. A target that cannot
            // even be opened for a limited query counts as higher.
            if (pid == 0) return false;
            // Passing false here means an unreadable own token is treated as not elevated, so the
            // check goes on to the target.
            if (Elevated(Native.GetCurrentProcess(), unknownIsHigher: false)) return false;
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return true;      // can't even open for this → elevated
            try { return Elevated(h, unknownIsHigher: true); }
            finally { Native.CloseHandle(h); }
        }

        /// <summary>
        /// Reads TokenElevation as a 4-byte int, where nonzero means elevated; if the token or its
        /// information cannot be read, it returns the default the caller passes in.
        /// </summary>
        private static bool Elevated(IntPtr process, bool unknownIsHigher)
        {
            IntPtr token;
            if (!Native.OpenProcessToken(process, Native.TOKEN_QUERY, out token)) return unknownIsHigher;
            try
            {
                int v, len;
                if (!Native.GetTokenInformation(token, Native.TOKEN_ELEVATION, out v, 4, out len)) return unknownIsHigher;
                return v != 0;
            }
            finally { Native.CloseHandle(token); }
        }

        // Windows refuses to let a background process take the foreground.
        // Restore the window if minimised, nudge the input, then attach to
        // the current foreground thread's input for the duration of the
        // calls so that SetForegroundWindow is honoured.
        public static bool Focus(IntPtr hwnd)
        {
            if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
            Input.Nudge();
            IntPtr before = Native.GetForegroundWindow();
            uint fgThread, ourThread, fgProc;
            fgThread = before != IntPtr.Zero ? Native.GetWindowThreadProcessId(before, out fgProc) : 0;
            ourThread = Native.GetCurrentThreadId();
            // The attach is attempted only when another thread owns the foreground; attached
            // records success so the finally block undoes only a real attach.
            bool attached = fgThread != 0 && fgThread != ourThread
                            && Native.AttachThreadInput(ourThread, fgThread, true);
            try
            {
                Native.BringWindowToTop(hwnd);
                Native.SetForegroundWindow(hwnd);
                Native.ShowWindow(hwnd, Native.SW_SHOW);
            }
            finally
            {
                if (attached) Native.AttachThreadInput(ourThread, fgThread, false);
            }
            // Up to ~300 ms.  The switch is not done the instant the call
            // returns, and a caller that acts before it has landed
            // intermittently presses the wrong window.
            for (int i = 0; i < 10; i++)
            {
                // Compares the root of the current foreground window with hwnd, checking up to 10
                // times with 30 ms sleeps; false only means the switch was not seen within that
                // window.
                if (Native.GetAncestor(Native.GetForegroundWindow(), 2) == hwnd) return true;
                Thread.Sleep(30);
            }
            return false;
        }

        public static WinInfo MainWindowOf(uint pid)
        {
            // Returns the first app window with that pid in enumeration order, or null.
            foreach (var w in AppWindows())
                if (w.Proc.Pid == pid) return w;
            return null;
        }

        /// <summary>
        /// Null becomes "", and case and surrounding spaces are dropped before any comparison.
        /// </summary>
        public static string Norm(string s) { return (s ?? "").Trim().ToLowerInvariant(); }

        // Match an app by what a user would type: "Chrome", "chrome.exe",
        // or part of either.  Exact exe or name first, then part of the
        // name, then part of the window title.
        public static WinInfo FindApp(string name)
        {
            // For example, " Chrome.EXE " becomes "chrome". An empty name passes the Contains
            // checks below, so it returns the first app window unless an exact pass matches first.
            string want = Norm(name);
            if (want.EndsWith(".exe")) want = want.Substring(0, want.Length - 4);
            var wins = AppWindows();
            foreach (var w in wins)
            {
                // Strips ".exe" so that "chrome" matches "chrome.exe" on the exact pass.
                string exe = w.Proc.Exe.EndsWith(".exe") ? w.Proc.Exe.Substring(0, w.Proc.Exe.Length - 4) : w.Proc.Exe;
                if (exe == want || Norm(w.Proc.Name) == want) return w;
            }
            foreach (var w in wins)
                if (Norm(w.Proc.Name).Contains(want)) return w;
            foreach (var w in wins)
                if (Norm(w.Title).Contains(want)) return w;
            return null;
        }
    }
}
