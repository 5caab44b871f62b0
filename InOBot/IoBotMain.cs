/*
 * Bridges a robot on a serial port to Scratch. It exits if another copy of the same executable is
 * running, then shows a splash screen on its own thread and lets the user pick a port, which it
 * opens and probes. It then runs the HTTP server on port 1257. Frames from the robot that pass
 * their checksum land in the shared inBuf, which the server reads when answering polls; connected,
 * MotionStarted and MotionComplete are flags shared with the server. With no arguments the process
 * lives until Scratch 2 exits; with arguments the server blocks the main thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;
using System.Diagnostics;

namespace InOBot
{
    public class IoBotMain
    {
        public static byte[] padData = new byte[40];
        public static bool connected = false;

        /// <summary>
        /// Set by the HTTP server's poll handler and motion commands; together they track whether a
        /// move has begun and then finished.
        /// </summary>
        public static bool MotionComplete = false;
        public static bool MotionStarted = false;
        /// <summary>
        /// Holds the payload of the last frame that passed its checksum; bytes past the newest
        /// frame's length keep values from earlier frames.
        /// </summary>
        public static byte[] inBuf = new byte[200];
        public static SerialPort port;
        public static string sPort;

        /// <summary>
        /// The body is empty, so every diagnostic routed through it produces no output.
        /// </summary>
        private static void myConsoleWriteLine(string s)
        {
        }

        static public int Main(string[] args)
        {
            Process process = null;
            // No arguments means Scratch is started or attached to, and the process ends when
            // Scratch exits.
            bool launchScratch = (args.Length == 0);
            myConsoleWriteLine(args.Length.ToString());
            if (args.Length > 0)
                myConsoleWriteLine(args[0]);
            HttpServer httpServer;
            Thread splash = null;
            Process currentProcess = Process.GetCurrentProcess();
            string exeFileName = currentProcess.MainModule.ModuleName;
            Process[] processes = Process.GetProcesses();
            // Any other process with the same main module name ends this one; processes whose
            // module cannot be read throw and are skipped by the empty catch.
            foreach (Process p in processes)
            {
                if (p.Id != currentProcess.Id)
                {
                    try
                    {
                        if (exeFileName == p.MainModule.ModuleName)
                        {
                            myConsoleWriteLine("Process already running");
                            Environment.Exit(0);
                        }
                    }
                    catch { }
                }
            }
            try
            {
                splash = new Thread(new ThreadStart(startSplash));
                splash.Start();
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message, "Splash Exception");
            }
            PortSelect portSelect = null;
            try
            {
                sPort = null;
                Console.WriteLine("Start PortSelect");
                portSelect = new PortSelect();
                portSelect.Show();
                Console.WriteLine("End PortSelect");
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message, "PortSelect Exception");
            }
            // The splash is torn down once the port window exists; the window is hidden and shown
            // modally only when its list has entries, and sPort is read after it closes.
            splash.Abort();
            portSelect.Visible = false;
            if (portSelect.portList.Items.Count > 0)
            {
                portSelect.ShowDialog();
                try
                {
                    myConsoleWriteLine("Trying port " + sPort);
                    // 9600 baud, no parity, 8 data bits, one stop bit; an open failure is caught
                    // here and shows up below as connected staying false.
                    port = new SerialPort(sPort, 9600, Parity.None, 8, StopBits.One);
                    port.Open();
                }
                catch
                {
                    myConsoleWriteLine("Error opening port");
                }
                myConsoleWriteLine("Selected port is " + sPort);
            }

            if (port != null)
                connected = port.IsOpen;
            if (connected)
            {
                // The 10 ms timeout makes the single 'T' byte a quick probe: any write failure
                // marks the robot as not connected, and only a successful write stores the port
                // name under IOBotPort in the per-user registry key.
                port.WriteTimeout = 10;
                try
                {
                    port.Write("T");
                    Application.UserAppDataRegistry.SetValue("IOBotPort", sPort);
                }
                catch
                {
                    connected = false;
                }
            }
            if (connected)
            {
                myConsoleWriteLine("InO-Bot Connected");
            }
            else
            {

                // Without a connection the user chooses: No ends the program, and any other result
                // continues without a robot, so polls report it as not connected.
                Popup popup = new Popup();
                myConsoleWriteLine("InO-Bot Not Connected");
                popup.ShowDialog();
                if (popup.DialogResult == DialogResult.No)
                {
                    Environment.Exit(0);
                }
                else
                    popup.Dispose();
            }
            if (port != null)
                port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            myConsoleWriteLine("Done DataReceived Callback Setup");

            myConsoleWriteLine("Off to create server");
            httpServer = new MyHttpServer(1257);
            myConsoleWriteLine("Created http server");
            {
                if (launchScratch)
                {
                    // The listener needs its own thread here because the main thread blocks below
                    // on the Scratch process.
                    Thread thread = new Thread(new ThreadStart(httpServer.listen));
                    myConsoleWriteLine("Created thread");
                    thread.Start();
                    myConsoleWriteLine("Started thread");
                    var startScratch = true;
                    myConsoleWriteLine("Starting Scratch");
                    processes = Process.GetProcesses();

                    foreach (Process p in processes)
                    {
                        try
                        {
                            // A running Scratch 2 is reused instead of starting a second one.
                            if (p.MainModule.ModuleName == "Scratch 2.exe")
                            {
                                myConsoleWriteLine("Scratch 2 already running");
                                startScratch = false;
                                process = p;
                                break;
                            }
                        }
                        catch { }
                    }
                    if (startScratch)
                    {
                        try
                        {
                            process = Process.Start("iob01.sb2");
                        }
                        catch(Exception e)
                        {
                            myConsoleWriteLine("Cannot start iob01.sb2: " + e.Message);                            
                        }
                    }
                    if(process != null)                    
                        process.WaitForExit();
                    else
                        MessageBox.Show("Scratch not started");
                    // Exit ends the whole process, including the listener thread, once Scratch
                    // closes or could not be started.
                    Environment.Exit(0);
                }
                httpServer.listen();
            }
            return (0);
        }

        static void startSplash()
        {
            Splash splash = new Splash();
            Application.Run(splash);
        }

        /// <summary>
        /// Reads one frame per event: it discards bytes up to a 'P', then waits for a length byte
        /// and for that many data bytes plus one checksum byte. The checksum starts at 94, adds
        /// each data byte with byte wraparound and is XORed with 0x66. For example, length 3 with
        /// data 1, 2, 3 gives 94+6=100 and 100^0x66=2, so the last byte must be 2. Only a matching
        /// frame reaches inBuf; a short or mismatched frame is dropped silently.
        /// </summary>
        private static void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int count = 0;

            byte val = 0;
            byte length;
            byte checksum = 94;
            byte[] data = new byte[40];
            while (port.BytesToRead > 0)
            {
                val = (byte)port.ReadByte();
                if (val == 'P')
                break;
            }
            if (val != 'P')
            {
                return;
            }
            if (waitForBytes(1))
            {
                length = (byte)port.ReadByte();
                // Lengths of 40 or more are rejected, so data, which also holds the checksum at
                // data[length], cannot overflow.
                if (length < data.Length && waitForBytes(length + 1))
                {
                    // Reads length+1 bytes: indexes 0 to length-1 are payload and index length is
                    // the checksum.
                    while (count <= length)
                    {
                        val = (byte)port.ReadByte();
                        if (count < data.Length)
                            data[count++] = val;
                    }
                    for (int i = 0; i < length; i++)
                    {
                        checksum += data[i];
                    }
                    checksum = (byte)(checksum ^ 0x66);
                    if (checksum != data[length])
                    {
                        return;
                    }
                    for (int i = 0; i < length; i++)
                    {
                        IoBotMain.inBuf[i] = data[i];
                    }
                }
            }

        }

        // Waits up to 100 ms for count bytes to have arrived from the robot.
        static bool waitForBytes(int count)
        {
            DateTime end = DateTime.Now.AddMilliseconds(100);
            while (port.BytesToRead < count && DateTime.Now < end)
            {
                Thread.Sleep(1);
            }
            return (port.BytesToRead >= count);
        }

        /// <summary>
        /// Same formula as the server's outgoing checksum, applied to inBuf: the low byte of the
        /// sum of the first count bytes, XORed with 0x66.
        /// </summary>
        byte getChecksum(int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += inBuf[i];
            }
            sum &= 0xFF;
            sum ^= 0x66;
            return ((byte)sum);
        }

        /// <summary>
        /// Clearing connected makes later polls report the robot as missing.
        /// </summary>
        static void DeviceOnDisConnected()
        {
            myConsoleWriteLine("InOuBot Disconnected");
            connected = false;
        }

        public static void DeviceOnConnected()
        {
            myConsoleWriteLine("InOuBot Connected");
            connected = true;
        }



    }
}
