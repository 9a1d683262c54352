using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Runs the loaded providers and writes their events, with the unit they come from, into JSON
    /// files shaped {"unit": ..., "events": [...]} under "JSON Files" in the data folder.
    /// </summary>
    public class ProviderRunner
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderRunner));
        private static readonly string JSON_FOLDER = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files");

        private readonly DefaultProviderLoader _loader;

        public ProviderRunner(DefaultProviderLoader loader)
        {
            _loader = loader;
        }

        public IUnitTransformer UnitTransformer { get; set; }

        /// <summary>
        /// How many providers run at once.
        /// </summary>
        public int MaxConcurrentProviders { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// The most bytes a file holds (2 MB unless set): the events go on in a new file rather than
        /// pass it. An event larger than this alone gets a file of its own.
        /// </summary>
        public int MaxHistoryFileSize { get; set; } = 2 * 1024 * 1024;

        /// <summary>
        /// Returns the files written, in order; none when no provider has events. A provider that
        /// fails is logged and left out.
        /// </summary>
        public List<FileInfo> Run()
        {
            List<Provider> providers = _loader.LoadClasses();
            var results = new List<JObject>[providers.Count];
            Parallel.For(0, providers.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxConcurrentProviders) }, i =>
            {
                try
                {
                    results[i] = providers[i].Execute();
                    LOG.InfoFormat("Provider {0} returned {1} events", providers[i].Name, results[i]?.Count ?? 0);
                }
                catch (Exception e)
                {
                    LOG.Error("Provider " + providers[i].Name + " failed", e);
                }
            });

            Unit unit = Unit.CreateDefault();
            UnitTransformer?.Transform(unit);
            return WriteFiles(JObject.FromObject(unit), results.Where(events => events != null).SelectMany(events => events));
        }

        private List<FileInfo> WriteFiles(JObject unit, IEnumerable<JObject> events)
        {
            var files = new List<FileInfo>();
            JArray list = new JArray();
            int emptySize = Encoding.UTF8.GetByteCount(Payload(unit, list));
            int size = emptySize;
            foreach (JObject item in events)
            {
                int itemSize = Encoding.UTF8.GetByteCount(item.ToString(Formatting.None)) + (list.Count > 0 ? 1 : 0);
                if (list.Count > 0 && size + itemSize > MaxHistoryFileSize)
                {
                    files.Add(Write(Payload(unit, list), files.Count + 1));
                    list = new JArray();
                    size = emptySize;
                    itemSize--;
                }
                list.Add(item);
                size += itemSize;
            }
            if (list.Count > 0)
                files.Add(Write(Payload(unit, list), files.Count + 1));
            return files;
        }

        private static string Payload(JObject unit, JArray events)
        {
            return new JObject { ["unit"] = unit, ["events"] = events }.ToString(Formatting.None);
        }

        private static FileInfo Write(string json, int number)
        {
            FileInfo file = WriteJsonFile(string.Format("Providers_{0:yyyyMMddHHmmssfff}_{1}.json", DateTime.Now, number), json);
            LOG.Info("Wrote " + file.FullName);
            return file;
        }

        /// <summary>
        /// Writes the text, UTF-8 without a byte order mark, as the named file in "JSON Files".
        /// </summary>
        internal static FileInfo WriteJsonFile(string name, string json)
        {
            Directory.CreateDirectory(JSON_FOLDER);
            var file = new FileInfo(Path.Combine(JSON_FOLDER, name));
            File.WriteAllText(file.FullName, json, new UTF8Encoding(false));
            return file;
        }
    }
}
