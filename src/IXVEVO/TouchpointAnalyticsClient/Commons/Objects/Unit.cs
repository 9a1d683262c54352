using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The device a payload comes from.
    /// </summary>
    public class Unit
    {
        public static Unit CreateDefault() => throw new NotImplementedException();
    }
}
