// Stand-in for the framework's UIAutomationClient.dll, for Mono: the members OsHelper's Scan uses.
// An element is a window, as UI Automation's own proxy sees classic Win32 controls, read through
// user32.dll; properties are read when asked, so a cache request holds nothing.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public class Condition { }

    public static class Automation
    {
        public static readonly Condition ControlViewCondition = new Condition();
    }

    public sealed class CacheRequest
    {
        public Condition TreeFilter { get; set; }
        public void Add(AutomationProperty property) { }
        public IDisposable Activate() { return new Scope(); }

        private sealed class Scope : IDisposable { public void Dispose() { } }
    }

    public class ValuePattern
    {
        public static readonly AutomationProperty ValueProperty = new AutomationProperty();
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        private TreeWalker() { }

        public AutomationElement GetFirstChild(AutomationElement element, CacheRequest request)
        {
            return AutomationElement.Of(User32.GetWindow(element.Hwnd, 5 /*GW_CHILD*/));
        }

        public AutomationElement GetNextSibling(AutomationElement element, CacheRequest request)
        {
            return AutomationElement.Of(User32.GetWindow(element.Hwnd, 2 /*GW_HWNDNEXT*/));
        }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty(),
            ControlTypeProperty = new AutomationProperty(), BoundingRectangleProperty = new AutomationProperty(),
            IsOffscreenProperty = new AutomationProperty(), HelpTextProperty = new AutomationProperty(),
            AutomationIdProperty = new AutomationProperty(), IsPasswordProperty = new AutomationProperty();

        internal readonly IntPtr Hwnd;
        private readonly bool top;

        private AutomationElement(IntPtr hwnd, bool top) { Hwnd = hwnd; this.top = top; }

        internal static AutomationElement Of(IntPtr hwnd)
        {
            return hwnd == IntPtr.Zero ? null : new AutomationElement(hwnd, false);
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            return new AutomationElement(hwnd, true);
        }

        // One window, one element.
        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            return ReferenceEquals(left, right)
                   || (!ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.Hwnd == right.Hwnd);
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }

        public object GetCachedPropertyValue(AutomationProperty property)
        {
            return GetCachedPropertyValue(property, false);
        }

        public object GetCachedPropertyValue(AutomationProperty property, bool ignoreDefaultValue)
        {
            if (property == ControlTypeProperty) return top ? ControlType.Window : Kind(ClassName());
            if (property == NameProperty) return Text();
            if (property == ValuePattern.ValueProperty) return ClassName() == "Edit" ? Text() : "";
            if (property == IsOffscreenProperty) return !User32.IsWindowVisible(Hwnd);
            if (property == IsPasswordProperty) return false;
            if (property == BoundingRectangleProperty)
            {
                User32.RECT r;
                if (!User32.GetWindowRect(Hwnd, out r)) return Rect.Empty;
                return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            }
            return "";   // HelpText, AutomationId: classic controls have none
        }

        private static ControlType Kind(string cls)
        {
            switch (cls)
            {
                case "Button": return ControlType.Button;
                case "Edit": return ControlType.Edit;
                case "Static": return ControlType.Text;
                default: return ControlType.Pane;
            }
        }

        private string Text()
        {
            var sb = new StringBuilder(User32.GetWindowTextLength(Hwnd) + 1);
            User32.GetWindowText(Hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        private string ClassName()
        {
            var sb = new StringBuilder(256);
            User32.GetClassName(Hwnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }

    internal static class User32
    {
        public struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    }
}
