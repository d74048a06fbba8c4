using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;

namespace LanreVo.OsHelper
{
    /// <summary>
    /// Walks the foreground window's control view through UIA, then adds OCR lines only where that
    /// walk found nothing.
    /// </summary>
    internal static class Scan
    {
        /// <summary>
        /// Checked with "&gt;" before each add, so a walk can end holding 501 elements.
        /// </summary>
        private const int MaxElements = 500;
        /// <summary>
        /// One budget for the whole scan. The clock starts before the walk and is read again after
        /// OCR, so OCR time counts against it too.
        /// </summary>
        private const int BudgetMs = 9000;

        // Control types that carry something the bridge would act on.  Bulk
        // containers (Pane, Group, ToolBar…) are walked through but not
        // reported — their children are what matters, and reporting them all
        // would blow straight past MaxElements on a busy window.
        private static readonly Dictionary<ControlType, string> Roles = new Dictionary<ControlType, string>
        {
            { ControlType.Button, "button" },
            { ControlType.SplitButton, "button" },
            { ControlType.Hyperlink, "link" },
            { ControlType.Edit, "text field" },
            { ControlType.Text, "text" },
            { ControlType.Image, "image" },
            { ControlType.CheckBox, "checkbox" },
            { ControlType.RadioButton, "radio" },
            { ControlType.ComboBox, "combo box" },
            { ControlType.MenuItem, "menu item" },
            { ControlType.TabItem, "tab" },
            { ControlType.Slider, "slider" },
            { ControlType.ListItem, "list item" },
            { ControlType.TreeItem, "tree item" },
            { ControlType.DataItem, "list item" },
            { ControlType.HeaderItem, "header" },
            { ControlType.Spinner, "stepper" },
            // Browsers and webviews live under a single Document.  It is not
            // reported itself, but everything inside it is walked deeper.
            { ControlType.Document, "web content" },
        };

        /// <summary>
        /// These types are walked into at any depth even though most are never reported. Any other
        /// type below depth 3 is entered only if it is itself reported.
        /// </summary>
        private static readonly HashSet<ControlType> Containers = new HashSet<ControlType>
        {
            ControlType.Document, ControlType.Group, ControlType.Pane,
            ControlType.List, ControlType.Tree, ControlType.Tab,
            ControlType.ToolBar, ControlType.MenuBar, ControlType.Menu,
            ControlType.Custom, ControlType.DataGrid, ControlType.Table,
            ControlType.Window, ControlType.StatusBar,
        };

        // One round trip for the lot.  Fetching properties one at a time over
        // UIA's marshalled interface is most of the cost of a walk.
        private static CacheRequest Cache()
        {
            var cr = new CacheRequest();
            cr.Add(AutomationElement.NameProperty);
            cr.Add(AutomationElement.ControlTypeProperty);
            cr.Add(AutomationElement.BoundingRectangleProperty);
            cr.Add(AutomationElement.IsOffscreenProperty);
            cr.Add(AutomationElement.HelpTextProperty);
            cr.Add(AutomationElement.AutomationIdProperty);
            cr.Add(AutomationElement.IsPasswordProperty);
            cr.Add(ValuePattern.ValueProperty);
            cr.TreeFilter = Automation.ControlViewCondition; // skip layout noise
            return cr;
        }

