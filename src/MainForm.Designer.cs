using System;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Permissions;
using IEProxyManagerWin.Utils;
using IEProxyManagerWin.Properties;
using System.Windows.Forms;

namespace IEProxyManagerWin
{
    public class MainForm : Form
    {
        System.Threading.Thread workerThread;
        Worker worker;

        bool msgAboutVisible;
        RulesForm rulesForm;
        List<Configuration.RuleElement> rules;
        int timeout;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenu;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startupWithWindowsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem rulesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;

        public MainForm()
        {
            InitializeComponent();

            workerThread = null;
            worker = null;
            msgAboutVisible = false;
            rulesForm = new RulesForm();
            rules = new List<Configuration.RuleElement>();
            timeout = 15;

            LoadSettings();
            PrintRules();
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!this.IsHandleCreated) { this.CreateHandle(); value = false; }

            base.SetVisibleCore(value);

            Start(silent: false);
        }

        #region NotifyIcon Methods

        public void ShowInfo(MessageType msgType, string message)
        {
            switch (msgType)
            {
                case MessageType.Info: notifyIcon.BalloonTipIcon = ToolTipIcon.Info; break;
                case MessageType.Warning: notifyIcon.BalloonTipIcon = ToolTipIcon.Warning; break;
                default: notifyIcon.BalloonTipIcon = ToolTipIcon.Error; break;
            }

            notifyIcon.BalloonTipTitle = "IEProxyManager";
            notifyIcon.BalloonTipText = message;
            notifyIcon.ShowBalloonTip(1000);
        }

