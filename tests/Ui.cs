using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace GrooveMetronom.Tests
{
    // Reaches the window's own controls and methods, and lets its timers run.
    static class Ui
    {
        public static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        public static void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
        }

        // Pumps until the condition holds or the time is up; returns the condition.
        public static bool Until(Func<bool> cond, int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            return cond();
        }

        public static MainForm Open()
        {
            var f = new MainForm(null);
            f.Show();
            Pump(300);
            return f;
        }
    }
}
