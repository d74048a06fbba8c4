using System.Runtime.InteropServices;

namespace LanreVo.OsHelper
{
    internal static class Input
    {
        // Windows lets a process take the foreground right after it sent
        // input; a mouse move by nothing is input that changes nothing.
        public static void Nudge()
        {
            var move = new Native.INPUT
            {
                Type = Native.INPUT_MOUSE,
                Mi = new Native.MOUSEINPUT { Flags = Native.MOUSEEVENTF_MOVE },
            };
            Native.SendInput(1, new[] { move }, Marshal.SizeOf(typeof(Native.INPUT)));
        }
    }
}
