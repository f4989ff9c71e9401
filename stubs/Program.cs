// Starts both stand-ins: Tally Prime (--tally-port, default 9000, --company NAME repeatable)
// and the DorvoTec backend (--backend-port, default 8000, --job FILE repeatable). Runs until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        static void Main(string[] args)
        {
            int tallyPort = 9000, backendPort = 8000;
            var companies = new List<string>();
            var jobs = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--company": companies.Add(args[i + 1]); break;
                    case "--job": jobs.Add(File.ReadAllText(args[i + 1])); break;
                    case "--tally-port": tallyPort = int.Parse(args[i + 1]); break;
                    case "--backend-port": backendPort = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            new TallyStub(tallyPort, companies).Start();
            var backend = new BackendStub(backendPort, jobs);
            backend.Start();
            Console.WriteLine($"Tally Prime stand-in on http://localhost:{tallyPort}, open companies: {string.Join(", ", companies)}");
            Console.WriteLine($"DorvoTec backend stand-in on {backend.Url}");
            Console.WriteLine($"Pairing PIN: {backend.Pin}");
            Thread.Sleep(Timeout.Infinite);
        }

        // Answers each request on the prefix with answer(request, body) -> (status, text), one at a time.
        public static void Listen(string prefix, Func<HttpListenerRequest, string, (int, string)> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    (int status, string text) reply;
                    try { reply = answer(context.Request, body); }
                    catch (Exception ex) { reply = (500, ex.Message); }
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.text);
                    context.Response.StatusCode = reply.status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
