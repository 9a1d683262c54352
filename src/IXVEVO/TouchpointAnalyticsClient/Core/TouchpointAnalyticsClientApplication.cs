/*
 * Ends the client process with a numeric code from ExitCode. When asked, it first saves a hash
 * store reached by reflection, then commits pending critical events and calls Environment.Exit,
 * which does not return to the caller.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent;
using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class TouchpointAnalyticsClientApplication
    {
        /// <summary>
        /// Each value becomes the process exit code through an int cast, so the number, not the
        /// name, reaches whatever started the process; for example UNINSTALL_SUCCESS ends the
        /// process with 999.
        /// </summary>
        internal enum ExitCode
        {
            SUCCESS = 0,
            HPSA_RUNNING = 10,
            SELF_VALIDATION_FAILED = 1,
            DISABLED = 2,
            CONFIGURATION_UNAVAILABLE = 3,
            CONFIGURATION_SECURITY_EMERGENCY = 4,
            INCORRECT_SOURCE_ARGUMENT = 5,
            ALREADY_RUNNING = 6,
            SERVICE_INSTALLATION_FAILED = 7,
            INVALID_HPSA_ASSEMBLY = 8,
            SUSPENDING_WINDOWS = 9,
            SLEEP_INTERRUPTED = 10,
            SERVICE_UNINSTALL_FAILED = 11,
            NOT_RUNNING_UNDER_SYSTEM = 12,
            INVALID_INSTALLER_ASSEMBLY = 98,
            INVALID_ASSEMBLY = 99,
            DELETED_PARENT_FOLDER = 200,
            PARENT_FOLDER_DOESNT_EXIST = 404,
            SET_ACCOUNT_INCORRECT_ARGUMENT = 500,
            UNHANDLED_EXCEPTION = 900,
            UNRESOLVED_RESOURCE = 901,
            UNINSTALL_SUCCESS = 999,                        // Uninstall succeeded
            UNABLE_TO_UNINSTALL = 998,                      // Failed to perform Uninstall
            DISABLED_BY_CONFIGURATION = 997,                // Client disabled by configuration file 
        }

        internal static void Exit(ExitCode exitCode, bool updateHash = true)
        {
            if (updateHash)
            {
                try
                {
                    // The Commons library is found next to the entry assembly and loaded by path;
                    // its HashStore Instance is read and the non-public Save is invoked, and any
                    // failure, such as a missing file or member, is ignored.
                    var type = Assembly.LoadFile(Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName, "TouchpointAnalyticsClientCommons.dll")).GetType("IXVEVO.TouchpointAnalyticsClient.Commons.Security.HashStore");
                    var instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null);
                    type.GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, null);
                }
                catch (Exception)
                {
                }
            }

            TACriticalEventHelper criticalEventExitHelper = new TACriticalEventHelper();
            // Events are committed whether or not the hash save ran or succeeded.
            criticalEventExitHelper.CommitEvents();

            Environment.Exit((int)exitCode);
        }
    }
}
