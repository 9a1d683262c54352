/*
 * Starts the client executable. Before Main runs, the static constructor hooks the crash and
 * assembly-resolution handlers, forces the invariant culture and creates a machine-wide mutex.
 * Main then checks the bundled libraries against stored hashes. Next it dispatches one-shot
 * command-line tasks to CommandLineStandaloneTasks or FarewellTask, each followed by
 * TouchpointAnalyticsClientApplication.Exit. Otherwise it takes the mutex and runs Program. The
 * failure handlers share GetExceptionText, GetAssemblyInfo and WriteLog to put a crash report into
 * a timestamped file under the common application data folder before exiting.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core;
using IXVEVO.TouchpointAnalyticsClient.Service;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class TouchpointAnalyticsClientMain
    {
        /// <summary>
        /// Maps each library file name, relative to the executable folder, to its expected value;
        /// each pair is passed whole to CatHashHelper.Validate. WIN7_DLL_HASHES holds Base64
        /// SHA-512 digests of the same files, compared as plain strings. Main uses exactly one of
        /// the two tables per run.
        /// </summary>
        static readonly Dictionary<string, string> DLL_HASHES = new Dictionary<string, string>
        {
            {"AWSSDK.CognitoIdentity.dll", "6AB785373056E49D584DDDC0856E0848F0BA8B4534378529D3CD2AECE54C0D5D"},
            {"AWSSDK.Core.dll", "04D78E7C8E593EBD74C135D55648BFDEA72AFB7D9E17B6D60E51DA3B0615891D"},
            {"AWSSDK.Kinesis.dll", "C5C3719502EB5134EADF3F79F0ED0F676F8574819D7BAAC7360591F4AA24D61B"},
            {"AWSSDK.SecurityToken.dll", "CFEE9D514F63C875EABC5A0C565C8D0B006280E66F37494A1AAB91B8353A10C9"},
            {"CaslSDK.dll", "7600674771D3B3AB371FAAB002CFF2165E348754A14D81CCB33306F2D4864818"},
            {"Crc32C.NET.dll", "B421C1868F13495D95DE62198AEC73C5CD95972A81577E8ABC79B8DAF4A29CC4"},
            {"EntityFramework.dll", "18571AFDA07A69531F8E173D393BEDD8F58B1EE8F523D5EEEEEC185A444C1337"},
            {"EntityFramework.SqlServer.dll", "4E7D5B00DAF786B14E94A25189FFC82D364216E6E6BCC8C33A77FF768DD4CB90"},
            {"HPGraphicsAnalytics.dll", "FF2CBCE154F99076F6FA4D579916962A4619BA9068E8D071F2B6C502F2974F61"},
            {"log4net.dll", "1F0B302D0DDBFA891B5C4CF36441BF211A2CEB2E9106C31694057B34FCB9C685"},
            {"MathNet.Numerics.dll", "3D43EB39A4022DD04BF48A3C51CBB4786AB77C2E3870708734911AA7602A0140"},
            {"Newtonsoft.Json.dll", "F6E7E9495E6E36644828E27AEB0B012A2B296986C14503EB0BA29FB5878DDE39"},
            {"SmbiosSDK.dll", "96B27A654421F2BB5B251A4ADE0214201BB6F09FB17C28D129CB910FD9AACF25"},
            {"Snappy.NET.dll", "99087EE2B415D07354FCE2C917D4A24DA7BDF378F39AB45FB865412443ECAA6C"},
            {"System.Data.SQLite.dll", "96D0441F54999E11492588BE3BDA4A9FEE931D0386A2EAAE7C29ADAE81F9A9C2"},
            {"TouchpointAnalyticsClientAPI.dll", "E89E85451FCA7AB6F74284042C3D7B05A8052FDE1D45CDA0BD0A3A53B62B0907"},
            {"TouchpointAnalyticsClientCommons.dll", "9DD138D834849C10721FCC72D32571E0836DCA788AC27998DFB579BFB83CC7FA"},
            {"WMISDK.dll", "148D0670025EEDE3AE3503DDFDF77626E217F14CC00F4F2F237CC605609BBD16"}
        };

        // The hashes modified for windows 7 Dlls.
        static readonly Dictionary<string, string> WIN7_DLL_HASHES = new Dictionary<string, string>
        {
            {"AWSSDK.CognitoIdentity.dll", "AaAVrc3s4I3iI/4yReBQIcDr5dqYMXwqAPA9IEecxPDyFyFitNtN5YqfI3CQFUecwgVEwsg7ScihIycV/af9wQ=="},
            {"AWSSDK.Core.dll", "/q7tQ8JhVARWJP989AFGRaplkNrswgJoR0yE8XurAfCoZ/1pHe9l8tXLHRtFDrffgnAuez1hHqN5EEhgJ3fvfw=="},
            {"AWSSDK.Kinesis.dll", "w26MVy30+lb9r4EjYxNXlvVpiUmhbMCAD5uZo5RjQjsPB/gbyN4PSWgPLYUsYZJnV7b8NciTGroQd8DbAB9c4Q=="},
            {"AWSSDK.SecurityToken.dll", "PeCbaFz+LX2TYDuVakiN/zSX9t2mB+wRh3mcIAJ3jyo/9f6MTFmCk60mNiBYXQUtcNTHW+meq70kW8+9ytiSlA=="},
            {"CaslSDK.dll", "vRPAGrD4jKbNJ1mwn6I9BwKamZGiy3R2DwELAPyu31XnXA4IBVOtefj2Hu8d7Br9eqcL92Q8C2r/6ZBuppWPmg=="},
            {"Crc32C.NET.dll", "/0+WUMNdOWsy5z4InDMtYIvNnEbO4V4u05/hOPMj3L0xMM5qZ0gUdtiu4z37Pkbkt4xoHVTz9oSFq65qhvocWg=="},
            {"EntityFramework.dll", "4mFyHcO9c/1PfPz/jquNjoGCAWAQKtnycncPPrT1igIo2ynRZQm7AgN7AOil1b+XkdUbJ3UyG0WDIM12Qc5tHw=="},
            {"EntityFramework.SqlServer.dll", "L2iiEu2VcDn79NVEKwGCvGNl93OYt4H3ypz2sjo8BbNURqcZju1oOrOU2EITE9EGseJcB50MXD0N003ald85tg=="},
            {"HPGraphicsAnalytics.dll", "FEKPJmMvrcTU+O/bnoaR/o7dbC8hTSBnfLZ3kDPtCYjzikEUC9J2s/yjHWqky05jXOGaEePt4qB6S7x6T586xA=="},
            {"log4net.dll", "dKrhFSmrXv2+TG9yMrpMJO71cLO7/qlGV5QEULNPYVA8Nt/FYOJS81NSuz2PVKejF8nlKtC2C5u2ZrDdSRO0Dw=="},
            {"MathNet.Numerics.dll", "GZxai5xvbDJMb9Ay94P2xhJ4uhPpPH1p2Q93bUH4fOiUolAZezj5QgOqmvZ4hOWN1n705YAvGuaRkG5PNz/2zg=="},
            {"Newtonsoft.Json.dll", "/9ZfZIe8cclnq8+QpmYIDGe42wENUoLSBgydh6mChRmhT106b+dtgeHTJRwhBKLp5hhq8O/9XzMbE0JoKBHr9A=="},
            {"SmbiosSDK.dll", "5TGek4eFapmv8anbCF29CjBOawKpKaURFWJbOx54RH18/zL5CnH+HE4UyfuA3Z8oXGu5kuKw0oT2CtxeGJk0Dg=="},
            {"Snappy.NET.dll", "qh0FEQ1GuWo6V0tqJ57Y3KgKsayMQlMXCPtI3hKbGYomH2R5TQcUSTJWNp0aD6lWmwNK2vWzR+PNpqDtCWpvew=="},
            {"System.Data.SQLite.dll", "RsXj4Rf9+lISyZKGd/Qemn8N/OoSB6s6/nF5ZGyaBwkUxNwl0YDWtHfGJDMO0wORZhLqJ4P6OnJxxLIhNFBwNA=="},
            {"TouchpointAnalyticsClientAPI.dll", "UO1JIfkOnSUjFYZqZ7B8xund5jmyv+wDUcEGGvLIfvaNdY4pCMVqOXYtCjGiQzlzL4OWVjHvBQLLwbF2J8sC/g=="},
            {"TouchpointAnalyticsClientCommons.dll", "TNFmTk0+tVSjcQvJHDzh9RappcEqkhCBTY14XmVa7bszt+YRwYHp+hBUY/NGWmBOpp3ztsDhHR+PBOaqEuROfg=="},
            {"WMISDK.dll", "TPkkfUv0O3oRVGVNM1kYBIuTZ1Fo6UY2DjnBphGfsiqyyhj87UNX/mZ1+/1lSXUzWJdke1W+17BoFKdv7mum0w=="}
        };

        /// <summary>
        /// Lives in the Global namespace, so it blocks a second instance across all sessions on the
        /// machine. It is created in the static constructor and acquired in Main for the normal
        /// run.
        /// </summary>
        private static Mutex singleInstanceMutex;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientMain));

        /// <summary>
        /// Runs before Main, so the resolve and crash handlers are in place before Main's code
        /// loads dependent assemblies. The access rule grants the World SID full control of the
        /// mutex, so processes under other accounts can open and wait on it.
        /// </summary>
        static TouchpointAnalyticsClientMain()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ResourceResolve += CurrentDomain_ResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(rule);
            // initiallyOwned is false: creating the mutex does not take it; Main's WaitOne does.
            singleInstanceMutex = new Mutex(false, "Global\\IXVEVO Touchpoint Analytics Client Multiple Instance Blocker");
            singleInstanceMutex.SetAccessControl(mSec);
        }

        static void Main(string[] args)
        {
            CryptoUtils.InitEnigmaAlgorithm();

            string executableFolder = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
            // A null args becomes an empty list, so the flag checks below never dereference null.
            // The command dispatch further down tests args itself, so with null args it is
            // skipped.
            List<string> argumentList = new List<string>(args ?? new string[0]);

            // Special workaround for windows 7. Original Hashing is not working for Win-7 OS
            bool isWin7 = Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;

            // Only version 6.1 selects the Base64 SHA-512 table and check; every other version
            // goes through CatHashHelper.
            if (isWin7)
            {
                LOG.DebugFormat("Win-7 OS device found.");
            }
            else
            {
                LOG.DebugFormat("Higer than Win-7 OS device found.");
            }

            #region HASHING
            // Integrity checking is skipped for --uninstall and --prepare-update, so those tasks
            // run even when a library fails. Any single failed library ends the process with
            // INVALID_ASSEMBLY.
            if (!argumentList.Contains("--uninstall") && !argumentList.Contains("--prepare-update"))
            {
                foreach (KeyValuePair<string, string> assembly in (isWin7 ? WIN7_DLL_HASHES : DLL_HASHES))
                {
                    string assemblyPath = Path.Combine(executableFolder, assembly.Key);

                    bool isValid = true;
                    string actualHash = null;
                    if (isWin7)
                    {
                        //hashing for win7
                        using (SHA512Managed sha512Managed = new SHA512Managed())
                        {
                            // Reads the whole file and compares the Base64 digest text exactly. A
                            // missing file throws from ReadAllBytes, and unlike the other branch
                            // this is not caught here.
                            actualHash = Convert.ToBase64String(sha512Managed.ComputeHash(File.ReadAllBytes(assemblyPath)));
                            if (actualHash != assembly.Value)
                            {
                                isValid = false;
                            }
                        }

                    }
                    else
                    {
                        try
                        {
                            // Any exception from validation counts as a failed check rather than
                            // propagating.
                            isValid = CatHashHelper.Validate(assembly, assemblyPath);
                        }
                        catch (Exception)
                        {
                            isValid = false;
                        }
                    }

                    if (!isValid)
                    {
                        // Outside the Win7 branch the actual value comes from
                        // CatHashHelper.ActualFileHash, read right after Validate ran for this
                        // file.
                        LOG.DebugFormat(assembly.Key + " :: Expected-HASH : '" + assembly.Value + "', Actual-HASH : '" + (isWin7 ? actualHash : CatHashHelper.ActualFileHash) + "'");

                        WriteLog("Invalid or tampered assembly: " + assemblyPath, (int)ExitCodes.INVALID_ASSEMBLY);
                        TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.INVALID_ASSEMBLY, true);
                    }
                }
            }
            #endregion

            // Only the first matching flag runs, in the order install, uninstall, prepare-update,
            // finalize-update, farewell. Each branch is followed by Exit with SUCCESS rather than
            // falling through to the single-instance run below.
            if (args != null)
            {
                if (argumentList.Contains("--install"))
                {
                    // The --install flag is removed and the rest is handed to the service start;
                    // e.g. ["--install", "--set-account", "X"] starts it with ["--set-account",
                    // "X"]. The account is stored afterwards from the full list.
                    CommandLineStandaloneTasks.Install(argumentList.Where(s => s != "--install").ToArray());
                    UpdateAccountNameIfNeeded(argumentList);
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--uninstall"))
                {
                    CommandLineStandaloneTasks.Uninstall();
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--prepare-update"))
                {
                    CommandLineStandaloneTasks.PrepareUpdate();
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--finalize-update"))
                {

                    CommandLineStandaloneTasks.FinalizeUpdate(argumentList.Where(s => s != "--finalize-update").ToArray());
                    UpdateAccountNameIfNeeded(argumentList);
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
                else if (argumentList.Contains("--farewell"))
                {
                    FarewellTask.Begin();
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
            }

            // TimeSpan.Zero makes the wait a non-blocking test. If another process owns the mutex,
            // this one exits with ALREADY_RUNNING without updating the hash.
            if (!singleInstanceMutex.WaitOne(TimeSpan.Zero, true))
            {
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.ALREADY_RUNNING, updateHash: false);
            }
            UpdateAccountNameIfNeeded(argumentList);
            Program application = new Program(args, true, true, true);
            application.Run();
            // Released only after Run returns, so the mutex is held for the whole application
            // lifetime.
            singleInstanceMutex.ReleaseMutex();
        }

        /// <summary>
        /// Links an App Domain to an assembly if the assembly was not loaded in the
        /// giving App Domain
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ResolveEventArgs"/> instance containing the event data.</param>
        /// <returns></returns>
        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs e)
        {
            string assemblyName = e.Name.Split(',')[0] + ".dll";
            string providersFolder = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Providers");

            // Names containing "Provider" (case-sensitive) are tried first in the Providers
            // subfolder. A load failure there is swallowed, and the lookup falls through to the
            // architecture folder.
            if (assemblyName.Contains("Provider"))
            {
                string providerAssemblyFilePath = Path.Combine(providersFolder, assemblyName);
                if (File.Exists(providerAssemblyFilePath))
                {
                    try
                    {
                        return AssemblyHelper.LoadHPSignedFrom(providerAssemblyFilePath);
                    }
                    catch
                    {
                        // Issue linking, use the one in the common folder if it is there.
                    }
                }
            }

            // The subfolder is x64 for a 64-bit process and Win32 otherwise. Returning null when
            // the file is absent lets the runtime report the failed load as usual.
            string bitPath = Environment.Is64BitProcess ? "x64" : "Win32";
            string assemblyFilePath = Path.Combine(
                Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, bitPath),
                assemblyName);

            if (!File.Exists(assemblyFilePath))
            {
                return null;
            }
            return AssemblyHelper.LoadHPSignedFrom(assemblyFilePath);
        }

        #region SetAccountName
        /// <summary>
        /// Takes the element right after the first --set-account as the account name, e.g.
        /// ["--set-account", "Example"]. With no following element it exits with
        /// SET_ACCOUNT_INCORRECT_ARGUMENT. When those two are the only arguments, it exits with
        /// SUCCESS after storing the name, so a bare account change does not start the client. With
        /// other arguments the caller continues.
        /// </summary>
        private static void UpdateAccountNameIfNeeded(List<string> argumentList)
        {
            if (argumentList.Contains("--set-account"))
            {
                int setAccountIndex = argumentList.FindIndex(argument => argument == "--set-account");
                if ((setAccountIndex + 1) >= argumentList.Count)
                {
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SET_ACCOUNT_INCORRECT_ARGUMENT, false);
                }
                CommandLineStandaloneTasks.SetAccountName(argumentList[setAccountIndex + 1]);
                if (argumentList.Count == 2)
                {
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
                }
            }
        }

        #endregion

        /// <summary>
        /// Treats any resource that cannot be found as fatal: it writes a crash file and an Error
        /// event log entry, then exits with UNRESOLVED_RESOURCE. The null return is reached only if
        /// Exit returns.
        /// </summary>
        private static Assembly CurrentDomain_ResourceResolve(object sender, ResolveEventArgs args)
        {
            string message = String.Format(
                "Unable to link to a resource. Application will terminate immediately.\n" +
                "Resource name: {0}, requested by {1}", args.Name, args.RequestingAssembly);
            WriteLog(message, (int)ExitCodes.UNRESOLVED_RESOURCE);
            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.UNRESOLVED_RESOURCE, WindowsEventCodes.UNRESOLVED_RESOURCE.ToString(), EventLogEntryType.Error);
            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNRESOLVED_RESOURCE, false);
            return null;
        }

        /// <summary>
        /// Builds a report with whether the runtime is terminating plus the full exception chain.
        /// It writes that report to a crash file and the event log, then exits with
        /// UNHANDLED_EXCEPTION.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string message = "Unhandled Exception. Application will terminate immediately.\r\n\r\n" +
                String.Format("Is terminating: {0}\r\n", e.IsTerminating) +
                GetExceptionText((Exception)e.ExceptionObject);
            WriteLog(message, (int)ExitCodes.UNHANDLED_EXCEPTION);
            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.UNHANDLED_EXCEPTION_UNKOWN, WindowsEventCodes.UNHANDLED_EXCEPTION_UNKOWN.ToString(), EventLogEntryType.Error);
            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNHANDLED_EXCEPTION, false);
        }

        private static string GetExceptionText(Exception ex)
        {
            // Reports the assembly of the method that threw, falling back to the executing
            // assembly when the exception has no target site or module.
            Assembly assembly = ex.TargetSite?.Module?.Assembly ?? Assembly.GetExecutingAssembly();
            string text =
                "\r\nASSEMBLY\r\n" + GetAssemblyInfo(assembly) + "\r\nEXCEPTION\r\n" +
                String.Format("Type: {0}\r\n", ex.GetType()) +
                "Message: " + ex.Message + "\r\n";
            COMException comEx = ex as COMException;
            if (comEx != null)
            {
                text += String.Format("COMException Error Code: {0}\r\n", comEx.ErrorCode);
            }
            if (ex.StackTrace != null)
            {
                text += ("Stack trace:\r\n" + ex.StackTrace + "\r\n");
            }
            // Recurses through the inner exception chain, so each level gets its own assembly,
            // type, message and stack block under an INNER EXCEPTION marker.
            if (ex.InnerException != null)
            {
                text += ("- INNER EXCEPTION -\r\n" + GetExceptionText(ex.InnerException));
            }
            return text;
        }

        private static string GetAssemblyInfo(Assembly assembly)
        {
            // Everything comes from the assembly's file on disk: name, path, assembly and file
            // versions, and creation and modification times in the "g" short date-time pattern.
            FileInfo file = new FileInfo(assembly.Location);
            return "Name: " + assembly.GetName().Name + "\r\n" +
                   "Location: " + assembly.Location + "\r\n" +
                   String.Format("Assembly version: {0}\r\n", assembly.GetName().Version) +
                   "File version: " + FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion + "\r\n" +
                   "Creation date: " + file.CreationTime.ToString("g") + "\r\n" +
                   "Last modified date: " + file.LastWriteTime.ToString("g") + "\r\n";
        }

        private static void WriteLog(string message, int errorCode)
        {
            StreamWriter writer = null;
            try
            {
                // The file name carries local time to the second, in day-month-year then
                // hour-minute-second order. The writer opens in append mode, so two reports in the
                // same second share one file.
                string crashLog = String.Format(
                    @"{0}\IXVEVO\IXVEVO Touchpoint Analytics Client\FATAL-{1:dd-MM-yyyy H-mm-ss}.err",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DateTime.Now
                    );

                FileInfo fileInfo = new FileInfo(crashLog);
                // The directory is created when missing, so a crash on a machine without that
                // folder still gets a file.
                if (fileInfo != null && fileInfo.Directory != null && !fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                using (writer = new StreamWriter(crashLog, true))
                {
                    writer.WriteLine(message);
                }
            }
            catch (Exception)
            {
                // Swallow the exception, it is too late to do anything about this
            }
            finally
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }
    }
}
