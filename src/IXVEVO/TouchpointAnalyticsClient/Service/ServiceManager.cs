using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    public static class ServiceManager
    {
        public static bool IsInstalled() => throw new NotImplementedException();
        public static bool IsRunning() => throw new NotImplementedException();
        public static void Install() => throw new NotImplementedException();
        public static void Uninstall() => throw new NotImplementedException();
        public static void Start(string[] args) => throw new NotImplementedException();
        public static void Stop() => throw new NotImplementedException();
    }
}