        private void notifyIcon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                notifyIcon.ShowBalloonTip(1000);
            }
        }

        #endregion

        #region Settings Methods

        private void Start(bool silent = false)
        {
            // The worker's reports reach the tray on the form's thread, which paints the balloon.
            worker = new Worker(rules, timeout, (msgType, message) => BeginInvoke(new Worker.MessageDelegate(ShowInfo), msgType, message));
            workerThread = new System.Threading.Thread(worker.Run);

            if (!silent)
            {
                ShowInfo(MessageType.Info, "Monitoring Started: " + rules.Count + " rule" + (rules.Count > 1 ? "s" : "") + " loaded");

                System.Threading.Thread.Sleep(1000);
            }

            workerThread.Start();
        }

        private void Stop(bool silent = false, string message = "Monitoring Stopped")
        {
            if (workerThread == null || !workerThread.IsAlive) { return; }

            workerThread.Abort();
            workerThread.Join();
            workerThread = null;
            worker = null;

            if (!silent)
            {
                ShowInfo(MessageType.Warning, message);
            }
        }

        private void Restart()
        {
            Stop(silent: true, message: "Monitoring Stopped");
            Start(silent: true);
        }
        
        private void LoadSettings()
        {
            Settings.Default.Reload();

            rules.Clear();

            string defaultProxy = null;

            foreach (string r in Settings.Default.Rules)
            {
                try
                {
                    string[] values = r.Split(';');
                    if (values.Length == 3)
                    {
                        string name = values[0].Trim();
                        string ipFilter = values[1].Trim();
                        string proxy = values[2].Trim();

                        if (String.IsNullOrEmpty(name)) { throw new Exception("Name must be defined"); }
                        if (!RulesForm.IsValidName(name)) { throw new Exception("Name must be alphanumeric"); }
                        if (String.IsNullOrEmpty(ipFilter)) { throw new Exception("IP filter must be defined"); }

                        if (name == "Default")
                        {
                            if (defaultProxy != null) { throw new Exception("Default rule can only be added once"); }
                            defaultProxy = proxy;
                            continue;
                        }

                        if (!RulesForm.IsValidIpFilter(ipFilter)) { throw new Exception("IP filter must be a full or partial IPv4 address"); }
                        if (!String.IsNullOrEmpty(proxy) && (!RulesForm.IsValidProxyAddress(proxy))) { throw new Exception("Proxy server must be empty or in the form address:port"); }

                        foreach (Configuration.RuleElement rule in rules)
                        {
                            if (rule.Name.ToLower() == name.ToLower()) { throw new Exception("Name already used"); }
                            if (rule.IpFilter == ipFilter) { throw new Exception("IP filter already used"); }
                        }

                        rules.Add(new Configuration.RuleElement() { Name = name, IpFilter = ipFilter, Proxy = proxy });
                    }
                } catch (Exception) { continue; }
            }

            rules.Add(new Configuration.RuleElement() { Name = "Default", IpFilter = "*", Proxy = (defaultProxy == null ? "" : defaultProxy) });

            timeout = Settings.Default.Timeout;
        }

        private void SaveSettings()
        {
            Settings.Default.Rules = new System.Collections.Specialized.StringCollection();

            foreach (Configuration.RuleElement rule in rules)
            {
                Settings.Default.Rules.Add(rule.Name + ";" + rule.IpFilter + ";" + rule.Proxy);
            }

            Settings.Default.Timeout = timeout;
            Settings.Default.Save();
        }

        private void PrintRules()
        {
            rulesToolStripMenuItem.DropDownItems.Clear();

            foreach (Configuration.RuleElement rule in rules)
            {
                ToolStripItem item = rulesToolStripMenuItem.DropDownItems.Add(rule.Name);
                item.Tag = rulesToolStripMenuItem.DropDownItems.Count - 1;
                item.Click += modifyToolStripMenuItem_Click;
            }

            rulesToolStripMenuItem.DropDownItems.Add("-");

            ToolStripItem AddItem = rulesToolStripMenuItem.DropDownItems.Add("Add...");
            AddItem.Click += modifyToolStripMenuItem_Click;    
        }
        #endregion

        #region ContextMenu Methods

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Stop(silent: false, message: "Closing Application...");
            System.Threading.Thread.Sleep(1000);

            notifyIcon.Dispose();
            Close();
        }

        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (worker != null && worker.Running) { Stop(); return; }

            Start();
        }

        private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            startToolStripMenuItem.Text = (worker != null && worker.Running ? "Stop" : "Start");
            startupWithWindowsToolStripMenuItem.Checked = IEProxyManagerWin.Utils.Regedit.GetStartup();

            if (notifyIcon.BalloonTipText != null)
            {
                Match info = Regex.Match(notifyIcon.BalloonTipText, @"Rule: (.*?) [(]");
                if (info.Success)
                {
                    foreach (ToolStripItem item in rulesToolStripMenuItem.DropDownItems)
                    {
                        if (item.ToString() == info.Groups[1].Value)
                        {
                            item.Font = new Font(item.Font, FontStyle.Bold);
                        }
                        else
                        {
                            item.Font = new Font(item.Font, FontStyle.Regular);
                        }
                    }
                }
            }

            rulesToolStripMenuItem.DropDownItems[rulesToolStripMenuItem.DropDownItems.Count - 3].ForeColor = Color.MediumBlue;
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!msgAboutVisible)
            {
                msgAboutVisible = true;

                MessageBox.Show("IEProxyManager v 1.3\r\n\r\n(c) 2018 Briretro Solutions", "About...", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                msgAboutVisible = false;
            }
        }

        private void startupWithWindowsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            IEProxyManagerWin.Utils.Regedit.SetStartup(!startupWithWindowsToolStripMenuItem.Checked);
        }

        private void modifyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!rulesForm.Visible)
            {
                int index = (((ToolStripItem)sender).Tag == null ? -1 : ((int)((ToolStripItem)sender).Tag));
                if (index == -1)
                {
                    rulesForm.Add(rules);
                }
                else
                {
                    rulesForm.Modify(rules, index, index < rules.Count - 1);
                }

                if (rulesForm.ItemChanged)
                {
                    SaveSettings();
                    PrintRules();

                    if (worker != null && worker.Running) { Restart(); }
                }
            }
            else
            {
                rulesForm.Focus();
            }
        }

        #endregion

        #region Generator

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startupWithWindowsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rulesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenu;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "IEProxyManager";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDown);
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.rulesToolStripMenuItem,
            this.toolStripMenuItem2,
            this.startupWithWindowsToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.toolStripMenuItem1,
            this.closeToolStripMenuItem});
            this.contextMenu.Name = "contextMenuStrip1";
            this.contextMenu.Size = new System.Drawing.Size(191, 148);
            this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            this.startToolStripMenuItem.Text = "&Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // startupWithWindowsToolStripMenuItem
            // 
            this.startupWithWindowsToolStripMenuItem.Name = "startupWithWindowsToolStripMenuItem";
            this.startupWithWindowsToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            this.startupWithWindowsToolStripMenuItem.Text = "Startup with Windows";
            this.startupWithWindowsToolStripMenuItem.Click += new System.EventHandler(this.startupWithWindowsToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(187, 6);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            this.closeToolStripMenuItem.Text = "&Exit";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // rulesToolStripMenuItem
            // 
            this.rulesToolStripMenuItem.Name = "rulesToolStripMenuItem";
            this.rulesToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            this.rulesToolStripMenuItem.Text = "Rules";
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(187, 6);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(330, 63);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "IEProxyManager";
            this.contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #endregion
    }
}
