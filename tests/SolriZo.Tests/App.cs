using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolriZo.Tests
{
    /// <summary>
    /// The program's window, started once for all tests as Program.Main starts it: Form1 on its
    /// own UI thread, whose Load starts the TCP server on port 6340.
    /// </summary>
    static class App
    {
        private static Form1 form;

        public static Form1 Form
        {
            get
            {
                if (form == null)
                {
                    ManualResetEvent created = new ManualResetEvent(false);
                    Thread ui = new Thread(() =>
                    {
                        form = new Form1();
                        form.Load += (s, e) => created.Set();
                        Application.Run(form);
                    });
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.IsBackground = true;
                    ui.Start();
                    created.WaitOne(30000);
                    WaitFor(() => Log.Contains(System.Net.Dns.GetHostName()), 10000);
                }
                return form;
            }
        }

        public static string Log
        {
            get { return (string)Form.Invoke(new Func<string>(() => form.textBoxStatus.Text)); }
        }

        public static void ClearLog()
        {
            Form.Invoke(new Action(() => form.textBoxStatus.Text = ""));
        }

        public static T Field<T>(string name)
        {
            return (T)Form.Invoke(new Func<object>(() =>
                typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form)));
        }

        /// <summary>
        /// Runs a handler of the window, such as btnMore_Click, on its UI thread.
        /// </summary>
        public static void Click(string handler)
        {
            MethodInfo method = typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            Form.Invoke(new Action(() => method.Invoke(form, new object[] { form, EventArgs.Empty })));
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static void WaitForLog(string text, int milliseconds = 15000)
        {
            Assert.True(WaitFor(() => Log.Contains(text), milliseconds), "log lacks \"" + text + "\":\n" + Log);
        }
    }
}
