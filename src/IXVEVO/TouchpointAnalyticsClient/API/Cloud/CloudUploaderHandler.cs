using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Talks to the cloud at the configuration's "cloud.url": authenticates the device, uploads its
    /// JSON files and fetches the configuration the cloud holds for it. What was sent is kept,
    /// encrypted, in History; what could not be sent waits, encrypted, in
    /// "Transfer Interface\retry-later" for the next run.
    /// </summary>
    public class CloudUploaderHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudUploaderHandler));
        private static readonly string HISTORY_FOLDER = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "History");
        private static readonly string RETRY_FOLDER = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Transfer Interface", "retry-later");

        /// <summary>
        /// Sends this device's unit and returns the control level the cloud answers with. An
        /// unreachable cloud throws.
        /// </summary>
        public ControlInterventionLevel Authenticate()
        {
            string answer = Send("authenticate", JsonConvert.SerializeObject(Unit.CreateDefault()));
            string level = (string)JObject.Parse(answer)["controlInterventionLevel"];
            LOG.Info("Cloud authentication answered: " + level);
            return (ControlInterventionLevel)Enum.Parse(typeof(ControlInterventionLevel), level);
        }

        /// <summary>
        /// Sends what waits in retry-later, then each file, keeping an encrypted copy of each in
        /// History and queueing the ones that could not be sent; then takes the cloud's
        /// configuration when it is newer. Every write is staged and lands on the next Commit.
        /// The files themselves are left for the caller to delete. The run passes farewell false;
        /// a farewell sends through FarewellUpload.
        /// </summary>
        public void Process(List<FileInfo> files, bool farewell)
        {
            if (Directory.Exists(RETRY_FOLDER))
            {
                foreach (FileInfo cached in new DirectoryInfo(RETRY_FOLDER).GetFiles("*.json"))
                {
                    if (TryUpload(cached.Name, CryptoUtils.DecryptString(File.ReadAllText(cached.FullName))))
                        cached.Delete();
                }
            }

            foreach (FileInfo file in files)
            {
                string json = File.ReadAllText(file.FullName);
                string encrypted = CryptoUtils.EncryptString(json);
                FileVersioning.Instance.SetString(new FileInfo(Path.Combine(HISTORY_FOLDER, file.Name)), encrypted);
                if (!TryUpload(file.Name, json))
                    FileVersioning.Instance.SetString(new FileInfo(Path.Combine(RETRY_FOLDER, file.Name)), encrypted);
            }

            UpdateConfiguration();
        }

        /// <summary>
        /// Writes a payload at once into "JSON Files", named after its data class, and returns the
        /// file. A farewell run commits no transaction, so nothing here is staged.
        /// </summary>
        public FileInfo SaveToDisk(string json, string dataClassName, bool farewell)
        {
            return ProviderRunner.WriteJsonFile(string.Format("{0}_{1:yyyyMMddHHmmssfff}.json", dataClassName, DateTime.Now), json);
        }

        /// <summary>
        /// Sends one file of the farewell; it is deleted once sent unless keepFile. Nothing is
        /// queued: the client is going away.
        /// </summary>
        public bool FarewellUpload(FileInfo file, bool keepFile)
        {
            bool sent = TryUpload(file.Name, File.ReadAllText(file.FullName));
            if (sent && !keepFile)
                file.Delete();
            return sent;
        }

        /// <summary>
        /// Replaces the local configuration with the cloud's when its "version" is higher.
        /// </summary>
        private static void UpdateConfiguration()
        {
            try
            {
                string blob = Send("configuration", null);
                float? version = JObject.Parse(blob)["version"]?.ToObject<float?>();
                float? local = TaConfigurationFile.Instance.ReadFloat("version");
                if (version > (local ?? 0))
                {
                    LOG.InfoFormat("Replacing configuration version {0} with the cloud's version {1}", local, version);
                    TaConfigurationFile.Instance.Replace(blob);
                }
            }
            catch (Exception e)
            {
                LOG.Info("No configuration taken from the cloud: " + e.Message);
            }
        }

        private static bool TryUpload(string name, string json)
        {
            try
            {
                Send("upload/" + Uri.EscapeDataString(name), json);
                LOG.Info("Uploaded " + name);
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to upload " + name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// POSTs the body to the cloud path (GET without one) and returns the answer.
        /// </summary>
        private static string Send(string path, string body)
        {
            var address = new Uri(new Uri(TaConfigurationFile.Instance.ReadString("cloud.url")), path);
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (body == null)
                    return client.DownloadString(address);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(address, body);
            }
        }
    }
}
