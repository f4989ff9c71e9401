// Stand-in for the DorvoTec web backend (a server that can't be had here): a small working replacement
// of the connector API under /api/v1/connector. It makes a fresh pairing PIN, pairs a device with it,
// serves the voucher jobs it is given and keeps what the connector reports. Each call is printed as a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class BackendStub
    {
        public readonly string Url;
        public string Pin = new Random().Next(0, 1000000).ToString("D6");
        public readonly List<string> Calls = new List<string>();
        public readonly List<string> Tokens = new List<string>();
        public readonly List<JObject> Devices = new List<JObject>();
        public readonly List<JObject> Heartbeats = new List<JObject>();
        public readonly List<JObject> Statuses = new List<JObject>();
        public readonly List<JObject> Reconciles = new List<JObject>();
        public readonly Dictionary<string, JArray> Ledgers = new Dictionary<string, JArray>();
        private readonly List<JObject> jobs = new List<JObject>();

        public BackendStub(int port, IEnumerable<string> jobXmls)
        {
            Url = $"http://127.0.0.1:{port}/api/v1/connector";
            foreach (var xml in jobXmls)
            {
                jobs.Add(new JObject { ["job_id"] = jobs.Count + 1, ["xml_payload"] = xml });
            }
        }

        public void Start() => Program.Listen(Url + "/", (request, body) =>
        {
            var reply = Answer(request.Url.AbsolutePath.Split('/').Last(), request.Headers["Authorization"], body);
            string line = $"{request.HttpMethod} {request.Url.AbsolutePath} {body} -> {reply.Item1} {reply.Item2}";
            Calls.Add(line);
            Console.WriteLine(line);
            return reply;
        });

        private (int, string) Answer(string call, string authorization, string body)
        {
            var request = body.Length > 0 ? JObject.Parse(body) : new JObject();
            if (call == "pair")
            {
                if (Pin == null || (string)request["code"] != Pin) return (400, "{\"detail\":\"Invalid or expired pairing code\"}");
                Pin = null;
                string token = Guid.NewGuid().ToString("N");
                Tokens.Add(token);
                Devices.Add(request);
                return (200, new JObject { ["device_token"] = token }.ToString(Formatting.None));
            }
            if (!Tokens.Any(token => authorization == "Bearer " + token)) return (401, "{\"detail\":\"Unknown device\"}");
            switch (call)
            {
                case "heartbeat": Heartbeats.Add(request); break;
                case "pending-vouchers":
                    var pending = jobs.Where(job => !Statuses.Any(s => (int)s["job_id"] == (int)job["job_id"]));
                    return (200, new JObject { ["jobs"] = new JArray(pending) }.ToString(Formatting.None));
                case "voucher-status": Statuses.Add(request); break;
                case "sync-ledgers": Ledgers[(string)request["company_name"]] = (JArray)request["ledgers"]; break;
                case "reconcile-vouchers": Reconciles.Add(request); break;
                default: return (404, "{\"detail\":\"Not found\"}");
            }
            return (200, "{\"status\":\"ok\"}");
        }
    }
}
