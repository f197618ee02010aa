/*
 * A small fixed-size dialog that edits the e-mail paired with one account's BNet id. The
 * constructor builds the controls, applies the localized texts and then shows the current e-mail.
 * Every key release writes the trimmed text straight into the shared Account object, so there is
 * no separate save step, and Enter closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Gold_Manager.Properties;

namespace Gold_Manager
{
    public class BNetToEmaulOne : Form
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
        private Label label1;
        private TextBox Emailtb;

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.Emailtb = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(155, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "E-mail аккаунта с BattleNet Id:";
            // 
            // Emailtb
            // 
            this.Emailtb.Location = new System.Drawing.Point(6, 23);
            this.Emailtb.Name = "Emailtb";
            this.Emailtb.Size = new System.Drawing.Size(274, 20);
            this.Emailtb.TabIndex = 1;
            this.Emailtb.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Emailtb_KeyUp);
            // 
            // BNetToEmaulOne
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(286, 47);
            this.Controls.Add(this.Emailtb);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "BNetToEmaulOne";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Редактор соответствий";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        //объекты
        private readonly Account _account;

        //конструктор
        public BNetToEmaulOne(Account account)
        {
            InitializeComponent();

            this.Icon = Resources.GIcon;

            this._account = account;

            Rename();
            Emailtb.Text = _account.BNetIdEmail.Email;
        }

        void Rename()
        {
            Text = GlobalSet.Language.MatchEditor;

            // The XXX marker in the localized template is replaced by the BNet id, so the label
            // names the id whose e-mail is being edited.
            label1.Text = GlobalSet.Language.OneEmail.Replace("XXX", _account.BNetIdEmail.BNetId);
        }

        private void Emailtb_KeyUp(object sender, KeyEventArgs e)
        {
            string email = Emailtb.Text.Trim();
            // Blank or whitespace-only text is ignored, so the stored e-mail is never cleared and
            // the last non-empty text is kept.
            if (email != ""){_account.BNetIdEmail.Email = email;}
            if (e.KeyData == Keys.Return){Close();}
        }
    }
}
