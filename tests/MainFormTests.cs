/*
 * Drives MainForm through its own menus and dialogs on the Windows Forms message loop and reads
 * its private fields by name through Get. Each test first saves settings with Store, then works
 * inside WithForm. Modal windows are operated from a timer by WhileOpen, and results that come
 * from the worker, such as the balloon text, are awaited with PumpUntil. Outcomes are checked in
 * the form's fields and menu items and in the settings reloaded from storage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IEProxyManagerWin.Configuration;
using IEProxyManagerWin.Properties;
using Xunit;

namespace IEProxyManagerWin.Tests
{
    public class MainFormTests : Sandbox
    {
        /// <summary>
        /// The balloon carries the form's latest status message, so its text is how these tests
        /// observe the worker.
        /// </summary>
        static string Balloon(MainForm form)
        {
            return Get<NotifyIcon>(form, "notifyIcon").BalloonTipText;
        }

        /// <summary>
        /// The form as Program.Main makes it; Exit, as a person ends the program, stops what the
        /// test left running.
        /// </summary>
        static void WithForm(Action<MainForm> test)
        {
            using (MainForm form = new MainForm())
            {
                try { test(form); }
                finally { Item(form, "closeToolStripMenuItem").PerformClick(); }
            }
        }

        // Application.Run shows its main form this way.
        static void Show(MainForm form)
        {
            form.Visible = true;
            // Waits for the first "IP Address: " report, so the worker has checked the address at
            // least once; PumpUntil fails the test after 15 seconds.
            PumpUntil(() => Balloon(form).StartsWith("IP Address: "));
        }

        static void OpenMenu(MainForm form)
        {
            ContextMenuStrip menu = Get<ContextMenuStrip>(form, "contextMenu");
            // The tests open the menu before reading its items, so that any update the form makes
            // on opening has run.
            menu.Show(0, 0);
            menu.Close();
        }

        // A dialog left open by a refused entry is closed, so that the test goes on to fail.
        static void Edit(MainForm form, string item, Action<RulesForm> act)
        {
            // MainForm keeps one RulesForm in a field. Clicking the menu item opens it modally,
            // and act runs 100 ms later inside that modal loop.
            RulesForm dialog = Get<RulesForm>(form, "rulesForm");
            WhileOpen(() => RuleItem(form, item).PerformClick(), () =>
            {
                act(dialog);
                if (dialog.Visible) { dialog.Close(); }
            });
        }

        static void Type(RulesForm dialog, string field, string text)
        {
            Get<TextBox>(dialog, field).Text = text;
        }

        // Returns how many message boxes the button opened; each is closed.
        static int Press(RulesForm dialog, string button)
        {
            int boxes = 0;
            WhileOpen(() => Get<Button>(dialog, button).PerformClick(), () =>
            {
                // Counted once, when the timer fires 100 ms after the click; a Save with valid
                // input closes the dialog without a box, giving 0.
                boxes = MessageBoxes().Count;
                MessageBoxes().ForEach(box => box.Close());
            });
            return boxes;
        }

        static string[] StoredRules()
        {
            // Reload drops the in-memory values, so the array shows what the form actually saved.
            Settings.Default.Reload();
            return Settings.Default.Rules.Cast<string>().ToArray();
        }

        [Fact]
        public void StartLoadsTheRulesAndStartsMonitoring()
        {
            // No Default line is stored, yet the loaded list ends with Default, so the form
            // supplies one.
            Store(1, "Default;*;", "Office;10.;proxy:8080");
            WithForm(form =>
            {
                Assert.Equal(new[] { "Office", "Default" }, Get<List<RuleElement>>(form, "rules").Select(r => r.Name));

                form.Visible = true;
                // The worker's reports wait for the form's own thread, which paints the balloon.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal("Monitoring Started: 2 rules loaded", Balloon(form));
                // Default is expected to win, which holds only when this machine's address does
                // not begin with "10.", Office's filter.
                string report = "IP Address: " + WorkerTests.Address() + "\r\nRule: Default (";
                PumpUntil(() => Balloon(form).StartsWith(report));
                Assert.True(Get<Worker>(form, "worker").Running);
            });
        }

        [Fact]
        public void LoadSettingsSkipsBrokenLinesAndPutsDefaultLast()
        {
            // Only Good and the first Default survive. "Broken;11." lacks a field, "Not
            // alphanumeric" has a space, NoFilter has no filter, 300 exceeds 255 and "proxy" has
            // no port. "good" repeats Good ignoring case, SameFilter repeats "10." and the second
            // Default is dropped.
            Store(7, "Default;*;default:8080", "Good;10.;", "Broken;11.", "Not alphanumeric;12.;", "NoFilter;;",
                "BadFilter;300.;", "BadProxy;13.;proxy", "good;14.;", "SameFilter;10.;", "Default;*;second:8080");
            WithForm(form =>
            {
                List<RuleElement> rules = Get<List<RuleElement>>(form, "rules");
                Assert.Equal(new[] { "Good;10.;", "Default;*;default:8080" }, rules.Select(r => r.Name + ";" + r.IpFilter + ";" + r.Proxy));
                Assert.Equal(7, Get<int>(form, "timeout"));
                // The rule items are followed by an item with no text and then Add....
                Assert.Equal(new[] { "Good", "Default", "", "Add..." }, RuleItems(form).Select(item => item.Text));
            });
        }

        [Fact]
        public void TheTrayIconAndItsMenuFollowTheState()
        {
            string here = WorkerTests.Address().Split('.')[0] + ".";
            // Here's filter is the first part of this machine's address and Office gets a
            // different first part, so only Here matches.
            Store(1, "Here;" + here + ";", "Office;" + (here == "10." ? "11." : "10.") + ";proxy:8080");
            WithForm(form =>
            {
                Show(form);
                NotifyIcon icon = Get<NotifyIcon>(form, "notifyIcon");
                int balloons = 0;
                icon.BalloonTipShown += (sender, e) => balloons++;
                // NotifyIcon offers no public way to raise a mouse press, so its non-public
                // OnMouseDown is called by reflection.
                MethodInfo mouseDown = typeof(NotifyIcon).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                mouseDown.Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0) });
                Assert.Equal(0, balloons);
                mouseDown.Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                Assert.Equal(1, balloons);

                OpenMenu(form);
                Assert.Equal("Stop", Item(form, "startToolStripMenuItem").Text);
                Assert.True(RuleItem(form, "Here").Font.Bold);
                Assert.False(RuleItem(form, "Office").Font.Bold);
                Assert.Equal(Color.MediumBlue, RuleItem(form, "Default").ForeColor);

                Item(form, "startToolStripMenuItem").PerformClick();
                // Stopping updates the balloon at once, with no pumping needed.
                Assert.Equal("Monitoring Stopped", Balloon(form));
                OpenMenu(form);
                Assert.Equal("Start", Item(form, "startToolStripMenuItem").Text);

                Item(form, "startToolStripMenuItem").PerformClick();
                PumpUntil(() => Get<Worker>(form, "worker").Running);
                OpenMenu(form);
                Assert.Equal("Stop", Item(form, "startToolStripMenuItem").Text);
            });
        }

        [Fact]
        public void AddSavesTheRuleBeforeDefaultAndRestartsMonitoring()
        {
            Store(1, "Office;10.;proxy:8080");
            WithForm(form =>
            {
                Show(form);
                Worker before = Get<Worker>(form, "worker");

                Edit(form, "Add...", dialog =>
                {
                    Type(dialog, "nameTextBox", "Home");
                    Type(dialog, "ipFilterTextBox", "192.168.");
                    Type(dialog, "proxyTextBox", "home:3128");
                    Press(dialog, "saveButton");
                });

                // Stored lines are name;filter;proxy. Home lands between Office and Default, and
                // the Default added on loading is saved too.
                Assert.Equal(new[] { "Office;10.;proxy:8080", "Home;192.168.;home:3128", "Default;*;" }, StoredRules());
                Assert.Equal(new[] { "Office", "Home", "Default", "", "Add..." }, RuleItems(form).Select(item => item.Text));
                // Saving replaces the worker object rather than reusing the running one.
                Assert.NotSame(before, Get<Worker>(form, "worker"));
                PumpUntil(() => Get<Worker>(form, "worker").Running);
            });
        }

        [Fact]
        public void RulesAreChangedAndDeletedButDefaultOnlyChangesItsProxy()
        {
            Store(1, "Office;10.;proxy:8080", "Home;192.168.;");
            WithForm(form =>
            {
                // Each Edit returns only after its dialog closes, so the three edits run one after
                // another on the same dialog.
                Edit(form, "Office", dialog => { Type(dialog, "proxyTextBox", "office:3128"); Press(dialog, "saveButton"); });
                Edit(form, "Home", dialog => Press(dialog, "deleteButton"));
                Edit(form, "Default", dialog =>
                {
                    Assert.False(Get<Button>(dialog, "deleteButton").Visible);
                    Assert.True(Get<TextBox>(dialog, "nameTextBox").ReadOnly && Get<TextBox>(dialog, "ipFilterTextBox").ReadOnly);
                    Type(dialog, "proxyTextBox", "default:8080");
                    Press(dialog, "saveButton");
                });

                Assert.Equal(new[] { "Office;10.;office:3128", "Default;*;default:8080" }, StoredRules());
                Assert.Equal(new[] { "Office", "Default", "", "Add..." }, RuleItems(form).Select(item => item.Text));
            });
        }

        [Fact]
        public void AnEntryWithoutANameIsRefused()
        {
            Store(1, "Office;10.;proxy:8080");
            WithForm(form =>
            {
                int refusals = 0;
                RulesForm dialog = Get<RulesForm>(form, "rulesForm");
                Edit(form, "Add...", d =>
                {
                    Type(dialog, "ipFilterTextBox", "192.168.");
                    refusals = Press(dialog, "saveButton");
                    // After the warning box is closed, the dialog is still open with the typed
                    // filter; Edit then closes it itself.
                    Assert.True(dialog.Visible);
                    Assert.Equal("192.168.", Get<TextBox>(dialog, "ipFilterTextBox").Text);
                });

                Assert.Equal(1, refusals);
                // Closing after a refusal leaves ItemChanged false and the rule list untouched.
                Assert.False(dialog.ItemChanged);
                Assert.Equal(new[] { "Office", "Default" }, Get<List<RuleElement>>(form, "rules").Select(r => r.Name));
            });
        }

        [Fact]
        public void AboutShowsOneMessageBoxAtATime()
        {
            Store(1);
            WithForm(form =>
            {
                ToolStripItem about = Item(form, "aboutToolStripMenuItem");
                int most = 0;
                WhileOpen(() => about.PerformClick(), () =>
                {
                    // The second click comes while the first box is open, so if it opened another
                    // modal box, the inner timer would count both. If it returns at once, the
                    // inner timer is disposed before it ticks, and the count comes from the next
                    // line.
                    WhileOpen(() => about.PerformClick(), () => most = MessageBoxes().Count);
                    most = Math.Max(most, MessageBoxes().Count);
                    MessageBoxes().ForEach(box => box.Close());
                });
                Assert.Equal(1, most);
            });
        }

        [Fact]
        public void ExitStopsMonitoringAndRemovesTheIcon()
        {
            Store(1);
            using (MainForm form = new MainForm())
            {
                EventHandler exit = null;
                exit = (sender, e) =>
                {
                    if (!Balloon(form).StartsWith("IP Address: ")) { return; }
                    Application.Idle -= exit;
                    Item(form, "closeToolStripMenuItem").PerformClick();
                };
                // Application.Run gives a real message loop. The handler waits for the first
                // report, unsubscribes so it acts only once, then exits through the menu.
                Application.Idle += exit;
                Application.Run(form);

                // Run returns once Exit has closed the form, so these asserts see its final state.
                Assert.Equal("Closing Application...", Balloon(form));
                Assert.Null(Get<Worker>(form, "worker"));
                Assert.Null(Get<NotifyIcon>(form, "notifyIcon").Icon);
            }
        }
    }
}
