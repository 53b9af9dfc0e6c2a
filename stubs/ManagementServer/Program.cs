// Stand-in for the management server, which commands the printers of a whole site and is not part of
// this repository. It answers what the receiving service asks of it, on HttpListener:
//   GET  Devices    the printers in <folder>/devices.json (a JSON list of {HostName, Port, Queue, Vendor})
//   POST AcceptJob  a job ticket (JSON); kept as <folder>/tickets/<JobGuid>.json, answered true when it has
//                   a job id and a user name, false otherwise
//   POST ReceiveJob a job's data, its JobInfo in the header of that name (base64 of UTF-8 JSON); kept as
//                   <folder>/jobs/<id>.job and <id>.JobInfo, answered true
// Usage: ManagementServer.exe <prefix, such as http://127.0.0.1:8085/> <folder>; it runs until stopped.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ManagementServer
{
    class Program
    {
        private static string folder;

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ManagementServer.exe <prefix> <folder>");
                return 1;
            }

            folder = args[1];
            Directory.CreateDirectory(Path.Combine(folder, "tickets"));
            Directory.CreateDirectory(Path.Combine(folder, "jobs"));
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine($"Management server stand-in listening on {args[0]}, keeping what it receives in {folder}.");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            string answer;
            try
            {
                if (request.HttpMethod == "GET" && path == "Devices")
                {
                    var devices = Path.Combine(folder, "devices.json");
                    answer = File.Exists(devices) ? File.ReadAllText(devices) : "[]";
                }
                else if (request.HttpMethod == "POST" && path == "AcceptJob")
                {
                    var ticket = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    var jobId = (string)ticket["JobGuid"];
                    File.WriteAllText(Path.Combine(folder, "tickets", $"{jobId ?? Guid.NewGuid().ToString()}.json"), ticket.ToString());
                    var accepted = Guid.TryParse(jobId, out var id) && id != Guid.Empty && !string.IsNullOrEmpty((string)ticket["UserName"]);
                    Console.WriteLine($"Ticket of job [{jobId}] {(accepted ? "accepted" : "refused")}.");
                    answer = accepted ? "true" : "false";
                }
                else if (request.HttpMethod == "POST" && path == "ReceiveJob")
                {
                    var jobInfo = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["JobInfo"]));
                    var jobId = (string)JObject.Parse(jobInfo)["Id"];
                    File.WriteAllText(Path.Combine(folder, "jobs", $"{jobId}.JobInfo"), jobInfo);
                    var body = request.Headers["Content-Encoding"] == "gzip"
                        ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
                    using (var data = File.Create(Path.Combine(folder, "jobs", $"{jobId}.job")))
                    {
                        body.CopyTo(data);
                    }
                    Console.WriteLine($"Job [{jobId}] received.");
                    answer = "true";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = "";
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 400;
                answer = "";
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
