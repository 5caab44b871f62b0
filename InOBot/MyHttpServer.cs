/*
 * Turns Scratch HTTP requests into serial frames for the robot and answers polls from the sensor
 * bytes shared through IoBotMain. In a GET, the first path segment names the command and later
 * segments are its arguments. Motion commands clear the shared motion flags, and the poll handler
 * advances them from the wheel readings. Each command is built in the shared buffer by a
 * sendCommand overload as 'P', a length, the command byte and its values; checkAndSend then
 * appends a checksum and writes the frame to IoBotMain.port.
 */
using System;
using System.Threading;
using System.IO;

namespace InOBot
{
    public class MyHttpServer : HttpServer
    {
        // Room for the longest frame: the start byte, the length, a 255-byte name and the checksum.
        byte[] buffer = new byte[258];
        public MyHttpServer(int port)
            : base(port)
        {
            // Sends an initial 'D' command as soon as the server is built; when no port object
            // exists, checkAndSend skips it silently.
            sendCommand((byte)'D', (byte)'1', 5, 0x6F);
        }

        private void myConsoleWriteLine(string s)
        {
        }

        public override void handleGETRequest(HttpProcessor p)
        {
            // A URL such as /ForwardM/Fast/50 splits into "", "ForwardM", "Fast", "50", so
            // strings[1] is the command and later entries are its arguments.
            string[] strings = p.http_url.Split('/');
            if (strings[1] != "poll")
            {
                myConsoleWriteLine(strings[1] + ":" + IoBotMain.MotionComplete.ToString());
            }
            // Answers with one line per sensor. In this method, only poll, ForwardM, SpinRightM
            // and unknown commands write a response header.
            if (strings[1].Equals("poll"))
            {
                p.writeSuccess("text/html");
                if (IoBotMain.connected)
                {
                    // Sound and both wheel values are two bytes, high byte first: bytes 0x01 and
                    // 0x2C give 300.
                    int sound = IoBotMain.inBuf[6] * 256 + IoBotMain.inBuf[7];
                    int wheelL = IoBotMain.inBuf[9] * 256 + IoBotMain.inBuf[10];
                    int wheelR = IoBotMain.inBuf[11] * 256 + IoBotMain.inBuf[12];

                    // After a move command clears both flags, the first poll that sees a nonzero
                    // wheel sets MotionStarted, and a later poll that sees both wheels at zero
                    // sets MotionComplete. Once complete, wheel movement is ignored until the next
                    // move command clears the flags.
                    if (IoBotMain.MotionStarted && (wheelL == 0) && (wheelR == 0))
                    {
                        IoBotMain.MotionComplete = true;
                        IoBotMain.MotionStarted = false;
                    }
                    else if (!IoBotMain.MotionComplete)
                    {
                        if((wheelL != 0) || (wheelR != 0))
                        {
                            IoBotMain.MotionStarted = true;
                        }
                    }
                    string MC = IoBotMain.MotionComplete ? "true" : "false";

                    p.outputStream.WriteLine("MComplete " + MC + "\n");
                    p.outputStream.WriteLine("Distance " + IoBotMain.inBuf[3].ToString() + "\n");
                    p.outputStream.WriteLine("Light " + IoBotMain.inBuf[1].ToString() + "\n");
                    // Battery comes in tenths of a volt, so a byte of 74 prints 7.4V.
                    p.outputStream.WriteLine("Battery " + (IoBotMain.inBuf[13] / 10.0).ToString() + "V\n");
                    p.outputStream.WriteLine("Sound " + sound.ToString() + "\n");
                    p.outputStream.WriteLine("IRADC " + IoBotMain.inBuf[8].ToString() + "\n");
                    p.outputStream.WriteLine("WheelLeft " + wheelL.ToString() + "\n");
                    p.outputStream.WriteLine("WheelRight " + wheelR.ToString() + "\n");
                    // Bits 0 to 5 of inBuf[2] are six separate IR flags, each printed as true or
                    // false.
                    string ir = (IoBotMain.inBuf[2] & 1) == 0 ? "false" : "true";
                    p.outputStream.WriteLine("IR/FR " + ir + "\n");
                    ir = (IoBotMain.inBuf[2] & 2) == 0 ? "false" : "true";
                    p.outputStream.WriteLine("IR/FL " + ir + "\n");
                    ir = (IoBotMain.inBuf[2] & 4) == 0 ? "false" : "true";
                    p.outputStream.WriteLine("IR/BL " + ir + "\n");
                    ir = (IoBotMain.inBuf[2] & 8) == 0 ? "false" : "true";
                    p.outputStream.WriteLine("IR/BR " + ir + "\n");
                    ir = (IoBotMain.inBuf[2] & 16) == 0 ? "false" : "true";
                    p.outputStream.WriteLine("IR/LineL " + ir + "\n");
                    ir = (IoBotMain.inBuf[2] & 32) == 0 ? "false" : "true";
                    p.outputStream.WriteLine("IR/LineR " + ir + "\n");

                }
                else
                {
                    p.outputStream.WriteLine("_problem InO-Bot not connected\n");

                }
            }
            else if (strings[1].Equals("reset_all"))
            {
                // Unlike the other commands, this frame has no 'P' start byte and no length;
                // checkAndSend still appends the checksum after the two bytes.
                buffer[0] = (byte)'#';
                buffer[1] = (byte)'C';
                checkAndSend(2);
            }
            else if (strings[1].Equals("sName"))
            {
                // Each character is cast to a byte, keeping only the low 8 bits of its code; the
                // frame is 'N', the count, the characters and the checksum.
                byte count = (byte)strings[2].Length;
                buffer[0] = (byte)'N';
                buffer[1] = count;
                for (int i = 0; i < count; i++)
                {
                    buffer[2 + i] = (byte)strings[2][i];
                }
                checkAndSend(count + 2);
            }
            else if (strings[1].Equals("cLed"))
            {

                // LED numbers arrive counting from 1 and are sent counting from 0; the next three
                // values are red, green and blue.
                sendCommand((byte)'X', (byte)'3', (byte)(System.Convert.ToByte(strings[2]) - 1), System.Convert.ToByte(strings[3]), System.Convert.ToByte(strings[4]), System.Convert.ToByte(strings[5]));
            }
            else if (strings[1].Equals("sLed"))
            {
                // Like cLed, but the colour is a name mapped by getRed, getGreen and getBlue;
                // unknown names give 0, 0, 0.
                sendCommand((byte)'X', (byte)'3', (byte)(System.Convert.ToByte(strings[2]) - 1), getRed(strings[3]), getGreen(strings[3]), getBlue(strings[3]));
            }
            else if (strings[1].Equals("aLed"))
            {
                // Sets all eight LEDs to one colour, sending one frame per LED in the order
                // listed.
                byte[] id = { 3, 4, 2, 5, 1, 6, 0, 7 };
                byte R = getRed(strings[2]);
                byte G = getGreen(strings[2]);
                byte B = getBlue(strings[2]);
                for (byte i = 0; i < id.Length; i++)
                {
                    sendCommand((byte)'X', (byte)'3', id[i], R, G, B);
                }
            }
            else if (strings[1].Equals("acLed"))
            {
                byte[] id = { 3, 4, 2, 5, 1, 6, 0, 7 };
                byte R = System.Convert.ToByte(strings[2]);
                byte G = System.Convert.ToByte(strings[3]);
                byte B = System.Convert.ToByte(strings[4]);
                for (byte i = 0; i < id.Length; i++)
                {
                    sendCommand((byte)'X', (byte)'3', id[i], R, G, B);
                }
            }
            else if (strings[1].Equals("ForwardF"))
            {
                // Clearing both flags makes polls report MComplete false until the wheels are seen
                // moving and then stopping.
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                sendCommand((byte)'M', (byte)'7', System.Convert.ToByte(strings[2]), 0);
            }
            else if (strings[1].Equals("ReverseF"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                sendCommand((byte)'M', (byte)'7', System.Convert.ToByte(strings[2]), 1);
            }
            else if (strings[1].Equals("ForwardFM"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                sendCommand((byte)'M', (byte)'7', getSpeed(strings[2]), 0);
            }
            else if (strings[1].Equals("ReverseFM"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                sendCommand((byte)'M', (byte)'7', getSpeed(strings[2]), 1);
            }
            else if (strings[1].Equals("Forward"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                // The speed level is clamped to 0..9, and the same value goes to both wheels.
                sendCommand((byte)'M', (byte)'1', constrain(System.Convert.ToByte(strings[2]), 0, 9), System.Convert.ToByte(strings[3]), System.Convert.ToByte(strings[3]));
            }
            else if (strings[1].Equals("Reverse"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                // Negating through Int16 and casting to byte sends the two's-complement form, so
                // 50 becomes 206.
                sendCommand((byte)'M', (byte)'1', constrain(System.Convert.ToByte(strings[2]), 0, 9), (byte)(-(System.Convert.ToInt16(strings[3]))), (byte)(-(System.Convert.ToInt16(strings[3]))));
            }
            else if (strings[1].Equals("SpinRight"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                // Spins use command '3' with a direction byte: 0 with the value as given, or 255
                // with the value negated as in Reverse.
                sendCommand((byte)'M', (byte)'3', constrain(System.Convert.ToByte(strings[2]), 0, 9), 0, System.Convert.ToByte(strings[3]));
            }
            else if (strings[1].Equals("SpinLeft"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                sendCommand((byte)'M', (byte)'3', constrain(System.Convert.ToByte(strings[2]), 0, 9), 255, (byte)(-(System.Convert.ToInt16(strings[3]))));
            }
            else if (strings[1].Equals("ForwardM"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                // This branch and SpinRightM reply at once with MComplete false before sending the
                // frame.
                p.writeSuccess("text/html");
                p.outputStream.WriteLine("MComplete false\n");
                sendCommand((byte)'M', (byte)'1', getSpeed(strings[2]), System.Convert.ToByte(strings[3]), System.Convert.ToByte(strings[3]));
            }
            else if (strings[1].Equals("ReverseM"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                // Speed names go through getSpeed, so Fast gives 10, which is beyond the 0..9
                // clamp used by Forward and Reverse.
                sendCommand((byte)'M', (byte)'1', getSpeed(strings[2]), (byte)(-(System.Convert.ToInt16(strings[3]))), (byte)(-(System.Convert.ToInt16(strings[3]))));
            }
            else if (strings[1].Equals("SpinRightM"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                p.writeSuccess("text/html");
                p.outputStream.WriteLine("MComplete false\n");
                sendCommand((byte)'M', (byte)'3', getSpeed(strings[2]), 0, System.Convert.ToByte(strings[3]));
            }
            else if (strings[1].Equals("SpinLeftM"))
            {
                IoBotMain.MotionStarted = IoBotMain.MotionComplete = false;
                sendCommand((byte)'M', (byte)'3', getSpeed(strings[2]), 255, (byte)(-(System.Convert.ToInt16(strings[3]))));
            }
            else if (strings[1].Equals("External"))
            {
                sendCommand((byte)'E', getExternal(strings[2]));
            }
            else if (strings[1].Equals("Stop"))
            {
                // Stop marks the motion complete at once instead of waiting for polls to see the
                // wheels at rest.
                IoBotMain.MotionComplete = true;
                IoBotMain.MotionStarted = false;
                sendCommand((byte)'M', (byte)'5');
            }
            else if (strings[1].Equals("PenUp"))
            {
                // Values other than Up or Down send nothing; Beacon treats anything but On and Off
                // the same way.
                if (strings[2].Equals("Up"))
                {
                    sendCommand((byte)'Y', (byte)'0');
                }
                else if (strings[2].Equals("Down"))
                {
                    sendCommand((byte)'Y', (byte)'1');
                }

            }
            else if (strings[1].Equals("Beacon"))
            {
                if (strings[2].Equals("On"))
                    sendCommand((byte)'Q', (byte)'0');
                else if (strings[2].Equals("Off"))
                    sendCommand((byte)'Q', (byte)'1');
            }
            else if (strings[1].Equals("nSound"))
                sendCommand((byte)'Z', (byte)'1', System.Convert.ToByte(strings[2]));
            else if (strings[1].Equals("sWhite"))
            {
                // The table maps levels 0..10 to output values that grow roughly geometrically:
                // level 5 sends 8, and levels above 10 are clamped to 10.
                byte[] pwm = { 0, 1, 2, 3, 5, 8, 12, 18, 28, 42, 64 };
                byte val = pwm[constrain(System.Convert.ToByte(strings[3]), 0, 10)];
                // The second byte selects the side (1 left, 2 right, 3 both), and the unused side
                // gets 0.
                if (strings[2].Equals("Left"))
                    sendCommand((byte)'W', 1, val, 0);
                else if (strings[2].Equals("Right"))
                    sendCommand((byte)'W', 2, 0, val);
                else if (strings[2].Equals("Both"))
                    sendCommand((byte)'W', 3, val, val);
            }
            else if (strings[1].Equals("Distance"))
                sendCommand((byte)'G');
            else
            {
                // Unknown commands get a small HTML test page that echoes the URL, HTML-encoded.
                myConsoleWriteLine("Message: " + p.http_url.Substring(0, Math.Min(7, p.http_url.Length)));
                myConsoleWriteLine("request: " + p.http_url);
                p.writeSuccess("text/html");
                p.outputStream.WriteLine("<html><body><h1>test server</h1>");
                p.outputStream.WriteLine("Current Time: " + DateTime.Now.ToString());
                p.outputStream.WriteLine("url : {0}", System.Net.WebUtility.HtmlEncode(p.http_url));

                p.outputStream.WriteLine("<form method=post action=/form>");
                p.outputStream.WriteLine("<input type=text name=foo value=foovalue>");
                p.outputStream.WriteLine("<input type=submit name=bar value=barvalue>");
                p.outputStream.WriteLine("</form>");
            }

        }

        /// <summary>
        /// The length byte counts the command byte and its values, but not 'P', itself or the
        /// checksum. The count passed to checkAndSend is the index where the checksum goes.
        /// </summary>
        void sendCommand(byte cmd)
        {
            buffer[0] = (byte)'P';
            buffer[1] = 1;
            buffer[2] = cmd;
            checkAndSend(3);
        }

        void sendCommand(byte cmd, byte val1)
        {
            buffer[0] = (byte)'P';
            buffer[1] = 2;
            buffer[2] = cmd;
            buffer[3] = val1;
            checkAndSend(4);
        }

        void sendCommand(byte cmd, byte val1, byte val2)
        {
            buffer[0] = (byte)'P';
            buffer[1] = 3;
            buffer[2] = cmd;
            buffer[3] = val1;
            buffer[4] = val2;
            checkAndSend(5);
        }

        void sendCommand(byte cmd, byte val1, byte val2, byte val3)
        {
            buffer[0] = (byte)'P';
            buffer[1] = 4;
            buffer[2] = cmd;
            buffer[3] = val1;
            buffer[4] = val2;
            buffer[5] = val3;
            checkAndSend(6);
        }

        void sendCommand(byte cmd, byte val1, byte val2, byte val3, byte val4)
        {
            buffer[0] = (byte)'P';
            buffer[1] = 5;
            buffer[2] = cmd;
            buffer[3] = val1;
            buffer[4] = val2;
            buffer[5] = val3;
            buffer[6] = val4;
            checkAndSend(7);
        }

        void sendCommand(byte cmd, byte val1, byte val2, byte val3, byte val4, byte val5)
        {
            buffer[0] = (byte)'P';
            buffer[1] = 6;
            buffer[2] = cmd;
            buffer[3] = val1;
            buffer[4] = val2;
            buffer[5] = val3;
            buffer[6] = val4;
            buffer[7] = val5;
 
            checkAndSend(8);
        }

        /// <summary>
        /// Puts the checksum right after the count frame bytes, writes count+1 bytes, then spins
        /// until the output buffer drains. Any write failure, including the 10 ms timeout, closes
        /// and reopens the port and drops the frame; a failed reopen is ignored. Nothing is sent
        /// when no port object exists.
        /// </summary>
        void checkAndSend(int count)
        {
            if (IoBotMain.port != null)
            {   
                buffer[count] = getChecksum(count);          
                IoBotMain.port.WriteTimeout = 10;
                try
                {
                    IoBotMain.port.Write(buffer, 0, count + 1);
                    while (IoBotMain.port.BytesToWrite > 0)
                    { 
                        Thread.Sleep(1);
                    }
                }
                catch
                {
                    if (IoBotMain.port.IsOpen)
                        IoBotMain.port.Close();
                    try
                    {
                        IoBotMain.port.Open();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Takes the low byte of the sum of the first count bytes, 'P' and length included, and
        /// XORs it with 0x66: for 'P', 2, 'M', '5' the sum is 80+2+77+53=212, and 0xD4^0x66 gives
        /// 0xB2.
        /// </summary>
        byte getChecksum(int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += buffer[i];
            }
            sum &= 0xFF;
            sum ^= 0x66;
            return ((byte)sum);
        }

        public byte constrain(byte value, byte min, byte max)
        {
            // Raises the value to min, then lowers it to max: 12 with 0..9 gives 9.
            return (System.Math.Min(max, System.Math.Max(value, min)));
        }

        byte getSpeed(string speed)
        {
            // Unknown speed names give 0.
            byte val = 0;
            switch (speed)
            {
                case "Slow": val = 1; break;
                case "Medium": val = 6; break;
                case "Fast": val = 10; break;
            }
            return (val);
        }

        byte getExternal(string direction)
        {
            // Returns the ASCII digits '1' to '3'; any other direction gives 0.
            byte val = 0;
            switch (direction)
            {
                case "Forward": val = (byte)'1'; break;
                case "Reverse": val = (byte)'2'; break;
                case "Stop": val = (byte)'3'; break;
            }

            return (val);
        }

        public byte getRed(string colour)
        {
            // Names are matched case-insensitively. With getGreen and getBlue, orange becomes 255,
            // 127, 0, and unknown names become 0.
            byte val = 0;
            switch (colour.ToLower())
            {
                case "red": val = 255; break;
                case "green": val = 0; break;
                case "blue": val = 0; break;
                case "black": val = 0; break;
                case "white": val = 255; break;
                case "yellow": val = 255; break;
                case "orange": val = 255; break;
                case "purple": val = 255; break;
            }
            return (val);
        }
        public byte getGreen(string colour)
        {
            byte val = 0;
            switch (colour.ToLower())
            {
                case "red": val = 0; break;
                case "green": val = 255; break;
                case "blue": val = 0; break;
                case "black": val = 0; break;
                case "white": val = 255; break;
                case "yellow": val = 255; break;
                case "orange": val = 127; break;
                case "purple": val = 0; break;
            }
            return (val);
        }
        public byte getBlue(string colour)
        {
            byte val = 0;
            switch (colour.ToLower())
            {
                case "red": val = 0; break;
                case "green": val = 0; break;
                case "blue": val = 255; break;
                case "black": val = 0; break;
                case "white": val = 255; break;
                case "yellow": val = 0; break;
                case "orange": val = 0; break;
                case "purple": val = 255; break;
            }
            return (val);
        }
        private void convertColour(int index, string colour)
        {
            // Writes the same colour table straight into buffer as red, green and blue at index,
            // index+1 and index+2. All three are cleared first, so unknown names and off give
            // black.
            buffer[index] = buffer[index + 1] = buffer[index + 2] = 0;
            switch (colour.ToLower())
            {
                case "red": buffer[index] = 255; break;
                case "green": buffer[index + 1] = 255; break;
                case "blue": buffer[index + 2] = 255; break;
                case "black": break;
                case "white": buffer[index] = buffer[index + 1] = buffer[index + 2] = 255; break;
                case "off": break;
                case "yellow": buffer[index] = buffer[index + 1] = 255; break;
                case "orange": buffer[index] = 255; buffer[index + 1] = 127; break;
                case "purple": buffer[index] = buffer[index + 2] = 255; break;
            }
        }

        public override void handlePOSTRequest(HttpProcessor p, StreamReader inputData)
        {
            // Reads the whole request body and echoes it back HTML-encoded in a test page; no
            // robot command is sent.
            myConsoleWriteLine("POST request: " + p.http_url);
            string data = inputData.ReadToEnd();
            p.writeSuccess("text/html");
            p.outputStream.WriteLine("<html><body><h1>test server</h1>");
            p.outputStream.WriteLine("<a href=/test>return</a><p>");
            p.outputStream.WriteLine("postbody: <pre>{0}</pre>", System.Net.WebUtility.HtmlEncode(data));
        }
    }
}
