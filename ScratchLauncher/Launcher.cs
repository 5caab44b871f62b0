/*
 * Shows a window that detects a USB HID pad and serial-port boards, ticks a check box for each
 * kind found, and on request opens a .sb2 project with the matching helper programs. The USB
 * callbacks and the serial probe write their results into static fields: padData, padConnected,
 * the port array, maxPorts and matrixConnected. The Shown handler runs checkController before
 * checkMatrix. checkController can end the process if another copy is already running.
 * bLaunch_Click picks a file from the ticked boxes, starts it and the chosen helpers, blocks until
 * that file's process exits, then kills the helpers and exits.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

using System.Management;

using System.Windows.Forms;

namespace ScratchLauncher
{
	public class Launcher : Form
	{
  		[DllImport("USER32.DLL")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Report buffer for the pad. DeviceDataReceived copies each report into it from index 0,
        /// so a report shorter than 40 bytes leaves the later bytes holding older values.
        /// </summary>
        public static byte[] padData = new byte[40];
        /// <summary>
        /// Set from the result of Connect and then kept current by the connect and disconnect
        /// callbacks.
        /// </summary>
        public static bool padConnected = false;
        /// <summary>
        /// Only ever incremented, once per board that was sent its numbering message in
        /// checkMatrix, and never reset.
        /// </summary>
        public static int matrixConnected = 0;
        /// <summary>
        /// Probe slots filled from index 0. After checkMatrix, slots 0 to maxPorts-1 are the boards
        /// that answered, and each has been closed and disposed.
        /// </summary>
        public static SerialPort[] port = new SerialPort[20];
        public static int portIndex = 0;
        /// <summary>
        /// Number of boards that answered in the pass that ended the probe loop.
        /// </summary>
        public static int maxPorts = 0;

        private static bool tested = false;
        /// <summary>
        /// A new instance is made on each checkController call, and its three events are wired to
        /// the static handlers below.
        /// </summary>
        public static UsbHid.UsbHidDevice Device;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lb_Launcher;
        private System.Windows.Forms.PictureBox pbPad;
        private System.Windows.Forms.PictureBox pbMatrix;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.Button bLaunch;
        private System.Windows.Forms.CheckBox cbPad;
        private System.Windows.Forms.CheckBox cbMatrix;
        private System.Windows.Forms.CheckBox cbBot1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.PictureBox pbMatrixColour;
        private System.Windows.Forms.PictureBox pbPadColour;
        private System.Windows.Forms.CheckBox cbBot2;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Launcher));
            this.lb_Launcher = new System.Windows.Forms.Label();
            this.pbPad = new System.Windows.Forms.PictureBox();
            this.pbMatrix = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.bLaunch = new System.Windows.Forms.Button();
            this.cbPad = new System.Windows.Forms.CheckBox();
            this.cbMatrix = new System.Windows.Forms.CheckBox();
            this.cbBot1 = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.pbMatrixColour = new System.Windows.Forms.PictureBox();
            this.pbPadColour = new System.Windows.Forms.PictureBox();
            this.cbBot2 = new System.Windows.Forms.CheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbPad)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbMatrix)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbMatrixColour)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbPadColour)).BeginInit();
            this.SuspendLayout();
            // 
            // lb_Launcher
            // 
            this.lb_Launcher.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lb_Launcher.Location = new System.Drawing.Point(143, 189);
            this.lb_Launcher.Name = "lb_Launcher";
            this.lb_Launcher.Size = new System.Drawing.Size(430, 24);
            this.lb_Launcher.TabIndex = 0;
            this.lb_Launcher.Text = "Please wait while Scratch devices are detected..";
            this.lb_Launcher.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pbPad
            // 
            this.pbPad.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pbPad.Image = ((System.Drawing.Image)(resources.GetObject("pbPad.Image")));
            this.pbPad.InitialImage = null;
            this.pbPad.Location = new System.Drawing.Point(40, 264);
            this.pbPad.Name = "pbPad";
            this.pbPad.Size = new System.Drawing.Size(180, 180);
            this.pbPad.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbPad.TabIndex = 1;
            this.pbPad.TabStop = false;
            // 
            // pbMatrix
            // 
            this.pbMatrix.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pbMatrix.Image = ((System.Drawing.Image)(resources.GetObject("pbMatrix.Image")));
            this.pbMatrix.InitialImage = null;
            this.pbMatrix.Location = new System.Drawing.Point(270, 264);
            this.pbMatrix.Name = "pbMatrix";
            this.pbMatrix.Size = new System.Drawing.Size(180, 180);
            this.pbMatrix.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbMatrix.TabIndex = 2;
            this.pbMatrix.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.InitialImage = null;
            this.pictureBox2.Location = new System.Drawing.Point(500, 264);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(180, 180);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // pictureBox3
            // 
            this.pictureBox3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
            this.pictureBox3.InitialImage = null;
            this.pictureBox3.Location = new System.Drawing.Point(258, 12);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(204, 152);
            this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox3.TabIndex = 4;
            this.pictureBox3.TabStop = false;
            // 
            // bLaunch
            // 
            this.bLaunch.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bLaunch.Location = new System.Drawing.Point(270, 511);
            this.bLaunch.Name = "bLaunch";
            this.bLaunch.Size = new System.Drawing.Size(180, 38);
            this.bLaunch.TabIndex = 5;
            this.bLaunch.Text = "Start Scratch";
            this.bLaunch.UseVisualStyleBackColor = true;
            this.bLaunch.Click += new System.EventHandler(this.bLaunch_Click);
            // 
            // cbPad
            // 
            this.cbPad.AutoSize = true;
            this.cbPad.Location = new System.Drawing.Point(123, 480);
            this.cbPad.Name = "cbPad";
            this.cbPad.Size = new System.Drawing.Size(15, 14);
            this.cbPad.TabIndex = 6;
            this.cbPad.UseVisualStyleBackColor = true;
            // 
            // cbMatrix
            // 
            this.cbMatrix.AutoSize = true;
            this.cbMatrix.Location = new System.Drawing.Point(353, 480);
            this.cbMatrix.Name = "cbMatrix";
            this.cbMatrix.Size = new System.Drawing.Size(15, 14);
            this.cbMatrix.TabIndex = 7;
            this.cbMatrix.UseVisualStyleBackColor = true;
            // 
            // cbBot1
            // 
            this.cbBot1.AutoSize = true;
            this.cbBot1.Location = new System.Drawing.Point(583, 480);
            this.cbBot1.Name = "cbBot1";
            this.cbBot1.Size = new System.Drawing.Size(15, 14);
            this.cbBot1.TabIndex = 8;
            this.cbBot1.UseVisualStyleBackColor = true;
            this.cbBot1.CheckedChanged += new System.EventHandler(this.cbBot1_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(85, 451);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(91, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Scratch Controller";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(320, 451);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(80, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Rainbow Matrix";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(568, 451);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(43, 13);
            this.label4.TabIndex = 11;
            this.label4.Text = "InO-Bot";
            // 
            // pbMatrixColour
            // 
            this.pbMatrixColour.Image = ((System.Drawing.Image)(resources.GetObject("pbMatrixColour.Image")));
            this.pbMatrixColour.Location = new System.Drawing.Point(615, 183);
            this.pbMatrixColour.Name = "pbMatrixColour";
            this.pbMatrixColour.Size = new System.Drawing.Size(30, 30);
            this.pbMatrixColour.TabIndex = 12;
            this.pbMatrixColour.TabStop = false;
            this.pbMatrixColour.Visible = false;
            // 
            // pbPadColour
            // 
            this.pbPadColour.Image = ((System.Drawing.Image)(resources.GetObject("pbPadColour.Image")));
            this.pbPadColour.Location = new System.Drawing.Point(88, 183);
            this.pbPadColour.Name = "pbPadColour";
            this.pbPadColour.Size = new System.Drawing.Size(30, 30);
            this.pbPadColour.TabIndex = 13;
            this.pbPadColour.TabStop = false;
            this.pbPadColour.Visible = false;
            // 
            // cbBot2
            // 
            this.cbBot2.AutoSize = true;
            this.cbBot2.Location = new System.Drawing.Point(583, 500);
            this.cbBot2.Name = "cbBot2";
            this.cbBot2.Size = new System.Drawing.Size(15, 14);
            this.cbBot2.TabIndex = 14;
            this.cbBot2.UseVisualStyleBackColor = true;
            this.cbBot2.CheckedChanged += new System.EventHandler(this.cbBot2_CheckedChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(604, 480);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(33, 13);
            this.label5.TabIndex = 15;
            this.label5.Text = "Basic";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(604, 500);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(56, 13);
            this.label6.TabIndex = 16;
            this.label6.Text = "Advanced";
            // 
            // Launcher
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(728, 568);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.cbBot2);
            this.Controls.Add(this.pbPadColour);
            this.Controls.Add(this.pbMatrixColour);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cbBot1);
            this.Controls.Add(this.cbMatrix);
            this.Controls.Add(this.cbPad);
            this.Controls.Add(this.bLaunch);
            this.Controls.Add(this.pictureBox3);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.pbMatrix);
            this.Controls.Add(this.pbPad);
            this.Controls.Add(this.lb_Launcher);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Launcher";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Northwind Scratch Devices";
            this.Activated += new System.EventHandler(this.Launcher_Activated);
            this.Shown += new System.EventHandler(this.Launcher_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pbPad)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbMatrix)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbMatrixColour)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbPadColour)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion
 
		/// <summary>
		/// Only builds the controls; device detection waits for the Shown event.
		/// </summary>
		public Launcher()
		{
			InitializeComponent();
		}
        /// <summary>
        /// The check-and-set runs once, so every later activation leaves tested unchanged.
        /// </summary>
        private void Launcher_Activated(object sender, EventArgs e)
        {
            if (!tested) {
                tested = true;
            }
        }
        private void Launcher_Shown(object sender, EventArgs e)
        {
            // Detection runs in Shown so the form is painted first. It runs on the UI thread, so
            // the window does not respond until both checks finish.
            Application.DoEvents();
            checkController();
            // The colour images replace the defaults whatever the checks found.
            pbPad.Image = pbPadColour.Image;  
            checkMatrix();
            pbMatrix.Image = pbMatrixColour.Image;  
       
            // The label changes only after both checks return, so the wait message stays up during
            // all of detection.
            lb_Launcher.Text = "Select Scratch Device(s) to Use";
        }

        /// <summary>
        /// The body is empty, so none of the status strings passed in below produce output.
        /// </summary>
        private static void myConsoleWriteLine(string s) 
		{
        }
 
        private void checkController()
        {
            // This is a single-instance check: another process with the same module name makes
            // this one exit. Processes whose MainModule cannot be read throw, and are skipped.
            Process currentProcess = Process.GetCurrentProcess(); 
            string exeFileName = currentProcess.MainModule.ModuleName;
			
			Process[] processes = Process.GetProcesses();
			myConsoleWriteLine("Checking for Controller");
 			foreach (Process p in processes)
 			{
	                // Skipping its own Id is needed because the current process always has a
	                // matching module name.
	                if (p.Id != currentProcess.Id)
                    {
                        try
                        {
                            if (exeFileName == p.MainModule.ModuleName)
                            {
                                myConsoleWriteLine("Process already running");
                                MessageBox.Show("Process already running", exeFileName);
                                // Exits the whole process once the message box is closed, before
                                // any device check runs.
                                System.Environment.Exit(0);
                            }
                        }
                        catch {
                                  }
                    }
            }
    		// The pad is matched by vendor ID 0x0c45 and product ID 0x7b02.
    		Device = new UsbHid.UsbHidDevice(0x0c45, 0x7b02);

            // The handlers keep padConnected current after this method returns. Nothing updates
            // cbPad later, so the check box reflects the state only at this moment.
            Device.OnConnected += DeviceOnConnected; 
            Device.OnDisConnected += DeviceOnDisConnected; 
            Device.DataReceived += DeviceDataReceived; 

           	try
			{
				// If Connect throws, padConnected keeps its previous value.
				padConnected = Device.Connect();
			}
			catch (Exception ex) 
			{
            	myConsoleWriteLine("Scratchpad exception: " + ex.Message);
			}
			// A failed Connect leaves padConnected at its prior value, which is false on the first
			// call, so the box is cleared.
			if(padConnected)
			{
	            myConsoleWriteLine("ScratchPad Connected");  
				cbPad.Checked = true;
			}
			else
			{
	            myConsoleWriteLine("ScratchPad Not Connected");  
				cbPad.Checked = false;
			}
			myConsoleWriteLine("");
        }
        /// <summary>
        /// Static handler, so it touches only static state and never the form.
        /// </summary>
        private static void DeviceDataReceived(byte[] data) //Receive USB data from ScratchPad
        {
			for (int i=0;i<data.Length;i++)
			{
            	// Reports are assumed to be no longer than padData, which holds 40 bytes.
            	padData[i] = data[i];
        	}
        }
		/// <summary>
		/// Only clears the flag; the pad check box is not changed.
		/// </summary>
		private static void DeviceOnDisConnected()
		{
			myConsoleWriteLine("ScratchPad Disconnected");  
			padConnected = false; 
		}
		public static void DeviceOnConnected()
		{
			myConsoleWriteLine("ScratchPad Connected");  
			padConnected = true; 
		}
        
        /// <summary>
        /// Finds serial boards by sending each non-Bluetooth port the byte 0x01 and waiting for
        /// 'T'. It then sends each board it finds a numbering message, closes the port and ticks
        /// cbMatrix if any board took the message.
        /// </summary>
        private void checkMatrix()
        {
 		
			// Only the first five bytes are used, and they are rewritten for each board.
			byte[] data = new Byte[100];
			string port_name = null;
			int port_count = 0;
			byte[] buf = {0x01};
			// Fixed 100 slots for Bluetooth port names; numBTPorts is the count filled.
			string[] btPorts = new string[100];
			int numBTPorts = 0;
 			myConsoleWriteLine("Checking for Matrix");
			
			// The WMI class supplies each port's Description, which GetPortNames does not, so the
			// Bluetooth test has to come from here.
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from WIN32_SerialPort"); 
			foreach (ManagementObject queryObj in searcher.Get()) 
			{
				myConsoleWriteLine("Virtual port found: " + queryObj.Properties["DeviceID"].Value.ToString() + "  Description: " + queryObj.Properties["Description"].Value.ToString());
				// Bluetooth serial ports are recorded by DeviceID so the probe below can skip them
				// by matching names from GetPortNames.
				if(queryObj.Properties["Description"].Value.ToString().Contains("Bluetooth"))
				{
					myConsoleWriteLine("Bluetooth Port Found - Ignore");
					btPorts[numBTPorts++] = queryObj.Properties["DeviceID"].Value.ToString();
				}
			}
                  
			// Up to three passes over the port list are made. The loop stops after the first pass
			// in which any board answered.
			for (int j=0; j <3; j++) 
			{
              	// The names are read again on each pass, so a port that shows up between passes is
              	// also tried.
              	string[] ports = SerialPort.GetPortNames();   
				foreach (string s in ports)   
                {
					int i=0;
					// A linear search. i reaches numBTPorts only when nothing matched. For
					// example, with btPorts holding only "COM5", the name "COM3" ends the loop
					// with i == 1 and gets probed, while "COM5" breaks at i == 0 and is skipped.
					for(i=0;i<numBTPorts;i++)
					{
						if(btPorts[i] == s) break;
					}  
					if(i==numBTPorts)
                	{
                  		try 
                  		{
							// 9600 baud, 8 data bits, no parity, one stop bit. The 100 ms timeouts
							// make a silent port throw on ReadChar, and the catch below handles
							// that.
							port[port_count] = new SerialPort(s, 9600, Parity.None, 8, StopBits.One);
							port[port_count].WriteTimeout = 100; 
							port[port_count].ReadTimeout = 100; 
							port[port_count].DtrEnable = false;
							myConsoleWriteLine(s + " about to Open");
							port[port_count].Open();
							myConsoleWriteLine(s + " Opened. About to Write");
							// Each port that opens costs at least 3 seconds here, so detection
							// time grows with the number of serial ports.
							System.Threading.Thread.Sleep(3000);
							port[port_count].Write(buf, 0, 1); 
							myConsoleWriteLine(s + " Write complete");
							
				            myConsoleWriteLine(s + " about to Read");
				            // Reads one character. A reply other than 'T', or a timeout, rejects
				            // the port.
				            int ch = port[port_count].ReadChar(); 
							myConsoleWriteLine(s + " Received " + ch.ToString());
                        // A port counts as a matrix only when it answers 'T' to the single byte
                        // 0x01. port_count indexes the 20-slot port array.
                        if(ch == 'T') {
							  // If several boards answer, this keeps the last one. A non-null
							  // value ends the outer loop after the current pass.
							  port_name = s;
				              port_count++;
							  }
                        else
                            port[port_count].Close();
                      	}
                      	catch (Exception ex)
						{
							myConsoleWriteLine("Exception: " + ex.Message); 
							// port_count is not advanced on failure, so the next candidate reuses
							// this slot.
							port[port_count].Close(); 
							port[port_count].Dispose();
						}
                	}
              }
                // If no pass finds a board, the loop runs all three times and port_count stays 0.
                if (port_name != null)
                    break;
        	}
 
            myConsoleWriteLine("Ports found: " + port_count.ToString());
            myConsoleWriteLine("Last selected port is " + port_name);
            maxPorts = port_count;
                // Runs only over the slots that answered 'T', in the order they were found.
                for (int i = 0; i < maxPorts; i++)
                {
                    try
                    {
                        port[i].DataReceived += port_DataReceived;
                        if (maxPorts > 0)
                        {
                            // Each board gets the 5-byte message 2, 'F', 2, 1, followed by its
                            // digit. The first board gets '1' and the second gets '2'.
                            data[0] = 2;
                            data[1] = Convert.ToByte('F');
                            data[2] = 2;
                            data[3] = 1;
                            // Worked example: i = 0 gives the byte for '1' and i = 1 gives '2'. A
                            // third board would get '3'.
                            data[4] = (byte)(Convert.ToByte('1') + i);
                            port[i].Write(data, 0, 5);
                            // Closing releases the port before the matrix helper is started.
                            port[i].Close();
                            port[i].Dispose();
                        }
                        else
                        {
                            port[0].Close();
                            port[0].Dispose();
                        }
                        // Counts only the boards whose message was written without an exception.
                        matrixConnected++;
                    }
                    catch { }
                }
                // The box is ticked when at least one board was sent its message, even if other
                // boards failed.
                if (matrixConnected > 0)
                {
                    myConsoleWriteLine("ScratchMatrix Connected: " + matrixConnected.ToString());
                    cbMatrix.Checked = true;
                }
                else
                {
                    myConsoleWriteLine("No ScratchMatrix Connected");
                    cbMatrix.Checked = false;
                }
        }

        private static void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Builds an index from the ticked boxes and opens the matching .sb2 file. It then starts
        /// the chosen helpers and stays on the UI thread until that file's process ends.
        /// </summary>
        private void bLaunch_Click(object sender, EventArgs e)
        {

            String ScratchFile;
            int NumFile;

            Process controllerProcess = null, matrixProcess = null, botProcess = null;

            Process scratchProcess = null;

            // Twelve names for indexes 0 to 11. For example, pad plus matrix gives 1+2 = 3, which
            // is "c_m".
            string[] files = new string[]{
                "null",
                "c", "m", "c_m",
                "ib", "c_ib", "m_ib", "c_m_ib",
                "ia", "c_ia", "m_ia", "c_m_ia"
            };
                   
            NumFile = 0;
            if (cbPad.Checked) NumFile += 1;
            if (cbMatrix.Checked) NumFile += 2;
			// The else-if adds at most one of 4 or 8, so the largest index is 1+2+8 = 11, the last
			// entry.
			if(cbBot1.Checked) NumFile += 4;
			else if (cbBot2.Checked) NumFile += 8;
			// The index is a bit mask: pad adds 1, matrix adds 2, Basic bot adds 4 and Advanced
			// bot adds 8. Pad, matrix and Advanced give 1+2+8 = 11, which opens "c_m_ia.sb2".
			// Nothing checked gives "null.sb2".
			ScratchFile = files[NumFile] + ".sb2";
         		try
            	{
            	    // The .sb2 file is opened through its Windows file association. If this
            	    // throws, scratchProcess stays null.
            	    scratchProcess = Process.Start(ScratchFile);
           		}		
            	catch (Exception ex)
            	{
            	    MessageBox.Show(ex.Message, "Error starting Scratch");
           		}   

	       // Helpers start whether or not the file opened, since a failure there only shows a
	       // message.
	       if (cbPad.Checked)
            {
                try
                {
                    controllerProcess = new Process();
                    // Helper names are relative, so they are looked up from the working directory.
                    // Each helper gets the argument "NoStart".
                    controllerProcess.StartInfo.FileName = @"ScratchController.exe";
                    controllerProcess.StartInfo.Arguments = "NoStart";
                    controllerProcess.Start();
                }
                catch
                {
                    MessageBox.Show("Failed to start ScratchController.exe");
                }
            }

            if (cbMatrix.Checked)
            {
                try
                {
                    matrixProcess = new Process();
                    matrixProcess.StartInfo.FileName = @"RainbowMatrix.exe";
                    matrixProcess.StartInfo.Arguments = "NoStart";
                    matrixProcess.Start();
                }
                catch
                {
                    MessageBox.Show("Failed to start RainbowMatrix.exe");
                }
            }
            // Basic and Advanced both start the same executable; the choice only changes which
            // file was opened.
            if (cbBot1.Checked || cbBot2.Checked) 
            {
                try
                {
                    myConsoleWriteLine("About to start InO-Bot.exe");
                    botProcess = new Process();
                    botProcess.StartInfo.FileName = @"InO-Bot.exe";
                    botProcess.StartInfo.Arguments = "NoStart";
                    botProcess.Start();
                }
                catch
                {
                    MessageBox.Show("Failed to start InO-Bot.exe");
                }
            }
            try
            {
                // This blocks the UI thread until Scratch closes. When scratchProcess is null the
                // call throws and is swallowed, so the helpers are closed straight away.
                scratchProcess.WaitForExit();
            }
            catch { }

            try
            {
                // Helpers that were not chosen are null here. The exception is swallowed so that
                // the remaining helpers still get closed.
                controllerProcess.Kill();
            }
            catch { }
            try
            {
                // A null matrixProcess throws here, and the exception is ignored.
                matrixProcess.Kill();
            }
            catch { }
            try
            {
                botProcess.Kill();
            }
            catch { }
            try
            {
                // Runs after the helpers have been killed, so the application exits only once
                // cleanup is done.
                Application.Exit();
            }
            catch
            {
            }
        }

        private void cbBot1_CheckedChanged(object sender, EventArgs e)
        {
			// The two bot boxes act as a pair. Clearing the other box raises its handler, which
			// does nothing because that box is now unchecked.
			if(cbBot1.Checked) cbBot2.Checked = false;
        }

        /// <summary>
        /// Mirror of cbBot1_CheckedChanged, so at most one bot box is ticked at a time.
        /// </summary>
        private void cbBot2_CheckedChanged(object sender, EventArgs e)
        {
			if(cbBot2.Checked) cbBot1.Checked = false;
        }
    }
}