        private static string Str(AutomationElement el, AutomationProperty p)
        {
            // Missing, unsupported or non-string values, and reads that throw, all come back as an
            // empty string, so callers only test Length.
            try { return el.GetCachedPropertyValue(p, true) as string ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Null means "do not report": an unmapped type, unreadable or tiny bounds, a position off
        /// the screen rectangle, or no usable label.
        /// </summary>
        private static Element Info(AutomationElement el, ControlType type, Rect screen)
        {
            string role;
            if (!Roles.TryGetValue(type, out role)) return null;
            Rect r;
            try { r = (Rect)el.GetCachedPropertyValue(AutomationElement.BoundingRectangleProperty); }
            catch { return null; }
            // Anything under 4 px on either side is dropped.
            if (r.IsEmpty || r.Width < 4 || r.Height < 4) return null;
            // Off-screen is how UIA reports items scrolled out of view.
            if (r.Right < screen.Left || r.Bottom < screen.Top || r.Left > screen.Right || r.Top > screen.Bottom) return null;
            // If IsOffscreen cannot be read, the element is kept.
            try { if ((bool)el.GetCachedPropertyValue(AutomationElement.IsOffscreenProperty)) return null; } catch { }

            string label = Str(el, AutomationElement.NameProperty).Trim();
            // A label of 200 characters or more counts as unusable, so an overlong Name falls back
            // to HelpText and then to AutomationId.
            if (label.Length == 0 || label.Length >= 200) label = Str(el, AutomationElement.HelpTextProperty).Trim();
            if (label.Length == 0 || label.Length >= 200) label = Str(el, AutomationElement.AutomationIdProperty).Trim();
            if (label.Length == 0 || label.Length >= 200) return null;

            string value = null;
            bool secure = false;
            // A password field never has its value read, and a failed check reads as not secure.
            try { secure = el.GetCachedPropertyValue(AutomationElement.IsPasswordProperty) is bool v && v; } catch { }
            if (!secure)
            {
                string v = Str(el, ValuePattern.ValueProperty);
                // An empty value stays null. A longer one is cut to its first 500 characters.
                if (v.Length > 0) value = v.Length > 500 ? v.Substring(0, 500) : v;
            }

            return new Element
            {
                Role = role,
                Label = label,
                Value = value,
                X = (int)Math.Round(r.X),
                Y = (int)Math.Round(r.Y),
                W = (int)Math.Round(r.Width),
                H = (int)Math.Round(r.Height),
                Source = "accessibility"
            };
        }

        private static void Walk(AutomationElement el, CacheRequest cr, int depth, int maxDepth,
                                 bool inWeb, Rect screen, List<Element> results, Stopwatch sw)
        {
            if (depth > maxDepth || results.Count > MaxElements || sw.ElapsedMilliseconds > BudgetMs) return;
            AutomationElement child;
            // Failing to reach the children ends only this branch; anything already added stays in
            // results.
            try { child = TreeWalker.ControlViewWalker.GetFirstChild(el, cr); }
            catch { return; }
            while (child != null)
            {
                // Checked per sibling as well, because one container can hold hundreds of
                // children.
                if (results.Count > MaxElements || sw.ElapsedMilliseconds > BudgetMs) return;
                ControlType type = null;
                // An element whose type cannot be read is skipped together with its whole subtree.
                try { type = child.GetCachedPropertyValue(AutomationElement.ControlTypeProperty) as ControlType; } catch { }
                if (type != null)
                {
                    // Once inside a Document, every descendant is treated as web content.
                    bool web = inWeb || type == ControlType.Document;
                    bool report = Roles.ContainsKey(type) && type != ControlType.Document;
                    if (report)
                    {
                        var e = Info(child, type, screen);
                        if (e != null) results.Add(e);
                    }
                    // Web subtrees may go to depth 15, not the 8 that Run passes in. The limit
                    // chosen here applies to the entire subtree below.
                    int limit = web ? 15 : maxDepth;
                    if (Containers.Contains(type) || report || depth < 3)
                        Walk(child, cr, depth + 1, limit, web, screen, results, sw);
                }
                // A failed sibling lookup ends the loop but keeps what was collected.
                try { child = TreeWalker.ControlViewWalker.GetNextSibling(child, cr); }
                catch { break; }
            }
        }

        public static Obj Run(bool ocr)
        {
            var w = Wins.Front();
            if (w == null) throw new HelperError("Kein Fenster vorne.");
            // Info tests element bounds against this rectangle.
            Rect screen = new Rect(Native.GetSystemMetrics(76), Native.GetSystemMetrics(77), Native.GetSystemMetrics(78), Native.GetSystemMetrics(79));
            var sw = Stopwatch.StartNew();

            var axResults = new List<Element>();
            try
            {
                var cr = Cache();
                AutomationElement root;
                // Only FromHandle needs the activation. Walk passes cr to each walker call itself.
                using (cr.Activate())
                    root = AutomationElement.FromHandle(w.Hwnd);
                Walk(root, cr, 0, 8, false, screen, axResults, sw);
            }
            catch (ElementNotAvailableException) { }   // window closed mid-walk

            List<Element> ocrResults = new List<Element>();
            string ocrError = null;
            if (ocr)
            {
                // An OCR failure does not fail the scan; it is reported as ocrError with the
                // exception type and message.
                try { ocrResults = Ocr.Run(); }
                catch (Exception ex) { ocrError = ex.GetType().Name + ": " + ex.Message; }
            }
            // OCR is here for the cases an absent accessibility tree leaves
            // out (a <canvas> webview, an ocean of WebGL tiles): it is evidence
            // about what the pixels say, not about what the app built.
            // Anything OCR finds somewhere the accessibility tree already
            // covers adds nothing — it is the same word, read off the pixels —
            // and would only double every label.  So an OCR line is kept only
            // where the accessibility tree found nothing at all.
            var merged = new List<Element>(axResults);
            foreach (var t in ocrResults)
            {
                // The centre uses integer division: a box at X=100 with W=41 gives cx=120. Edges
                // count as covered.
                int cx = t.X + t.W / 2, cy = t.Y + t.H / 2;
                bool covered = false;
                foreach (var a in axResults)
                    if (cx >= a.X && cx <= a.X + a.W && cy >= a.Y && cy <= a.Y + a.H) { covered = true; break; }
                if (!covered) merged.Add(t);
            }
            var seen = new HashSet<string>();
            var elements = new List<object>();
            foreach (var e in merged)
            {
                // The key is label plus top-left corner; role and size are ignored. Accessibility
                // entries come first in merged, so they win over a matching OCR line.
                string k = e.Label + "@" + e.X + "," + e.Y;
                if (!seen.Add(k)) continue;
                elements.Add(e.ToJson());
            }

            // elementCount is taken after de-duplication. The other two counts are raw, so
            // elementCount can be less than their sum.
            var o = new Obj
            {
                ["app"] = w.Proc.Name,
                ["elementCount"] = elements.Count,
                ["accessibilityCount"] = axResults.Count,
                ["ocrCount"] = ocrResults.Count,
                ["elements"] = elements,
            };
            if (ocrError != null) o["ocrError"] = ocrError;
            // Only the time budget sets this. Stopping at MaxElements does not.
            if (sw.ElapsedMilliseconds > BudgetMs) o["truncated"] = true;
            return o;
        }
    }
}
