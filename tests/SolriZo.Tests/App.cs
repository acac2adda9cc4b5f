using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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

        /// <summary>
        /// The log as the start left it, before any test cleared it.
        /// </summary>
        public static string StartupLog;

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
                        form.Shown += (s, e) => created.Set();
                        Application.Run(form);
                    });
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.IsBackground = true;
                    ui.Start();
                    created.WaitOne(30000);
                    WaitFor(() => Log.Contains(System.Net.Dns.GetHostName()), 10000);
                    StartupLog = Log;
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

        /// <summary>
        /// Answers the dialogs the next handler opens, one after the other, as a user would: a
        /// message box with OK, a file dialog with this file name and Open.
        /// </summary>
        public static void Answer(params string[] fileNames)
        {
            new Thread(() =>
            {
                foreach (string fileName in fileNames)
                {
                    Form dialog = null;
                    WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible)) != null, 15000);
                    dialog.Invoke(new Action(() =>
                    {
                        List<Control> controls = All(dialog).ToList();
                        if (fileName != null)
                            controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                        controls.OfType<Button>().First(b => new[] { "OK", "Open" }.Contains(b.Text.Replace("&", ""))).PerformClick();
                    }));
                    WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(dialog), 5000);
                }
            }) { IsBackground = true }.Start();
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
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
