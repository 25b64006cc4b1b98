/*
 * Edits, in a modal dialog, a list of RuleElement objects that the caller owns. Add and Modify
 * store the list and the index shown in fields, using -1 for a new rule, then fill the text boxes
 * and block in ShowDialog. The Save and Delete handlers change the list in place and set
 * ItemChanged, which the caller reads when the call returns. Save checks the trimmed input with
 * the static validators and keeps the dialog open with a warning on any failure.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IEProxyManagerWin.Configuration;

namespace IEProxyManagerWin
{
    /// <summary>
    /// Dialog that adds a rule to the list it is handed, or changes or deletes one of its rules. The
    /// last rule of the list is Default: only its proxy can change.
    /// </summary>
    public class RulesForm : Form
    {
        /// <summary>
        /// One part from 0 to 255 with no leading zero, tried as 250–255, 200–249, 100–199, then
        /// 0–99, so "256" and "01" fail.
        /// </summary>
        const string IP_PART = "(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])";

        List<RuleElement> rules;
        int index;

        /// <summary>
        /// Reset each time the dialog opens; only a valid Save or a Delete sets it, so Cancel or
        /// closing the window leaves it false.
        /// </summary>
        public bool ItemChanged { get; protected set; }

        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.Label ipFilterLabel;
        private System.Windows.Forms.Label proxyLabel;
        private System.Windows.Forms.TextBox nameTextBox;
        private System.Windows.Forms.TextBox ipFilterTextBox;
        private System.Windows.Forms.TextBox proxyTextBox;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.Button deleteButton;
        private System.Windows.Forms.Button cancelButton;

        public RulesForm()
        {
            InitializeComponent();
        }

        public static bool IsValidName(string name)
        {
            return Regex.IsMatch(name, "^[a-zA-Z0-9]+$");
        }

        public static bool IsValidIpFilter(string ipFilter)
        {
            // Worker matches the filter as a prefix of the address: whole parts, each ended by a
            // dot, or the full address.
            return Regex.IsMatch(ipFilter, "^(" + IP_PART + "[.]){1,3}$|^(" + IP_PART + "[.]){3}" + IP_PART + "$");
        }

        public static bool IsValidProxyAddress(string proxy)
        {
            Match match = Regex.Match(proxy, "^[a-zA-Z0-9]([a-zA-Z0-9.-]*[a-zA-Z0-9])?:([0-9]{1,5})$");
            // The pattern lets ports such as 0 or 99999 through, so the number is range checked as
            // well: "proxy:65536" matches the pattern but is refused here.
            return match.Success && int.Parse(match.Groups[2].Value) is >= 1 and <= 65535;
        }

        public void Add(List<RuleElement> rules)
        {
            // The blank element only fills the boxes, and index -1 makes Save create a new
            // element. While the list holds at least one rule, -1 never equals Default's index.
            ShowRule(rules, -1, false, new RuleElement() { Name = "", IpFilter = "", Proxy = "" });
        }

        public void Modify(List<RuleElement> rules, int index, bool canDelete)
        {
            ShowRule(rules, index, canDelete, rules[index]);
        }

        private void ShowRule(List<RuleElement> rules, int index, bool canDelete, RuleElement rule)
        {
            this.rules = rules;
            this.index = index;
            ItemChanged = false;

            Text = (index == -1 ? "Add Rule" : "Modify Rule");
            nameTextBox.Text = rule.Name;
            ipFilterTextBox.Text = rule.IpFilter;
            proxyTextBox.Text = rule.Proxy;
            // Default, the last rule, has its name and filter locked here, and Save skips their
            // checks for the same index.
            nameTextBox.ReadOnly = ipFilterTextBox.ReadOnly = (index == rules.Count - 1);
            deleteButton.Visible = canDelete;

            ShowDialog();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            string name = nameTextBox.Text.Trim();
            string ipFilter = ipFilterTextBox.Text.Trim();
            string proxy = proxyTextBox.Text.Trim();

            // A failed check throws, and the catch shows its message and returns without Close, so
            // the typed text stays to be corrected.
            try
            {
                // The same checks as MainForm.LoadSettings; Default keeps its name and filter.
                if (index != rules.Count - 1)
                {
                    if (String.IsNullOrEmpty(name)) { throw new Exception("Name must be defined"); }
                    if (!IsValidName(name)) { throw new Exception("Name must be alphanumeric"); }
                    if (String.IsNullOrEmpty(ipFilter)) { throw new Exception("IP filter must be defined"); }
                    if (!IsValidIpFilter(ipFilter)) { throw new Exception("IP filter must be a full or partial IPv4 address"); }

                    // Every other rule is compared, Default included. Names are compared ignoring
                    // case, so "office" clashes with "Office", and filters must match exactly.
                    for (int i = 0; i < rules.Count; i++)
                    {
                        if (i == index) { continue; }
                        if (rules[i].Name.ToLower() == name.ToLower()) { throw new Exception("Name already used"); }
                        if (rules[i].IpFilter == ipFilter) { throw new Exception("IP filter already used"); }
                    }
                }
                if (!String.IsNullOrEmpty(proxy) && (!IsValidProxyAddress(proxy))) { throw new Exception("Proxy server must be empty or in the form address:port"); }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Modify writes into the list's own element. A new one goes in at Count - 1, so
            // [Office, Default] becomes [Office, Home, Default].
            RuleElement rule = (index == -1 ? new RuleElement() : rules[index]);
            rule.Name = name;
            rule.IpFilter = ipFilter;
            rule.Proxy = proxy;
            if (index == -1) { rules.Insert(rules.Count - 1, rule); }

            ItemChanged = true;
            Close();
        }

        private void deleteButton_Click(object sender, EventArgs e)
        {
            rules.RemoveAt(index);

            ItemChanged = true;
            Close();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.nameLabel = new System.Windows.Forms.Label();
            this.ipFilterLabel = new System.Windows.Forms.Label();
            this.proxyLabel = new System.Windows.Forms.Label();
            this.nameTextBox = new System.Windows.Forms.TextBox();
            this.ipFilterTextBox = new System.Windows.Forms.TextBox();
            this.proxyTextBox = new System.Windows.Forms.TextBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.deleteButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // nameLabel
            // 
            this.nameLabel.AutoSize = true;
            this.nameLabel.Location = new System.Drawing.Point(12, 15);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Text = "Name:";
            // 
            // ipFilterLabel
            // 
            this.ipFilterLabel.AutoSize = true;
            this.ipFilterLabel.Location = new System.Drawing.Point(12, 41);
            this.ipFilterLabel.Name = "ipFilterLabel";
            this.ipFilterLabel.Text = "IP Filter:";
            // 
            // proxyLabel
            // 
            this.proxyLabel.AutoSize = true;
            this.proxyLabel.Location = new System.Drawing.Point(12, 67);
            this.proxyLabel.Name = "proxyLabel";
            this.proxyLabel.Text = "Proxy:";
            // 
            // nameTextBox
            // 
            this.nameTextBox.Location = new System.Drawing.Point(80, 12);
            this.nameTextBox.Name = "nameTextBox";
            this.nameTextBox.Size = new System.Drawing.Size(238, 20);
            this.nameTextBox.TabIndex = 0;
            // 
            // ipFilterTextBox
            // 
            this.ipFilterTextBox.Location = new System.Drawing.Point(80, 38);
            this.ipFilterTextBox.Name = "ipFilterTextBox";
            this.ipFilterTextBox.Size = new System.Drawing.Size(238, 20);
            this.ipFilterTextBox.TabIndex = 1;
            // 
            // proxyTextBox
            // 
            this.proxyTextBox.Location = new System.Drawing.Point(80, 64);
            this.proxyTextBox.Name = "proxyTextBox";
            this.proxyTextBox.Size = new System.Drawing.Size(238, 20);
            this.proxyTextBox.TabIndex = 2;
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(80, 98);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 3;
            this.saveButton.Text = "&Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // deleteButton
            // 
            this.deleteButton.Location = new System.Drawing.Point(161, 98);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(75, 23);
            this.deleteButton.TabIndex = 4;
            this.deleteButton.Text = "&Delete";
            this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(243, 98);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            // 
            // RulesForm
            // 
            this.AcceptButton = this.saveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(330, 133);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.ipFilterLabel);
            this.Controls.Add(this.proxyLabel);
            this.Controls.Add(this.nameTextBox);
            this.Controls.Add(this.ipFilterTextBox);
            this.Controls.Add(this.proxyTextBox);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.deleteButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RulesForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Rule";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
