using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LanreVo.OsHelper.Tests
{
    public class JobTests
    {
        private static List<Dictionary<string, object>> List(Dictionary<string, object> answer, string key)
        {
            return ((IEnumerable)answer[key]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void WindowsListsAnOpenWindowWithItsClassProcessAndBox()
        {
            using (var m = new XMessage("Fenster", 30, 40))
            {
                var w = List(Desk.Ask("windows")[0], "windows").Find(o => (string)o["title"] == "Fenster");
                Assert.Equal("Xmessage", w["cls"]);
                Assert.Equal(m.Proc.Id, (int)w["pid"]);
                Assert.True((int)w["width"] > 0 && (int)w["height"] > 0);
                Assert.Equal(true, w["app"]);
            }
        }

        [Fact]
        public void AppsNamesTheWindowsExecutable()
        {
            using (var m = new XMessage("Anwendung", 30, 40))
            {
                var a = List(Desk.Ask("apps")[0], "apps").Find(o => (string)o["title"] == "Anwendung");
                Assert.Equal("xmessage", a["bundle"]);
                Assert.Equal(m.Proc.Id, (int)a["pid"]);
            }
        }

        [Fact]
        public void FrontIsTheWindowWithTheFocus()
        {
            using (var m = new XMessage("Vorne", 30, 40))
            {
                X.Focus(m.Win.Hwnd);
                Assert.Equal("Vorne", Desk.Ask("front")[0]["title"]);
            }
        }

        [Fact]
        public void AtFindsTheWindowUnderAPoint()
        {
            using (var m = new XMessage("Punkt", 300, 400))
                Assert.Equal("Punkt", Desk.Ask("at " + (m.Win.X + 5) + " " + (m.Win.Y + 5))[0]["title"]);
        }

        [Fact]
        public void FocusBringsAnAppToTheFrontByNameOrPid()
        {
            using (var a = new XMessage("Notizen", 30, 40))
            using (var b = new XMessage("Rechner", 300, 40))
            {
                X.Focus(b.Win.Hwnd);
                var answers = Desk.Ask("focus notizen", "front", "focus " + b.Proc.Id, "front");
                Assert.Equal(true, answers[0]["focused"]);
                Assert.Equal("Notizen", answers[1]["title"]);
                Assert.Equal(true, answers[2]["focused"]);
                Assert.Equal("Rechner", answers[3]["title"]);
            }
        }

        [Fact]
        public void FindAppTakesTheExeOrNameThenPartOfTheNameThenPartOfTheTitle()
        {
            using (new XMessage("Notes", 30, 40))
            {
                IntPtr other = X.Window(IntPtr.Zero, "Log", "xmessage Quittung", 30, 40, 200, 100);   // on top
                try
                {
                    Assert.Equal("Notes", Wins.FindApp("XMessage.exe").Title);
                    Assert.Equal("Notes", Wins.FindApp("messag").Title);
                    Assert.Equal("xmessage Quittung", Wins.FindApp("quittung").Title);
                }
                finally { X.Destroy(other); }
            }
        }

        [Fact]
        public void ErrorsAnswerInGermanAndTheHelperGoesOn()
        {
            X.Focus(new IntPtr(1));
            var answers = Desk.Ask("bogus", "focus Nirgendwo", "at 1", "front", "scan");
            Assert.Equal("Unbekannter Befehl: bogus", answers[0]["error"]);
            Assert.Equal("Keine App gefunden: Nirgendwo", answers[1]["error"]);
            Assert.Equal("Erwartet: at X Y", answers[2]["error"]);
            Assert.Equal("Kein Fenster vorne.", answers[3]["error"]);
            Assert.Equal("Kein Fenster vorne.", answers[4]["error"]);
        }

        [Fact]
        public void ScanReportsTheNamedVisibleControlsOfTheFrontWindow()
        {
            IntPtr form = X.Form();
            try
            {
                var e = List(Desk.Ask("scan")[0], "elements");
                Assert.Equal(3, e.Count);   // no name, under 4 px and hidden are left out
                var button = e.Find(o => (string)o["label"] == "Speichern");
                var edit = e.Find(o => (string)o["label"] == "Hallo Welt");
                var text = e.Find(o => (string)o["label"] == "Name:");
                Assert.Equal(new object[] { "button", 210, 170, 80, 24, "accessibility" },
                             new[] { button["role"], button["x"], button["y"], button["width"], button["height"], button["source"] });
                Assert.Equal(new object[] { "text field", "Hallo Welt", 210, 210 }, new[] { edit["role"], edit["value"], edit["x"], edit["y"] });
                Assert.Equal(new object[] { "text", 210, 250 }, new[] { text["role"], text["x"], text["y"] });
                X.Destroy(form);
                form = X.Form(1480);   // on the second monitor
                Assert.Equal(3, Desk.Ask("scan")[0]["accessibilityCount"]);
            }
            finally { X.Destroy(form); }
        }

        [Fact]
        public void ScanOcrReadsTextThatOnlyThePixelsHold()
        {
            using (var m = new XMessage("Lesen", 100, 120))
            {
                X.Focus(m.Win.Hwnd);
                var answer = Desk.Ask("scan ocr")[0];
                var t = List(answer, "elements").Find(o => (string)o["source"] == "ocr");
                Assert.Contains("Save changes", (string)t["label"]);
                Assert.InRange((int)t["x"], m.Win.X, m.Win.X + m.Win.W);
                Assert.InRange((int)t["y"], m.Win.Y, m.Win.Y + m.Win.H);
                Assert.False(answer.ContainsKey("ocrError"));
            }
        }

        [Fact]
        public void ScanOcrWithoutTesseractStillAnswersTheAccessibilityElements()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            IntPtr form = X.Form();
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                var answer = Desk.Ask("scan ocr")[0];
                Assert.True(answer.ContainsKey("ocrError"));
                Assert.Equal(3, answer["accessibilityCount"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                X.Destroy(form);
            }
        }
    }
}
