using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using IEProxyManagerWin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IEProxyManagerWin.Tests
{
    /// <summary>
    /// Keeps the settings and Mono's registry in a temporary folder, and reaches the program's
    /// private parts as its own code wires them.
    /// </summary>
    public abstract class Sandbox
    {
        static Sandbox()
        {
            string folder = Path.Combine(Path.GetTempPath(), "IEProxyManagerWin.Tests-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            // A failed assertion inside a modal loop ends the test instead of opening an error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        protected static void Store(int timeout, params string[] rules)
        {
            Settings.Default.Rules = new StringCollection();
            Settings.Default.Rules.AddRange(rules);
            Settings.Default.Timeout = timeout;
            Settings.Default.Save();
        }

        protected static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected static ToolStripItem Item(MainForm form, string field)
        {
            return Get<ToolStripItem>(form, field);
        }

        protected static ToolStripItem RuleItem(MainForm form, string text)
        {
            return RuleItems(form).Single(item => item.Text == text);
        }

        protected static List<ToolStripItem> RuleItems(MainForm form)
        {
            return Get<ToolStripMenuItem>(form, "rulesToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().ToList();
        }

        protected static List<Form> MessageBoxes()
        {
            // Mono's MessageBox is a form of its own.
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().DeclaringType == typeof(MessageBox)).ToList();
        }

        /// <summary>
        /// Runs act inside the modal loop that open starts, as a person acts on the open window.
        /// </summary>
        protected static void WhileOpen(Action open, Action act)
        {
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 100 })
            {
                timer.Tick += (sender, e) => { timer.Stop(); act(); };
                timer.Start();
                open();
            }
        }

        protected static void PumpUntil(Func<bool> condition)
        {
            for (DateTime end = DateTime.Now.AddSeconds(15); !condition() && DateTime.Now < end; Thread.Sleep(50))
            {
                Application.DoEvents();
            }
            Assert.True(condition());
        }
    }
}
