using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Lets the program adjust the unit before it is written with the events.
    /// </summary>
    public interface IUnitTransformer
    {
        void Transform(Unit unit);
    }
}
