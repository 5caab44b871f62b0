using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    // A virtual serial cable (a socat pty pair, as stubs/setup makes), the test holding the far end.
    public class Cable : IDisposable
    {
        public readonly string Near;
        public readonly SerialPort FarEnd;
        readonly string far;
        readonly Process socat;

        public Cable(string near)
        {
            Near = near;
            far = Path.Combine(Path.GetTempPath(), "far-" + Guid.NewGuid().ToString("N"));
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + near + " pty,raw,echo=0,link=" + far) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(near) && File.Exists(far)); i++)
                Thread.Sleep(50);
            FarEnd = new SerialPort(far, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 5000 };
            FarEnd.Open();
        }

        // The next count bytes that reached the far end.
        public byte[] Read(int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
                data[i] = (byte)FarEnd.ReadByte();
            return data;
        }

        public void Dispose()
        {
            FarEnd.Close();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Near);
            File.Delete(far);
        }

        // A packet as the robot expects it: 'P', the length, the body and its checksum.
        public static byte[] Packet(params byte[] body)
        {
            byte[] packet = new byte[] { (byte)'P', (byte)body.Length }.Concat(body).ToArray();
            return packet.Concat(new[] { (byte)((packet.Sum(b => b) & 0xFF) ^ 0x66) }).ToArray();
        }
    }

    public static class Host
    {
        // The tests' folder, where InO-Bot.exe, ScratchLauncher.exe and the .sb2 projects are built.
        public static readonly string Folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Request(int port, string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        // Tries for ten seconds, as a program that was just started may not serve yet.
        public static string Get(int port, string path)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return Request(port, "GET " + path + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
                }
                catch (SocketException)
                {
                    if (i == 100)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        // Waits for a process whose command line has arguments ending in all these words; returns its id, or 0.
        public static int WaitForProcess(int milliseconds, params string[] words)
        {
            for (int i = 0; i < milliseconds / 100; i++)
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(dir), out pid))
                        continue;
                    try
                    {
                        string[] args = File.ReadAllText(dir + "/cmdline").Split('\0');
                        if (words.All(w => args.Any(a => a.EndsWith(w))))
                            return pid;
                    }
                    catch (IOException) { }
                }
                Thread.Sleep(100);
            }
            return 0;
        }

        public static bool Exited(int pid, int milliseconds)
        {
            for (int i = 0; i < milliseconds / 50; i++, Thread.Sleep(50))
            {
                try
                {
                    if (File.ReadAllText("/proc/" + pid + "/stat").Split(' ')[2] == "Z")
                        return true;
                }
                catch (IOException)
                {
                    return true;
                }
            }
            return false;
        }

        // Presses keys in the window of that title once it is on screen, as a user would.
        public static void Press(string title, params string[] keys)
        {
            string window = Run("timeout", "30 xdotool search --sync --onlyvisible --name \"^" + title + "$\"").Split('\n')[0];
            Thread.Sleep(1000);
            Run("xdotool", "key --window " + window + " " + string.Join(" ", keys));
        }

        public static string Run(string file, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
