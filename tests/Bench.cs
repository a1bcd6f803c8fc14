using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Connect;
using Director;
using FTD2XX_NET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Director.Tests
{
    /// <summary>
    /// Puts a line file in place for the FTDI stand-in, opens the dongle on it, and answers the
    /// message boxes that the code shows.
    /// </summary>
    static class Bench
    {
        public static readonly string Sample = File.ReadAllText("line.txt");

        static readonly BlockingCollection<Action> uiJobs = new BlockingCollection<Action>();
        static readonly Thread ui = StartUi();

        /// <summary>
        /// The tests' one UI thread for the whole run, as a WinForms program has. It is the only
        /// one to make a WindowsFormsSynchronizationContext, so what the code posts reaches it.
        /// </summary>
        static Thread StartUi()
        {
            Thread t = new Thread(() =>
            {
                foreach (Action job in uiJobs.GetConsumingEnumerable())
                    job();
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        /// <summary>
        /// Runs the job on the UI thread and hands back its result or its exception.
        /// </summary>
        public static T Ui<T>(Func<T> job)
        {
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            uiJobs.Add(() =>
            {
                try
                {
                    done.SetResult(job());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Ui(Action job)
        {
            Ui(() => { job(); return true; });
        }

        public static Line Line { get { return FTDI.Equipment; } }

        public static void UseLine(string lineText)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, lineText);
            Environment.SetEnvironmentVariable("DIRECTOR_CONNECT_LINE", path);
        }

        public static DirectorConnect Open(string lineText = null)
        {
            UseLine(lineText ?? Sample);
            DirectorConnect dc = new DirectorConnect();
            Assert.True(dc.Scan());
            return dc;
        }

        public static BriretixDMX Dmx(string lineText = null)
        {
            return new BriretixDMX(Open(lineText));
        }

        public static DmxDevice Device(int i)
        {
            return Line.Devices[i];
        }

        public static BriretixDmxDeviceInfo Info(int i)
        {
            return new BriretixDmxDeviceInfo(Device(i).Info());
        }

        /// <summary>
        /// Runs the job inside a WinForms message loop on the UI thread, as the program's own forms
        /// would, until it has ended and no message box is open.
        /// </summary>
        public static void Loop(Func<Task> job)
        {
            if (Thread.CurrentThread != ui)
            {
                Ui(() => Loop(job));
                return;
            }
            Task task = null;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 10 };
            t.Tick += (s, e) =>
            {
                if (task == null)
                    task = job();
                else if (task.IsCompleted && !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"))
                    Application.ExitThread();
            };
            t.Start();
            Application.Run();
            t.Dispose();
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs the action on the UI thread; each message box that opens meanwhile is answered with
        /// the given result, and every other open form is handed to the user action. Returns
        /// "caption: text" of each message box.
        /// </summary>
        public static List<string> Dialogs(Action action, DialogResult answer = DialogResult.OK, Action<Form> user = null)
        {
            if (Thread.CurrentThread != ui)
                return Ui(() => Dialogs(action, answer, user));
            List<string> seen = new List<string>();
            HashSet<Form> done = new HashSet<Form>();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f.GetType().Name == "MessageBoxForm" && f.Visible && done.Add(f))
                    {
                        seen.Add(f.Text + ": " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.DialogResult = answer;
                    }
                    else if (user != null && f.GetType().Name != "MessageBoxForm")
                        user(f);
                }
            };
            t.Start();
            try
            {
                action();
            }
            finally
            {
                t.Dispose();
            }
            return seen;
        }
    }
}
