/*
 * Lets the user pick InO-Bot's serial port, preselecting the last port saved in the user's
 * registry data. Pressing OK writes the choice to IoBotMain.sPort. The form waits at most five
 * seconds for the splash before it is built, and closes the splash once the list is filled.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace InOBot
{
    public class PortSelect : Form
    {
        public System.Windows.Forms.ListBox portList;
        private System.Windows.Forms.Label lbPrompt;
        private System.Windows.Forms.Button bOK;

        static PortSelect()
        {
            // The splash is built on its own thread; see Splash.shown.
            Splash.shown.WaitOne(5000);
        }

        public PortSelect()
        {
            InitializeComponent();
            // This machine's serial ports, with the one that last reached InO-Bot selected first.
            portList.Items.AddRange(SerialPort.GetPortNames());
            object lastPort = Application.UserAppDataRegistry.GetValue("IOBotPort");
            // The saved port is preselected only if it still exists; otherwise the first port is
            // chosen, and with no ports nothing is selected.
            if (lastPort != null && portList.Items.Contains(lastPort.ToString()))
                portList.SelectedItem = lastPort.ToString();
            else if (portList.Items.Count > 0)
                portList.SelectedIndex = 0;
            Splash.closeSplash();
        }

        private void InitializeComponent()
        {
            this.lbPrompt = new System.Windows.Forms.Label();
            this.portList = new System.Windows.Forms.ListBox();
            this.bOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbPrompt
            // 
            this.lbPrompt.Location = new System.Drawing.Point(12, 9);
            this.lbPrompt.Name = "lbPrompt";
            this.lbPrompt.Size = new System.Drawing.Size(260, 20);
            this.lbPrompt.Text = "Select the InO-Bot serial port";
            // 
            // portList
            // 
            this.portList.Location = new System.Drawing.Point(12, 32);
            this.portList.Name = "portList";
            this.portList.Size = new System.Drawing.Size(260, 120);
            this.portList.TabIndex = 0;
            // 
            // bOK
            // 
            this.bOK.Location = new System.Drawing.Point(197, 160);
            this.bOK.Name = "bOK";
            this.bOK.Size = new System.Drawing.Size(75, 25);
            this.bOK.TabIndex = 1;
            this.bOK.Text = "OK";
            this.bOK.Click += new System.EventHandler(this.bOK_Click);
            // 
            // PortSelect
            // 
            this.AcceptButton = this.bOK;
            this.ClientSize = new System.Drawing.Size(284, 197);
            this.Controls.Add(this.bOK);
            this.Controls.Add(this.portList);
            this.Controls.Add(this.lbPrompt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "PortSelect";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "InO-Bot Port";
            this.VisibleChanged += new System.EventHandler(this.PortSelect_VisibleChanged);
            this.ResumeLayout(false);
        }

        // Mono's ShowDialog takes the active window as the dialog's owner and disables it; after
        // IoBotMain's Show() that window is this form itself.
        private void PortSelect_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible && Modal)
                Enabled = true;
        }

        private void bOK_Click(object sender, EventArgs e)
        {
            // With nothing selected this sets sPort to null; closing by the window button leaves
            // sPort unchanged.
            IoBotMain.sPort = (string)portList.SelectedItem;
            Close();
        }
    }
}
