using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// The graphics manufacturer info file the GPU helper leaves in the data folder.
    /// </summary>
    public class GraphicsManufacturerHelper : IGraphicsManufactureFileInfo
    {
        public static readonly string FilePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "GraphicsManufacturerInfo.json");

        /// <summary>
        /// The file's text; empty when there is no file.
        /// </summary>
        public override string ToString() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;

        public void DeleteFile() => FileSystemUtils.DeleteFile(FilePath);
    }
}
