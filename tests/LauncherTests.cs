using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ScratchLauncher;
using Xunit;

namespace Tests
{
    // The Launcher shown once, detecting the devices while the test plays a Rainbow Matrix board on
    // one cable, keeps a second silent, links a third as a Bluetooth port and answers 'X' on a fourth.
    public class DetectedLauncher : IDisposable
    {
        public readonly Cable Board = new Cable("/dev/ttyACM42");
        public readonly Cable Silent = new Cable("/dev/ttyACM43");
        public readonly Cable Bluetooth = new Cable("/dev/rfcomm44");
        public readonly Cable Other = new Cable("/dev/ttyACM45");
        public readonly List<byte> BoardGot = new List<byte>(), OtherGot = new List<byte>();
        public string OtherHeldBy;
        public readonly Launcher Launcher;
        public readonly string TextBefore;
        volatile bool detected;

        public DetectedLauncher()
        {
            // Describe follows this link to rfcomm44, so the port counts as Bluetooth and must not
            // be probed.
            Process.Start("ln", "-sf /dev/rfcomm44 /dev/ttyACM44").WaitForExit();
            Thread board = new Thread(() => play(Board, "T", BoardGot));
            board.Start();
            Thread other = new Thread(() => play(Other, "X", OtherGot));
            other.Start();
            // matrixConnected is static, so it is reset before counting.
            Launcher.matrixConnected = 0;
            Launcher = new Launcher();
            // Read before Show, while detection has not started.
            TextBefore = LauncherTests.Get<Label>(Launcher, "lb_Launcher").Text;
            Launcher.Show();
            // Up to 1200 × 50 ms = 60 s for the label to change. DoEvents pumps this thread's
            // messages so the Launcher's handlers run.
            for (int i = 0; i < 1200 && LauncherTests.Get<Label>(Launcher, "lb_Launcher").Text == TextBefore; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // volatile, so the play threads see it and stop at their next quiet half second.
            detected = true;
            board.Join();
            other.Join();
        }

        // Answers the probe byte 0x01, and keeps all that the cable is sent until detection is done
        // and nothing more comes. Half a second after an answer other than 'T', notes what of this
        // process still holds the cable's near end.
        void play(Cable cable, string answer, List<byte> got)
        {
            // Each 500 ms of silence throws TimeoutException; that ends play only once detection
            // is done.
            cable.FarEnd.ReadTimeout = 500;
            while (true)
            {
                try
                {
                    int b = cable.FarEnd.ReadByte();
                    got.Add((byte)b);
                    if (b == 0x01)
                        cable.FarEnd.Write(answer);
                    if (b == 0x01 && answer != "T")
                    {
                        Thread.Sleep(500);
                        // find -L prints this process's descriptors that resolve to the near pty;
                        // empty output means the Launcher closed it.
                        OtherHeldBy = Host.Run("find", "-L /proc/" + Process.GetCurrentProcess().Id + "/fd -samefile " + cable.Near);
                    }
                }
                catch (TimeoutException)
                {
                    if (detected)
                        return;
                }
            }
        }

        public void Dispose()
        {
            Launcher.Dispose();
            File.Delete("/dev/ttyACM44");
            Board.Dispose();
            Silent.Dispose();
            Bluetooth.Dispose();
            Other.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture makes one DetectedLauncher for all tests here, disposed after the last. Tests
    /// must only read it.
    /// </summary>
    public class LauncherTests : IClassFixture<DetectedLauncher>
    {
        readonly DetectedLauncher fixture;

        public LauncherTests(DetectedLauncher fixture)
        {
            this.fixture = fixture;
        }

        public static T Get<T>(Launcher launcher, string name)
        {
            // Private fields are read by name; a renamed field makes GetField return null and the
            // test throw.
            return (T)typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
        }

        [Fact]
        public void TheWindowAsksToWaitThenToSelectOnceDetectionIsDone()
        {
            Assert.Equal("Please wait while Scratch devices are detected..", fixture.TextBefore);
            Assert.Equal("Select Scratch Device(s) to Use", Get<Label>(fixture.Launcher, "lb_Launcher").Text);
        }

        [Fact]
        public void WithNoPadAttachedTheControllerBoxStaysClear()
        {
            Assert.False(Get<CheckBox>(fixture.Launcher, "cbPad").Checked);
            Assert.NotNull(Launcher.Device);
        }

        [Fact]
        public void TheMatrixBoardAnswersIsTickedAndGetsItsNumber()
        {
            Assert.True(Get<CheckBox>(fixture.Launcher, "cbMatrix").Checked);
            Assert.Equal(new byte[] { 0x01, 2, (byte)'F', 2, 1, (byte)'1' }, fixture.BoardGot);
        }

        [Fact]
        public void APortThatDoesNotAnswerTIsPassedOverAndClosedAndABluetoothPortIsNotProbed()
        {
            // No thread reads Silent, so the probe byte is still waiting there, with nothing after
            // it.
            Assert.Equal(1, fixture.Silent.FarEnd.BytesToRead);
            Assert.Equal(0x01, fixture.Silent.FarEnd.ReadByte());
            Assert.Equal(new byte[] { 0x01 }, fixture.OtherGot);
            // Half a second after answering 'X', no descriptor of this process still points at
            // Other.
            Assert.Equal("", fixture.OtherHeldBy);
            Assert.Equal(0, fixture.Bluetooth.FarEnd.BytesToRead);
            // Only the board that answered 'T' is counted.
            Assert.Equal(1, Launcher.matrixConnected);
        }
    }

    public class LauncherStartTests
    {
        readonly Launcher launcher = new Launcher();

        void tick(params string[] boxes)
        {
            foreach (string box in boxes)
                LauncherTests.Get<CheckBox>(launcher, box).Checked = true;
        }

        // Clicks Start Scratch, which waits for Scratch to end; ends the Scratch stand-in once the
        // project and all the helpers are running, and answers every message box. Returns the ids of
        // the processes it found, Scratch first, and the messages.
        List<string> startScratch(string project, string[] helpers, List<int> found)
        {
            Environment.CurrentDirectory = Host.Folder;
            List<string> messages = new List<string>();
            // A Windows Forms timer ticks on this thread's message loop, so it fires only while
            // messages are pumped during the click.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 200 };
            answer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Launcher)).ToList())
                {
                    // Every open form but the Launcher is taken for a message box; its text is
                    // read from the private field msgbox_text.
                    messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            answer.Start();
            Thread watch = new Thread(() =>
            {
                // found[0] is Scratch, then the helpers in the given order, with 0 for any not
                // seen within 20 s. Scratch is killed so the click can return.
                found.Add(Host.WaitForProcess(20000, "scratch2", project));
                found.AddRange(helpers.Select(helper => Host.WaitForProcess(20000, helper, "NoStart")));
                if (found[0] != 0)
                    Process.Start("kill", found[0].ToString()).WaitForExit();
            });
            watch.Start();
            // The private handler is called on this thread, as a click would call it.
            typeof(Launcher).GetMethod("bLaunch_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, new object[] { null, EventArgs.Empty });
            watch.Join();
            answer.Stop();
            return messages;
        }

        [Fact]
        public void TheBasicAndAdvancedBoxesClearEachOther()
        {
            // Ticking cbBot2 must clear cbBot1, and the reverse.
            tick("cbBot1", "cbBot2");
            Assert.False(LauncherTests.Get<CheckBox>(launcher, "cbBot1").Checked);
            tick("cbBot1");
            Assert.False(LauncherTests.Get<CheckBox>(launcher, "cbBot2").Checked);
        }

        [Fact]
        public void StartScratchOpensTheTickedDevicesProjectStartsTheirHelpersAndEndsThemWithScratch()
        {
            tick("cbPad", "cbMatrix", "cbBot2");
            List<int> found = new List<int>();
            List<string> messages = startScratch("c_m_ia.sb2", new[] { "ScratchController.exe", "RainbowMatrix.exe", "InO-Bot.exe" }, found);
            Assert.Empty(messages);
            Assert.DoesNotContain(0, found);
            // Each process must be gone or a zombie within 10 s of Scratch ending.
            Assert.All(found, pid => Assert.True(Host.Exited(pid, 10000)));
        }

        [Fact]
        public void AHelperThatCannotStartShowsItsMessageAndTheRestGoOn()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Drops every PATH folder that holds ScratchController.exe, so it cannot start. PATH
            // is process-wide, hence the restore in finally.
            Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(dir => !File.Exists(Path.Combine(dir, "ScratchController.exe")))));
            try
            {
                tick("cbPad", "cbBot1");
                List<int> found = new List<int>();
                // Only InO-Bot.exe is awaited, as the controller is meant to fail.
                List<string> messages = startScratch("c_ib.sb2", new[] { "InO-Bot.exe" }, found);
                Assert.Equal(new[] { "Failed to start ScratchController.exe" }, messages);
                Assert.DoesNotContain(0, found);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
