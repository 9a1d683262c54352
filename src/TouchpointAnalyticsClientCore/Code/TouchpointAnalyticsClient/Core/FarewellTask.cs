/*
 * Sends a final device-consent message to the cloud. Begin sets up logging, calls
 * KillOtherClientProcesses and Authenticate; only on NoIntervention does it build a payload with a
 * unit from Unit.CreateDefault and one consent event, save it under the DeviceConsent name, upload
 * each DeviceConsent file and delete the JSON Files folder. Any exception ends the task with a
 * warning.
 */
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Core;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.DeviceConsent;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core
{
    class FarewellTask
    {
        private const string DATACLASS_NAME = "DeviceConsent";
        /// <summary>
        /// Key under which the consent data class sits inside its event object.
        /// </summary>
        private const string DATACLASS_ID = "7.51";

        static ILog LOG = LogManager.GetLogger(typeof(FarewellTask));
        static CloudUploaderHandler uploaderHandler = new CloudUploaderHandler();
        /// <summary>
        /// Shared between steps: CollectFarewellData must set it before SaveToDisk reads it in
        /// Begin.
        /// </summary>
        static JObject farewellPayload;

        public static void Begin()
        {
            try
            {
                TaLogManagement.InitializeLog();
                CommandLineStandaloneTasks.KillOtherClientProcesses();
                ControlInterventionLevel authenticationResult = uploaderHandler.Authenticate();
                if (authenticationResult != ControlInterventionLevel.NoIntervention)
                {
                    LOG.Error("Unable to authenticate Farewell payload, aborting. AuthResult: " + authenticationResult);
                    return;
                }
                CollectFarewellData();
                uploaderHandler.SaveToDisk(farewellPayload.ToString(), DATACLASS_NAME, true);
                UploadFarewellData();
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to upload farewell message: " + e.Message);
            }
        }

        private static void CollectFarewellData()
        {
            FileVersioning.Instance.BeginTransaction();
            Unit unit = Unit.CreateDefault();
            farewellPayload = new JObject
            {
                ["unit"] = JObject.FromObject(unit),
                ["events"] = new JArray { GetDeviceConsentDataClass() }
            };
        }

        private static void UploadFarewellData()
        {
            // Picks up every DeviceConsent file in the folder, including any still there from an
            // earlier run, not only the one just saved.
            FileInfo[] farewellFiles = new DirectoryInfo(TouchpointAnalyticsClientConstants.CommonDataFolderPath + "/JSON Files/").GetFiles("DeviceConsent*");
            foreach (FileInfo file in farewellFiles)
            {
                uploaderHandler.FarewellUpload(file, false);
            }
            try
            {
                // The recursive delete removes the whole JSON Files folder, not only the uploaded
                // files.
                Directory.Delete(TouchpointAnalyticsClientConstants.CommonDataFolderPath + "/JSON Files/", true);
            }
            catch (Exception e)
            {
                LOG.Warn("Failed to clean up farewell message, duplicate data may be uploaded: " + e.Message);
            }
        }

        /// <summary>
        /// Without a saved consent record the event is an empty object, so the events array still
        /// holds one entry.
        /// </summary>
        private static JObject GetDeviceConsentDataClass()
        {
            ConsentRecord record = ConsentRecord.Load();
            if (record != null)
            {
                DeviceConsentDataClass dataclass = new DeviceConsentDataClass(record);
                return new JObject
                {
                    [DATACLASS_ID] = JObject.FromObject(dataclass)
                };
            }

            return new JObject();
        }
    }
}
