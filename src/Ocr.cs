using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace LanreVo.OsHelper
{
    internal static class Ocr
    {
        private const int Scale = 3;   // the engine misses small UI text at 1×

        // The front window's text read off its pixels by tesseract, a line an element.
        public static List<Element> Run()
        {
            var w = Wins.Front();
            if (w == null) throw new HelperError("Kein Fenster vorne.");
            Native.RECT r;
            Wins.Bounds(w.Hwnd, out r);
            string png = Path.GetTempFileName();
            try
            {
                using (var shot = new Bitmap(r.Right - r.Left, r.Bottom - r.Top))
                {
                    using (var g = Graphics.FromImage(shot))
                        g.CopyFromScreen(r.Left, r.Top, 0, 0, shot.Size);
                    using (var big = new Bitmap(shot.Width * Scale, shot.Height * Scale))
                    {
                        using (var g = Graphics.FromImage(big))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;   // bilinear blurs it past reading
                            g.DrawImage(shot, 0, 0, big.Width, big.Height);
                        }
                        big.Save(png, ImageFormat.Png);
                    }
                }
                var start = new ProcessStartInfo("tesseract", "\"" + png + "\" stdout tsv")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (var p = Process.Start(start))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    string tsv = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new HelperError("Texterkennung fehlgeschlagen: " + err.Result.Trim());
                    return Lines(tsv, r.Left, r.Top);
                }
            }
            finally { File.Delete(png); }
        }

        // TSV columns: level … left top width height conf text; level 4 is a line, 5 a word of it.
        private static List<Element> Lines(string tsv, int x, int y)
        {
            var lines = new List<Element>();
            Element line = null;
            foreach (string row in tsv.Split('\n'))
            {
                string[] c = row.Split('\t');
                if (c.Length < 12 || c[0] == "level") continue;
                if (c[0] == "4")
                {
                    line = new Element
                    {
                        Role = "text", Label = "", Source = "ocr",
                        X = x + int.Parse(c[6]) / Scale, Y = y + int.Parse(c[7]) / Scale,
                        W = int.Parse(c[8]) / Scale, H = int.Parse(c[9]) / Scale,
                    };
                    lines.Add(line);
                }
                else if (c[0] == "5" && line != null && c[11].Trim().Length > 0)
                    line.Label = (line.Label + " " + c[11].Trim()).Trim();
            }
            lines.RemoveAll(e => e.Label.Length == 0);
            return lines;
        }
    }
}
