/*
 * A dialog that chooses between server mode and client mode and, for client mode, the host to
 * connect to. It reads and writes GlobalSet.Settings directly. The server radio button sets
 * isServer and enables the host controls only in client mode. Both the Test button and closing
 * check the host through DNS, and a successful check also stores it. Closing in client mode with a
 * host that does not resolve turns ServerMode off.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Gold_Manager.Properties;
using System.Net;

namespace Gold_Manager
{
    public class Server_Settings : Form
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //Библиотека
        private RadioButton serverModerb;
        private RadioButton clientModerb;
        private TextBox serverIPtb;
        private Label label1;
        private Button button1;

        private void InitializeComponent()
        {
            this.serverModerb = new System.Windows.Forms.RadioButton();
            this.clientModerb = new System.Windows.Forms.RadioButton();
            this.serverIPtb = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // serverModerb
            // 
            this.serverModerb.AutoSize = true;
            this.serverModerb.Checked = true;
            this.serverModerb.Location = new System.Drawing.Point(7, 6);
            this.serverModerb.Name = "serverModerb";
            this.serverModerb.Size = new System.Drawing.Size(106, 17);
            this.serverModerb.TabIndex = 0;
            this.serverModerb.TabStop = true;
            this.serverModerb.Text = "Режим Сервера";
            this.serverModerb.UseVisualStyleBackColor = true;
            this.serverModerb.CheckedChanged += new System.EventHandler(this.serverModerb_CheckedChanged);
            // 
            // clientModerb
            // 
            this.clientModerb.AutoSize = true;
            this.clientModerb.Location = new System.Drawing.Point(119, 6);
            this.clientModerb.Name = "clientModerb";
            this.clientModerb.Size = new System.Drawing.Size(105, 17);
            this.clientModerb.TabIndex = 0;
            this.clientModerb.Text = "Режим Клиента";
            this.clientModerb.UseVisualStyleBackColor = true;
            // 
            // serverIPtb
            // 
            this.serverIPtb.Enabled = false;
            this.serverIPtb.Location = new System.Drawing.Point(73, 29);
            this.serverIPtb.Name = "serverIPtb";
            this.serverIPtb.Size = new System.Drawing.Size(100, 20);
            this.serverIPtb.TabIndex = 1;
            this.serverIPtb.Text = "255.255.255.255";
            this.serverIPtb.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Enabled = false;
            this.label1.Location = new System.Drawing.Point(5, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(63, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "IP или Host";
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(179, 28);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(46, 22);
            this.button1.TabIndex = 3;
            this.button1.Text = "Тест";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // Server_Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(230, 55);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.serverIPtb);
            this.Controls.Add(this.clientModerb);
            this.Controls.Add(this.serverModerb);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Server_Settings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Server mode settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Server_Settings_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public Server_Settings()
        {
            InitializeComponent();

            this.Icon = Resources.GIcon;


            // The designer leaves the server button checked, so only client mode needs setting
            // here. Checking the client button unchecks the server button, which raises
            // CheckedChanged and enables the host controls.
            if (!GlobalSet.Settings.isServer)
            {
                clientModerb.Checked = true;
            }

            if(GlobalSet.Settings.serverIP != null)
            {
                serverIPtb.Text = GlobalSet.Settings.serverIP;
            }

            Переназвать();
        }

        private void Переназвать()
        {
            serverModerb.Text = GlobalSet.Language.ServerMode;
            clientModerb.Text = GlobalSet.Language.ClientMode;
            button1.Text = GlobalSet.Language.Test;
            label1.Text = GlobalSet.Language.IPHost;
        }



        private void button1_Click(object sender, EventArgs e)
        {
            if (!CheckIP())
            { return; }

            if (NET.Client.TestIP())
            {
                MessageBox.Show(GlobalSet.Language.TestOK);
            }
            else
            {
                MessageBox.Show(GlobalSet.Language.TestError);
            }
        }

        bool CheckIP()
        {
            try
            {
                // The resolved addresses are discarded, because only success matters. Any
                // exception, including the one for empty text, leads to the error box and false.
                Dns.GetHostAddresses(serverIPtb.Text.Trim());
                GlobalSet.Settings.serverIP = serverIPtb.Text.Trim();
                return true;
            }
            catch
            {
                MessageBox.Show(GlobalSet.Language.HostError.Replace("XXX", serverIPtb.Text.Trim()));
                return false;
            }
        }

        private void serverModerb_CheckedChanged(object sender, EventArgs e)
        {
            GlobalSet.Settings.isServer = serverModerb.Checked;
            // One chained assignment enables the label, the text box and the button together, and
            // only when server mode is off.
            label1.Enabled = serverIPtb.Enabled = button1.Enabled = !GlobalSet.Settings.isServer;
        }

        private void Server_Settings_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The host is checked only in client mode. The form still closes when the check fails,
            // but with ServerMode set to false.
            if (clientModerb.Checked && !CheckIP())
            {
                GlobalSet.Settings.ServerMode = false;
            }
        }
    }
}
