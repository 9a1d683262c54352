/*
 * Runs set-account as a sample task and checks that its log lands in the data folder and that a
 * rotated log, made six days old beforehand, is deleted.
 */
using System;
using System.IO;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void TaskWritesItsLogInTheDataFolderAndRemovesOldLogs()
        {
            TestHost.CleanMachine();
            Directory.CreateDirectory(TestHost.DataFolder);
            string old = Path.Combine(TestHost.DataFolder, "TouchpointAnalyticsClient.log.1");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-6)); // Mono reports the earlier of the write and change times as creation time

            int rc = TestHost.RunTask("set-account", "acme");
            // The captured output is the assertion message, so a failed run shows what the task
            // printed.
            Assert.True(rc == 0, TestHost.Output);

            Assert.Contains("Setting AccountName to: acme", TestHost.ReadLog());
            Assert.False(File.Exists(old));
        }
    }
}
