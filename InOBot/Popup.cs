/*
 * A fixed dialog asking whether to carry on without InO-Bot; Enter answers Yes and Escape answers
 * No.
 */
using System;
using System.Windows.Forms;

namespace InOBot
{
    public class Popup : Form
    {
        private System.Windows.Forms.Label lbMessage;
        private System.Windows.Forms.Button bContinue;
        private System.Windows.Forms.Button bQuit;

        public Popup()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lbMessage = new System.Windows.Forms.Label();
            this.bContinue = new System.Windows.Forms.Button();
            this.bQuit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbMessage
            // 
            this.lbMessage.Location = new System.Drawing.Point(12, 9);
            this.lbMessage.Name = "lbMessage";
            this.lbMessage.Size = new System.Drawing.Size(300, 40);
            this.lbMessage.Text = "InO-Bot is not connected. Continue without InO-Bot?";
            // 
            // bContinue
            // 
            this.bContinue.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.bContinue.Location = new System.Drawing.Point(156, 60);
            this.bContinue.Name = "bContinue";
            this.bContinue.Size = new System.Drawing.Size(75, 25);
            this.bContinue.TabIndex = 0;
            this.bContinue.Text = "Continue";
            // 
            // bQuit
            // 
            // Quitting answers No, which IoBotMain takes as the order to exit.
            this.bQuit.DialogResult = System.Windows.Forms.DialogResult.No;
            this.bQuit.Location = new System.Drawing.Point(237, 60);
            this.bQuit.Name = "bQuit";
            this.bQuit.Size = new System.Drawing.Size(75, 25);
            this.bQuit.TabIndex = 1;
            this.bQuit.Text = "Quit";
            // 
            // Popup
            // 
            this.AcceptButton = this.bContinue;
            this.CancelButton = this.bQuit;
            this.ClientSize = new System.Drawing.Size(324, 97);
            this.Controls.Add(this.bQuit);
            this.Controls.Add(this.bContinue);
            this.Controls.Add(this.lbMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Popup";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "InO-Bot Not Connected";
            this.ResumeLayout(false);
        }
    }
}
