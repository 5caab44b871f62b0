using System;
using System.Threading;
using System.Windows.Forms;

namespace InOBot
{
    public class Splash : Form
    {
        // Set once the splash is on screen. Under Mono, libgdiplus crashes when two threads measure
        // or draw text at once, so PortSelect waits for this before it builds its own window.
        public static ManualResetEvent shown = new ManualResetEvent(false);
        private static Splash splash;

        public Splash()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Splash
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(320, 120);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Splash";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "InO-Bot";
            this.Shown += new System.EventHandler(this.Splash_Shown);
            this.ResumeLayout(false);
        }

        private void Splash_Shown(object sender, EventArgs e)
        {
            splash = this;
            shown.Set();
        }

        // Closes the splash on its own thread, which then ends. Under Mono a window outlives the
        // thread that made it, so the splash would stay on screen after IoBotMain aborts that thread.
        public static void closeSplash()
        {
            if (splash != null)
                splash.Invoke(new MethodInvoker(splash.Close));
        }
    }
}
