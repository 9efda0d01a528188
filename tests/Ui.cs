using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace GrooveMetronom.Tests
{
    // Reaches the window's own controls and methods, clicks like the mouse does and lets its timers run.
    static class Ui
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, All).GetValue(o); }
        public static T Prop<T>(object o, string name) { return (T)o.GetType().GetProperty(name, All).GetValue(o); }
        public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, All).Invoke(o, args); }

        public static void Click(Control c, PointF p)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0);
            typeof(Control).GetMethod("OnMouseDown", All).Invoke(c, new object[] { e });
            typeof(Control).GetMethod("OnMouseUp", All).Invoke(c, new object[] { e });
        }

        public static PointF Centre(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }

        // Paints the control once, as the screen would, so that its hit areas are known.
        public static Bitmap Paint(Control c)
        {
            var bmp = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
            return bmp;
        }

        public static void Pump(int ms) { Until(() => false, ms); }

        // Pumps the window's messages until the condition holds or the time is up; returns the condition.
        public static bool Until(Func<bool> cond, int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            return cond();
        }

        // Runs the window in the program's own message loop (Application.Run, as Program.Main does), doing the
        // steps one after another, one every ms; the last one closes the window.
        public static void Run(Form f, int ms, params Action[] steps)
        {
            int i = 0;
            using (var t = new System.Windows.Forms.Timer { Interval = ms })
            {
                t.Tick += (s, e) => { if (i < steps.Length) steps[i++](); };
                t.Start();
                Application.Run(f);
            }
        }

        public static string Settings
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GrooveMetronom", "settings.ini"); }
        }

        // A new window; fresh unless keep says to start from the settings the last one saved.
        public static MainForm Open(bool keep = false)
        {
            if (!keep && System.IO.File.Exists(Settings)) System.IO.File.Delete(Settings);
            var f = new MainForm(null);
            f.Show();
            Pump(200);
            return f;
        }

        // Answers the next dialog that opens over the window (message box or file dialog) with the button named;
        // a dialog still open after that is closed.
        public static void Answer(string button, Action<Form> seen = null)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            Form dlg = null;
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                if (dlg != null) { t.Stop(); if (!dlg.IsDisposed && dlg.Visible) dlg.Close(); return; }
                dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
                if (dlg == null) return;
                try { if (seen != null) seen(dlg); } catch { }
                var b = Find<Button>(dlg).FirstOrDefault(x => x.Text.Replace("&", "") == button);
                if (b != null) b.PerformClick();
            };
            t.Start();
        }

        // The file name box of a file dialog: the combo box beside its "File name:" label.
        public static void FileName(Form dlg, string path)
        {
            var label = Find<Label>(dlg).First(l => l.Text == "File name:");
            Find<ComboBox>(dlg).Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => Math.Abs(c.Top - label.Top)).First().Text = path;
        }

        public static System.Collections.Generic.IEnumerable<T> Find<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (var k in Find<T>(c)) yield return k;
            }
        }
    }
}
