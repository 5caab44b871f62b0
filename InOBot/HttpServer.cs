/*
 * A minimal HTTP/1.0 server that listens only on loopback. HttpServer accepts connections and
 * gives each one to an HttpProcessor. The processor reads the request line and headers, then
 * passes GET requests and POST bodies to the subclass's abstract handlers. Handlers write the
 * reply through outputStream, starting with writeSuccess. Once the handler returns, process
 * flushes the reply and closes the socket, so each connection carries exactly one request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InOBot
{
    public class HttpProcessor
    {
        TcpClient socket;
        HttpServer srv;
        string http_method;
        /// <summary>
        /// Stays 0 unless a Content-Length header is seen, so a POST without one hands the handler
        /// an empty body.
        /// </summary>
        int contentLength = 0;

        public string http_url;
        public StreamWriter outputStream;

        public HttpProcessor(TcpClient s, HttpServer srv)
        {
            this.socket = s;
            this.srv = srv;
        }

        // Reads one line of the request head byte by byte, so that the body stays unread on the stream.
        private string streamReadLine(Stream inputStream)
        {
            StringBuilder data = new StringBuilder();
            int next;
            // Each byte is cast straight to char, and '\r' is dropped, so CRLF and bare LF endings
            // both work; at end of stream the text read so far is returned.
            while ((next = inputStream.ReadByte()) != -1 && next != '\n')
            {
                if (next != '\r')
                    data.Append((char)next);
            }
            return (data.ToString());
        }

        public void process()
        {
            Stream inputStream = socket.GetStream();
            // Buffered, so nothing reaches the client until the flush in process after the handler
            // returns.
            outputStream = new StreamWriter(new BufferedStream(socket.GetStream()));
            try
            {
                parseRequest(inputStream);
                readHeaders(inputStream);
                // Methods other than GET and POST get no reply; the connection is only flushed and
                // closed.
                if (http_method.Equals("GET"))
                {
                    srv.handleGETRequest(this);
                }
                else if (http_method.Equals("POST"))
                {
                    handlePOSTRequest(inputStream);
                }
            }
            catch (Exception e)
            {
                // A failure while parsing or inside a handler is logged, and the connection still
                // closes below.
                Console.WriteLine("HTTP request failed: " + e.Message);
            }
            // Flushing can throw if the client has gone; the error is swallowed so the socket
            // still closes.
            try
            {
                outputStream.Flush();
            }
            catch
            {
            }
            socket.Close();
        }

        private void parseRequest(Stream inputStream)
        {
            string[] tokens = streamReadLine(inputStream).Split(' ');
            // "GET /poll HTTP/1.1" splits into three tokens, but a URL containing a space gives
            // more tokens and is rejected.
            if (tokens.Length != 3)
            {
                throw new Exception("invalid http request line");
            }
            http_method = tokens[0].ToUpper();
            http_url = tokens[1];
        }

        private void readHeaders(Stream inputStream)
        {
            string line;
            // The blank line that ends the head stops the loop, and so does end of stream, because
            // streamReadLine then returns "".
            while ((line = streamReadLine(inputStream)) != "")
            {
                int separator = line.IndexOf(':');
                // The header name is matched case-insensitively; a value that is not a number
                // makes Convert.ToInt32 throw, which process catches.
                if (separator > 0 && line.Substring(0, separator).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    contentLength = Convert.ToInt32(line.Substring(separator + 1).Trim());
                }
            }
        }

        private void handlePOSTRequest(Stream inputStream)
        {
            byte[] body = new byte[contentLength];
            int count = 0;
            while (count < contentLength)
            {
                // Read can return fewer bytes than asked for, so the loop continues; 0 means the
                // client closed early, and only count bytes are passed on.
                int numread = inputStream.Read(body, count, contentLength - count);
                if (numread == 0)
                    break;
                count += numread;
            }
            srv.handlePOSTRequest(this, new StreamReader(new MemoryStream(body, 0, count)));
        }

        public void writeSuccess(string content_type)
        {
            outputStream.WriteLine("HTTP/1.0 200 OK");
            outputStream.WriteLine("Content-Type: " + content_type);
            // No Content-Length is sent, so the client reads the body until the socket closes.
            outputStream.WriteLine("Connection: close");
            outputStream.WriteLine("");
        }
    }

    public abstract class HttpServer
    {
        protected int port;

        public HttpServer(int port)
        {
            this.port = port;
        }

        // Serves for ever: each connection is handled by its own HttpProcessor on its own thread.
        public void listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                TcpClient s = listener.AcceptTcpClient();
                HttpProcessor processor = new HttpProcessor(s, this);
                Thread thread = new Thread(new ThreadStart(processor.process));
                // Background threads do not keep the process running when the main thread exits.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public abstract void handleGETRequest(HttpProcessor p);
        public abstract void handlePOSTRequest(HttpProcessor p, StreamReader inputData);
    }
}
