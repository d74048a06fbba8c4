using System;
using System.Globalization;
using System.IO;

namespace LanreVo.OsHelper
{
    // The bridge types one command a line; each gets one JSON line back.
    internal static class Program
    {
        private static void Main()
        {
            Run(Console.In, Console.Out);
        }

        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Obj answer;
                try { answer = Answer(line.Trim()); }
                catch (HelperError e) { answer = new Obj { ["error"] = e.Message }; }
                output.WriteLine(answer);
                output.Flush();
            }
        }

        private static Obj Answer(string line)
        {
            switch (line)
            {
                case "windows": return new Obj { ["windows"] = Wins.All().ConvertAll(Wins.WinJson) };
                case "apps": return new Obj { ["apps"] = Wins.AppWindows().ConvertAll(w => Wins.ProcJson(w.Proc, w)) };
                case "front": return Found(Wins.Front(), "Kein Fenster vorne.");
                case "scan": return Scan.Run(false);
                case "scan ocr": return Scan.Run(true);
            }
            string[] a = line.Split(new[] { ' ' }, 2);
            if (a.Length == 2 && a[0] == "at")
            {
                string[] xy = a[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int x, y;
                if (xy.Length != 2 || !int.TryParse(xy[0], out x) || !int.TryParse(xy[1], out y))
                    throw new HelperError("Erwartet: at X Y");
                return Found(Wins.At(x, y), "Kein Fenster bei " + x + ", " + y + ".");
            }
            if (a.Length == 2 && a[0] == "focus") return Focus(a[1].Trim());
            throw new HelperError("Unbekannter Befehl: " + line);
        }

        private static Obj Found(WinInfo w, string none)
        {
            if (w == null) throw new HelperError(none);
            return Wins.WinJson(w);
        }

        // A name, or a pid when it is all digits.
        private static Obj Focus(string app)
        {
            uint pid;
            WinInfo w = uint.TryParse(app, NumberStyles.None, CultureInfo.InvariantCulture, out pid)
                ? Wins.MainWindowOf(pid) : Wins.FindApp(app);
            if (w == null) throw new HelperError("Keine App gefunden: " + app);
            if (Wins.Higher(w.Proc.Pid))
                throw new HelperError(w.Proc.Name + " läuft mit höheren Rechten; der Fokus bleibt, wo er ist.");
            var o = Wins.WinJson(w);
            o["focused"] = Wins.Focus(w.Hwnd);
            return o;
        }
    }
}
