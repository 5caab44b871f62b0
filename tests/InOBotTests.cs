using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace Tests
{
    // InO-Bot.exe run as a user runs it, its dialogs answered from the keyboard.
    public class InOBotStartTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
        Process bot;

        Process start(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "InO-Bot.exe " + arguments) { UseShellExecute = false, WorkingDirectory = Host.Folder };
            // A fresh HOME per test, so the port that Mono's UserAppDataRegistry remembers starts
            // empty. Both starts within one test share it.
            info.EnvironmentVariables["HOME"] = home;
            return bot = Process.Start(info);
        }

        // Picks a port in the port dialog by its place in the list, which is SerialPort.GetPortNames()'s order.
        static void choosePort(string name)
        {
            int index = Array.IndexOf(SerialPort.GetPortNames(), name);
            // Home goes to the top, then Down is pressed index times. A name not in the list gives
            // -1, and Repeat then throws.
            Host.Press("InO-Bot Port", new[] { "Home" }.Concat(Enumerable.Repeat("Down", index)).Concat(new[] { "Return" }).ToArray());
        }

        public void Dispose()
        {
            if (bot != null && !bot.HasExited)
                bot.Kill();
        }

        [Fact]
        public void ChoosingTheRobotsPortConnectsAndItIsOfferedFirstNextTime()
        {
            using (Cable robot = new Cable("/dev/ttyUSB42"))
            {
                start("NoStart");
                choosePort(robot.Near);
                Assert.Equal(new byte[] { (byte)'T' }, robot.Read(1));
                // A 4-byte body makes a 7-byte packet: 'P', the length, the body and the checksum.
                Assert.Equal(Cable.Packet((byte)'D', (byte)'1', 5, 0x6F), robot.Read(7));
                Assert.Contains("MComplete false", Host.Get(1257, "/poll"));
                // With NoStart, Scratch must not start within a second.
                Assert.Equal(0, Host.WaitForProcess(1000, "scratch2", "iob01.sb2"));
                bot.Kill();
                bot.WaitForExit();

                start("NoStart");
                // Return accepts the preselected entry, which must be the port remembered from the
                // first run.
                Host.Press("InO-Bot Port", "Return");
                Assert.Equal(new byte[] { (byte)'T' }, robot.Read(1));
            }
        }

        [Fact]
        public void APortThatDoesNotOpenShowsNotConnected_QuitEnds_ContinueServesWithoutTheRobot()
        {
            string deadPort = "/dev/ttyUSB43";
            // A link to nothing: named like a USB port, but opening it fails.
            Process.Start("ln", "-sf /nonexistent " + deadPort).WaitForExit();
            try
            {
                start("NoStart");
                choosePort(deadPort);
                // Escape is the Popup's CancelButton, so it answers No and the bot must exit.
                Host.Press("InO-Bot Not Connected", "Escape");
                Assert.True(bot.WaitForExit(10000));

                start("NoStart");
                choosePort(deadPort);
                Host.Press("InO-Bot Not Connected", "Return");
                Assert.Contains("_problem InO-Bot not connected", Host.Get(1257, "/poll"));
            }
            finally
            {
                File.Delete(deadPort);
            }
        }

        [Fact]
        public void WithoutArgumentsItOpensIob01AndServesUntilScratchEnds()
        {
            using (Cable robot = new Cable("/dev/ttyUSB42"))
            {
                start("");
                choosePort(robot.Near);
                int scratch = Host.WaitForProcess(20000, "scratch2", "iob01.sb2");
                Assert.NotEqual(0, scratch);
                Assert.Contains("MComplete", Host.Get(1257, "/poll"));
                // kill sends SIGTERM, as Scratch closing would end it.
                Process.Start("kill", scratch.ToString()).WaitForExit();
                Assert.True(bot.WaitForExit(10000));
            }
        }
    }
}
