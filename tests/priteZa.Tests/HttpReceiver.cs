/*
 * Serves HTTP on the loopback address for tests, over a plain TCP socket. Port 0 lets the system
 * pick a free port, and Url is built from it. A background loop accepts one connection at a time.
 * It reads the headers, then a body of Content-Length bytes, records the request, answers with the
 * status and Answer(path), and closes the connection. Tests set Status and Answer before making a
 * call, then inspect Requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace priteZa.Tests
{
    /// <summary>
    /// A web server on this machine standing for a web hook, SendGrid, Jira or CloudWatch: it
    /// keeps each request and answers Status with Answer(path). A plain socket, as Mono's
    /// HttpListener stops answering once other listeners of the run have come and gone.
    /// </summary>
    internal sealed class HttpReceiver : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public HttpReceiver()
        {
            _listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
            // Serve is started and not awaited. It runs until Dispose stops the listener.
            Task.Run(Serve);
        }

        public string Url { get; private set; }
        /// <summary>
        /// Applies only to requests other than GET, which always get 200.
        /// </summary>
        public int Status { get; set; } = 202;
        public Func<string, string> Answer { get; set; } = path => "";
        /// <summary>
        /// Serve adds to this list under a lock on the list itself, from the background thread.
        /// </summary>
        public List<(string Method, string Path, string Body)> Requests { get; } = new List<(string, string, string)>();

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // After Dispose stops the listener, the pending accept throws, and that ends
                    // the loop.
                    return;
                }
                using (client)
                {
                    var stream = client.GetStream();
                    var head = new List<byte>();
                    // Reads one byte at a time so that nothing past the blank line ending the
                    // headers is taken from the stream, leaving the body to be read exactly.
                    while (!System.Text.Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                        head.Add((byte)stream.ReadByte());
                    string[] lines = System.Text.Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    // Resolving the request target against Url gives just its path, without host
                    // or query string.
                    string path = new Uri(new Uri(Url), requestLine[1]).AbsolutePath;
                    if (lines.Any(x => x.Equals("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)))
                        stream.Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                    // 15 is the length of "Content-Length:". With no such header the body length
                    // is taken as 0.
                    string length = lines.Where(x => x.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(x => x.Substring(15).Trim()).FirstOrDefault() ?? "0";
                    var body = new byte[int.Parse(length)];
                    // Read may return fewer bytes than asked, so it loops until the whole body has
                    // arrived.
                    for (int read = 0; read < body.Length; )
                        read += stream.Read(body, read, body.Length - read);
                    lock (Requests)
                        Requests.Add((requestLine[0], path, System.Text.Encoding.UTF8.GetString(body)));
                    var answer = System.Text.Encoding.UTF8.GetBytes(Answer(path));
                    int status = requestLine[0] == "GET" ? 200 : Status;
                    // The reason phrase is the HttpStatusCode name, e.g. 202 gives "Accepted".
                    // Connection: close matches serving one request per connection.
                    var response = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
