namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// The graphics manufacturer info file: ToString gives its text.
    /// </summary>
    public interface IGraphicsManufactureFileInfo
    {
        string ToString();

        void DeleteFile();
    }
}
