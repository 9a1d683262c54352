// Stand-in for the Harmony Engine: a named-pipe server, messages one a line.
// Usage: HarmonyEngine.exe PIPE RECORD_FILE [SECONDS]
// It greets each client with "PIPE:Connection:", answers "PIPE:Suspend:" and "PIPE:Resume:" with
// "PIPE:ACK:" and anything else with "PIPE:Error:", and appends every line it receives to
// RECORD_FILE. It serves one client after another and stops by itself after SECONDS (default 60).
using System;
using System.IO;
using System.IO.Pipes;

static class HarmonyEngine
{
    static void Main(string[] args)
    {
        string pipe = args[0], record = args[1];
        DateTime end = DateTime.Now.AddSeconds(args.Length > 2 ? int.Parse(args[2]) : 60);
        while (DateTime.Now < end)
        {
            using (var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var connecting = server.WaitForConnectionAsync();
                TimeSpan left = end - DateTime.Now;
                if (left <= TimeSpan.Zero || !connecting.Wait(left))
                    return;
                var writer = new StreamWriter(server) { AutoFlush = true };
                var reader = new StreamReader(server);
                writer.WriteLine(pipe + ":Connection:");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    File.AppendAllText(record, line + Environment.NewLine);
                    string[] parts = line.Split(':');
                    bool known = parts.Length > 1 && string.Equals(parts[0], pipe, StringComparison.OrdinalIgnoreCase)
                        && (parts[1] == "Suspend" || parts[1] == "Resume");
                    writer.WriteLine(pipe + (known ? ":ACK:" : ":Error:"));
                }
            }
        }
    }
}
