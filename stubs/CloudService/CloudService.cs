// Stand-in for the vendor's cloud service, which these machines cannot reach: an HTTP server on 127.0.0.1
// that answers POST /authenticate with the control level it was started with, stores the body of each
// POST /upload/<name> as <store>/<name>, and serves the configuration blob it was given at GET /configuration.
// Usage: CloudService.exe [--port 47880] [--level NoIntervention] [--store <folder>] [--config <file>] [--seconds 600]
// It prints "Listening" once ready and stops by itself after --seconds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudService
{
    public static class CloudService
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { ["port"] = "47880", ["level"] = "NoIntervention", ["store"] = "CloudStore", ["seconds"] = "600" };
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            Directory.CreateDirectory(options["store"]);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + options["port"] + "/");
            listener.Start();
            Console.WriteLine("Listening");
            new Thread(() => Serve(listener, options)) { IsBackground = true }.Start();
            Thread.Sleep(int.Parse(options["seconds"]) * 1000);
        }

        private static void Serve(HttpListener listener, Dictionary<string, string> options)
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, options);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, Dictionary<string, string> options)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Console.WriteLine(context.Request.HttpMethod + " /" + path);

            string answer = null;
            if (path == "authenticate")
                answer = "{\"controlInterventionLevel\": \"" + options["level"] + "\"}";
            else if (path.StartsWith("upload/") && context.Request.HttpMethod == "POST")
            {
                File.WriteAllText(Path.Combine(options["store"], Path.GetFileName(Uri.UnescapeDataString(path.Substring(7)))), body);
                answer = "{}";
            }
            else if (path == "configuration" && options.ContainsKey("config") && File.Exists(options["config"]))
                answer = File.ReadAllText(options["config"]);

            if (answer == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
