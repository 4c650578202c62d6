/*
 * Loads bank entries from a JSON file beside the executable, shows their names in a combo box, and
 * on OK copies the chosen entry's name and address into public fields and sets DialogResult.OK.
 * Callers read selectedBank and bankURL after the dialog returns OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Styx.Token.UserManager
{
    public class BankList : Form
    {
        public string selectedBank, bankURL;
        public Banks banklist;
        private IContainer components;
        private ComboBox cb_banklist;
        private Label label1;
        private Button button1;

        public BankList()
        {
            InitializeComponent();

            // A missing or unreadable file makes the constructor throw.
            string json = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"ListOfBanks.dat");
            banklist = JsonConvert.DeserializeObject<Banks>(json);
            foreach (Bank bank in banklist.banks)
            {
                cb_banklist.Items.Add(bank.name);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // With nothing selected the dialog stays open and the fields keep their values.
            if (cb_banklist.SelectedItem == null)
                return;
            foreach (Bank bank in banklist.banks)
            {
                // Matching is by name, so with duplicate names the last entry's address wins.
                if (bank.name == cb_banklist.SelectedItem.ToString())
                {
                    selectedBank = bank.name;
                    bankURL = bank.address;
                }
            }
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            cb_banklist = new ComboBox();
            label1 = new Label();
            button1 = new Button();
            SuspendLayout();
            // 
            // cb_banklist
            // 
            cb_banklist.FormattingEnabled = true;
            cb_banklist.Location = new Point(38, 41);
            cb_banklist.Name = "cb_banklist";
            cb_banklist.Size = new Size(162, 24);
            cb_banklist.TabIndex = 0;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(66, 21);
            label1.Name = "label1";
            label1.Size = new Size(109, 17);
            label1.TabIndex = 1;
            label1.Text = "Выберите банк";
            // 
            // button1
            // 
            button1.Location = new Point(38, 71);
            button1.Name = "button1";
            button1.Size = new Size(162, 23);
            button1.TabIndex = 2;
            button1.Text = "OK";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            // 
            // BankList
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(240, 117);
            Controls.Add(button1);
            Controls.Add(label1);
            Controls.Add(cb_banklist);
            Name = "BankList";
            Text = "BankList";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
