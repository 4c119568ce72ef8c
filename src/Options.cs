using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CommandLine;
using torneTec.Veos.Applications.VeosSimConsole.Properties;
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Common.ProductApis.VeosSimulationAccess.MessageHandling;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;

namespace torneTec.Veos.Applications.VeosSimConsole
{
    /// <summary>
    /// Base class of the command line arguments.
    /// </summary>
    internal class OptionsBase
    {
        [Option('h', "host", HelpText = "Hostname or ip address of the VEOS simulator.", Default = "127.0.0.1")]
        public string Host { get; set; }

        [Option('d', "debug", HelpText = "Set verbose mode during error handling", Default = false)]
        public bool DebugExceptions { get; set; }
    }

    /// <summary>
    /// Base class containing start arguments for commands
    /// </summary>
    internal class StartOptionsBase : OptionsBase
    {
        [Option('a', "accelerate", HelpText = "Set the simulation acceleration factor.")]
        public string Accelerate { get; set; }

        [Option('p', "pause-at", HelpText = "Pause simulation at given time.")]
        public string PauseAt { get; set; }

        [Option('t', "stop-at", HelpText = "Stop simulation at given time.")]
        public string StopAt { get; set; }
    }

    /// <summary>
    /// Command line arguments for the load command.
    /// </summary>
    [Verb("load", HelpText = "Load OSA file to simulator.")]
    internal class LoadOptions : StartOptionsBase
    {
        [Value(0, HelpText = "OSA file path.")]
        public string OsaFilePath { get; set; }

        [Option('b', "break", HelpText = "Break after starting host processes.")]
        public bool Break { get; set; }

        [Option('c', "continue", HelpText = "Continue after starting host processes.")]
        public bool Continue { get; set; }

        [Option('s', "start", HelpText = "Start simulation after load.")]
        public bool Start { get; set; }

        [Option("simlog", HelpText = "Activates simulation logging.")]
        public bool SimLog { get; set; }

        [Option("buslog", HelpText = "Activates bus logging.")]
        public bool BusLog { get; set; }

        [Option("xcplog", HelpText = "Activates XCP logging.")]
        public bool XcpLog { get; set; }

        [Option("alllogs", HelpText = "Activates all logging.")]
        public bool AllLogs { get; set; }
    }

    /// <summary>
    /// Command line arguments for the unload command.
    /// </summary>
    [Verb("unload", HelpText = "Unload simulation.")]
    internal class UnloadOptions : OptionsBase
    {
        // Empty but this is a verb.
    }

    /// <summary>
    /// Command line arguments for the start command.
    /// </summary>
    [Verb("start", HelpText = "Start simulation.")]
    internal class StartOptions : StartOptionsBase
    {
    }

    /// <summary>
    /// Command line arguments for the stop command.
    /// </summary>
    [Verb("stop", HelpText = "Stop simulation.")]
    internal class StopOptions : OptionsBase
    {
        [Value(0, HelpText = "Stop time.")]
        public string StopTime { get; set; }
    }

    /// <summary>
    /// Command line arguments for the pause command.
    /// </summary>
    [Verb("pause", HelpText = "Pause simulation.")]
    internal class PauseOptions : OptionsBase
    {
        [Value(0, HelpText = "Pause time.")]
        public string PauseTime { get; set; }
    }

    /// <summary>
    /// Command line arguments for the step command.
    /// </summary>
    [Verb("step", HelpText = "Steps simulation.")]
    internal class StepOptions : StartOptionsBase
    {
        [Value(0, HelpText = "Step time.", Default = "0")]
        public string StepFor { get; set; }
    }

    /// <summary>
    /// Command line arguments for the accelerate command.
    /// </summary>
    [Verb("accelerate", HelpText = "Accelerate simulation.")]
    internal class AccelerateOptions : OptionsBase
    {
        [Value(0, HelpText = "Set the simulation acceleration factor.", Default = "1.0")]
        public string Accelerate { get; set; }
    }

    /// <summary>
    /// Command line arguments for the shutdown command.
    /// </summary>
    [Verb("shutdown", HelpText = "Shutdown simulator.", Hidden = true)]
    internal class ShutdownOptions : OptionsBase
    {
        [Option('f', "force", HelpText = "Ignore access restriction handling.")]
        public bool Force { get; set; }
    }

    /// <summary>
    /// Command line arguments for the show-log command.
    /// </summary>
    [Verb("show-log", HelpText = "Show logging.")]
    internal class ShowLogOptions : OptionsBase
    {
        [Value(0, HelpText = "Log file name.")]
        public string LogFileName { get; set; }
    }

    /// <summary>
    /// Command line arguments for the info command.
    /// </summary>
    [Verb("info", HelpText = "Show information.")]
    internal class InfoOptions : OptionsBase
    {
        [Option('p', "property", HelpText = "Name of a property to return. Defaults to \"value\" format.\nUse delimiters \".\", \"/\", or \"_\" to separate object and property names.")]
        public string Property { get; set; }

        [Option('f', "format", HelpText = "Format of output. \"text\" for colon-delimited properties and \"value\" for just the value.")]
        public string FormatString { get; set; }

        public Format Format { get; set; }
    }

    /// <summary>
    /// Command line argumens for the up command.
    /// </summary>
    [Verb("up", HelpText = "Start simulator.")]
    internal class UpOptions : OptionsBase
    {
    }

    /// <summary>
    /// Command line arguments for the down command.
    /// </summary>
    [Verb("down", HelpText = "Shutdown simulator.")]
    internal class DownOptions : OptionsBase
    {
        [Option('f', "force", HelpText = "Ignore access restriction handling.")]
        public bool Force { get; set; }
    }

    /// <summary>
    /// Provides the functionality for handling the command line options.
    /// </summary>
    internal static class OptionsHandler
    {
        /// <summary>
        /// Processes the load options.
        /// </summary>
        public static int Load(LoadOptions options)
        {
            // Break leaves the simulation initialized but not loaded, so it cannot be combined
            // with continuing, starting or any start setting; exit code 2 marks this conflict.
            if (options.Break && (options.Continue || options.Start || !string.IsNullOrWhiteSpace(options.StopAt)
                                                || !string.IsNullOrWhiteSpace(options.PauseAt) || !string.IsNullOrWhiteSpace(options.Accelerate)))
            {
                Console.Error.WriteLine(Resources.Program_OptionBase);
                return 2;
            }

            // With continue the OSA file was already given on an earlier break run, so no path is
            // needed or checked here.
            if (!options.Continue)
            {
                if (string.IsNullOrWhiteSpace(options.OsaFilePath))
                {
                    Console.Error.WriteLine(Resources.Program_MissingOsaFilePath);
                    // Exit codes 3 and 4 are reserved for path problems; 1 comes from a failed
                    // remote call and 0 from success.
                    return 3;
                }

                if (!File.Exists(options.OsaFilePath))
                {
                    Console.Error.WriteLine(Resources.Program_OsaFileUnknown, options.OsaFilePath);
                    return 4;
                }
            }

            return Call(options, InternalLoad, "loading OSA file");
        }

        /// <summary>
        /// Load callback.
        /// </summary>
        private static void InternalLoad(LoadOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            var settings = veosAccess.Simulation.SimulationSettings;

            // AllLogs turns on every log kind; it never turns any of them off.
            settings.IsBusLoggingEnabled = options.BusLog || options.AllLogs;
            settings.IsSimulationLoggingEnabled = options.SimLog || options.AllLogs;
            settings.IsXcpLoggingEnabled = options.XcpLog || options.AllLogs;

            // Start settings are written before initialization so an empty value resets pause and
            // stop to "inf" and acceleration to "1.0", rather than keeping what the simulator had.
            SetStartOptions(options, settings);

            // Continue skips initialization and resumes a simulation that an earlier break run
            // initialized.
            if (!options.Continue)
            {
                veosAccess.Simulation.Initialize(options.OsaFilePath);
            }

            // Break stops after initialization; Start is never set together with Break because
            // Load rejects that combination first.
            if (!options.Break)
            {
                veosAccess.Simulation.Load();
            }
            if (options.Start == true)
            {
                veosAccess.Simulation.Start();
            }
        }

        /// <summary>
        /// Processes the unload options.
        /// </summary>
        public static int Unload(UnloadOptions options)
        {
            return Call(options, InternalUnload, "unloading OSA file");
        }

        /// <summary>
        /// Unload callback.
        /// </summary>
        private static void InternalUnload(UnloadOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            veosAccess.Simulation.Unload();
        }

        /// <summary>
        /// Processes the start options.
        /// </summary>
        public static int Start(StartOptions options)
        {
            return Call(options, InternalStart, "starting simulation");
        }

        /// <summary>
        /// Start callback.
        /// </summary>
        private static void InternalStart(StartOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            var settings = veosAccess.Simulation.SimulationSettings;

            SetStartOptions(options, settings);

            veosAccess.Simulation.Start();
        }

        /// <summary>
        /// Processes the stop options.
        /// </summary>
        public static int Stop(StopOptions options)
        {
            return Call(options, InternalStop, "stopping simulation");
        }

        /// <summary>
        /// Stop callback.
        /// </summary>
        private static void InternalStop(StopOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            // Without a time the simulation stops now; with a time only the stop time is set and
            // the run goes on until it is reached.
            if (string.IsNullOrWhiteSpace(options.StopTime))
            {
                veosAccess.Simulation.Stop();
            }
            else
            {
                // Check never returns the default here, because the value was tested as non-empty
                // just above.
                veosAccess.Simulation.SimulationSettings.StopTimeString = Check(options.StopTime, "inf");
            }
        }

        /// <summary>
        /// Processes the pause options.
        /// </summary>
        public static int Pause(PauseOptions options)
        {
            return Call(options, InternalPause, "pausing simulation");
        }

        /// <summary>
        /// Pause callback.
        /// </summary>
        private static void InternalPause(PauseOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            // Without a time the simulation pauses now; with a time only the pause time is set.
            if (string.IsNullOrWhiteSpace(options.PauseTime))
            {
                veosAccess.Simulation.Pause();
            }
            else
            {
                veosAccess.Simulation.SimulationSettings.PauseTimeString = Check(options.PauseTime, "inf");
            }
        }

        /// <summary>
        /// Process the step options.
        /// </summary>
        public static int Step(StepOptions options)
        {
            return Call(options, InternalStep, "stepping simulation");
        }

        /// <summary>
        /// Step callback
        /// </summary>
        private static void InternalStep(StepOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            var settings = veosAccess.Simulation.SimulationSettings;

            // The start options reset pause, stop and acceleration on every step, so a step run
            // without them clears earlier settings.
            SetStartOptions(options, settings);
            // An empty step time becomes "0", the same as the verb's default.
            settings.StepTimeString = Check(options.StepFor, "0");

            veosAccess.Simulation.Step();
        }

        /// <summary>
        /// Processes the accelerate options.
        /// </summary>
        public static int Accelerate(AccelerateOptions options)
        {
            return Call(options, InternalAccelerate, "accelerating simulation");
        }

        /// <summary>
        /// Accelerate callback.
        /// </summary>
        private static void InternalAccelerate(AccelerateOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            var settings = veosAccess.Simulation.SimulationSettings;

            settings.RealTimeAccelerationFactorString = Check(options.Accelerate, "1.0");
        }

        /// <summary>
        /// Processes the shutdown options.
        /// </summary>
        public static int Shutdown(ShutdownOptions options)
        {
            // The hidden shutdown verb forwards to down with its host, debug and force options.
            var downOptions = new DownOptions
            {
                Host = options.Host,
                DebugExceptions = options.DebugExceptions,
                Force = options.Force
            };
            return Down(downOptions);
        }

        /// <summary>
        /// Processes the down options.
        /// </summary>
        public static int Down(DownOptions options)
        {
            return Call(options, InternalDown, "shutting down simulator");
        }

        /// <summary>
        /// Shutdown callback.
        /// </summary>
        private static void InternalDown(DownOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            veosAccess.Shutdown(options.Force);
        }

        /// <summary>
        /// Processes the up options.
        /// </summary>
        public static int Up(UpOptions options)
        {
            return Call(options, InternalUp, "starting simulator");
        }

        /// <summary>
        /// Start callback.
        /// </summary>
        private static void InternalUp(UpOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
        }

        /// <summary>
        /// Processes the show log options.
        /// </summary>
        public static int ShowLog(ShowLogOptions options)
        {
            // Messages are turned off so that only the log names or log content reach the output.
            return Call(options, InternalShowLog, "showing log files", showMessages: false);
        }

        /// <summary>
        /// Show callback.
        /// </summary>
        private static void InternalShowLog(ShowLogOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            // Without a name only the file names without extension are listed; with a name that
            // file's content is printed.
            if (string.IsNullOrWhiteSpace(options.LogFileName) == true)
            {
                ShowAllLogNames(connectResult.Files);
            }
            else
            {
                ShowSpecificLogContent(options.LogFileName, veosAccess.EndPoint.IpAddress, connectResult.Files);
            }
        }

        /// <summary>
        /// Prints the names of all logfiles onto the screen.
        /// </summary>
        /// <param name="files">Files storing available logs in simulation directory.</param>
        private static void ShowAllLogNames(IEnumerable<IFile> files)
        {
            foreach (var file in files)
            {
                Console.WriteLine(Path.GetFileNameWithoutExtension(file.FullServerFilePath));
            }
        }

        /// <summary>
        /// Prints a specific log content. Content will be shown indenpendent of any running simulation.
        /// </summary>
        /// <param name="logFileName">Logfile which shall be printed on the screen.</param>
        /// <param name="ipAddress">IP address of VEOS.</param>
        /// <param name="files">Files storing available logs in simulation directory.</param>
        private static void ShowSpecificLogContent(string logFileName, IPAddress ipAddress, IEnumerable<IFile> files)
        {
            // The name is matched without its extension and ignoring case, so "Sim" and "sim.log"
            // select the same file; the first match wins.
            var file = files.FirstOrDefault(item => string.Equals(Path.GetFileNameWithoutExtension(item.FullServerFilePath), logFileName, StringComparison.OrdinalIgnoreCase));

            if (file == null)
            {
                throw new InvalidOperationException(Resources.Program_CouldNotFindLogFile);
            }

            var restUrl = GenerateUrl(file, ipAddress);
            var ftpRequest = (FtpWebRequest)WebRequest.Create(restUrl);
            ftpRequest.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
            // No keep-alive, so the FTP connection closes after this one download.
            ftpRequest.KeepAlive = false;

            using var errStream = ftpRequest.GetResponse().GetResponseStream();
            // A null response stream is turned into an exception, which Call reports with exit
            // code 1.
            using var reader = new StreamReader(errStream ?? throw new InvalidOperationException());
            while (!reader.EndOfStream)
            {
                Console.WriteLine(reader.ReadLine());
            }
        }

        /// <summary>
        /// Processes the info options.
        /// </summary>
        public static int Info(InfoOptions options)
        {
            // Messages are turned off so that value output holds only the requested values.
            return Call(options, InternalInfo, "showing information", showMessages: false);
        }

        /// <summary>
        /// Show callback.
        /// </summary>
        private static void InternalInfo(InfoOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            // A property filter selects value format unless an explicit format overrides it in the
            // switch below.
            if (string.IsNullOrWhiteSpace(options.Property))
            {
                options.Format = Format.Text;
            }
            else
            {
                options.Format = Format.Value;
                // The filter is lowered and its delimiters turned into underscores so it matches
                // joined node names, e.g. "Host.IpAddress" becomes "host_ipaddress".
                options.Property = options.Property.ToLower().Replace('.', '_').Replace('/', '_');
            }

            // Any format string other than "text" or "value" is ignored and the derived format
            // stays.
            switch (options.FormatString?.ToLower())
            {
                case "text":
                    options.Format = Format.Text;
                    break;
                case "value":
                    options.Format = Format.Value;
                    break;
            }

            ShowHost(options, veosAccess.EndPoint);
            ShowConfig(options, veosAccess.Simulation.SimulationSettings);
            ShowEntry(options, connectResult.State, "State");
            ShowApplication(options, connectResult.ExecutableApplication);
        }

        /// <summary>
        /// Shows host information.
        /// </summary>
        private static void ShowHost(InfoOptions options, IVeosEndPoint endPoint)
        {
            ShowEntry(options, endPoint.IpAddress, "Host", "IpAddress");
            ShowEntry(options, endPoint.HostName, "Host", "HostName");
            ShowEntry(options, endPoint.Version, "Host", "Version");
            ShowEntry(options, endPoint.InstallationPath, "Host", "InstallationPath");
        }

        /// <summary>
        /// Shows application information.
        /// </summary>
        private static void ShowApplication(InfoOptions options, IExecutableApplication application)
        {
            // No application is printed while nothing is loaded.
            if (application == null)
            {
                return;
            }

            ShowEntry(options, application.Id, "Application", "Id");
            ShowEntry(options, application.Name, "Application", "Name");
            ShowEntry(options, application.Author, "Application", "Author");
            ShowEntry(options, application.Description, "Application", "Description");
            ShowEntry(options, application.FilePath, "Application", "FilePath");
            ShowEntry(options, application.BuildTime, "Application", "BuildTime");
            ShowEntry(options, application.Hash, "Application", "Hash");

            foreach (var applicationProcess in application.ApplicationProcesses)
            {
                // Each process is keyed by its normalized name, e.g. "Application_<name>_Id", so a
                // filter can select one process.
                ShowEntry(options, applicationProcess.Id, "Application", applicationProcess.NormalizedName, "Id");
                ShowEntry(options, applicationProcess.ApplicationId, "Application", applicationProcess.NormalizedName, "ApplicationId");
                ShowEntry(options, applicationProcess.Name, "Application", applicationProcess.NormalizedName, "Name");
                ShowEntry(options, applicationProcess.NormalizedName, "Application", applicationProcess.NormalizedName, "NormalizedName");
                ShowEntry(options, applicationProcess.Author, "Application", applicationProcess.NormalizedName, "Author");
                ShowEntry(options, applicationProcess.Description, "Application", applicationProcess.NormalizedName, "Description");
                ShowEntry(options, applicationProcess.Hash, "Application", applicationProcess.NormalizedName, "Hash");
                ShowEntry(options, applicationProcess.BuildTime, "Application", applicationProcess.NormalizedName, "BuildTime");
                ShowEntry(options, applicationProcess.Type, "Application", applicationProcess.NormalizedName, "Type");
            }
        }

        /// <summary>
        /// Shows configuration information.
        /// </summary>
        private static void ShowConfig(InfoOptions options, ISimulationSettings settings)
        {
            ShowEntry(options, settings.PauseTimeString, "Config", "pause-at");
            ShowEntry(options, settings.StopTimeString, "Config", "stop-at");
            ShowEntry(options, settings.StepTimeString, "Config", "step-for");
            ShowEntry(options, settings.RealTimeAccelerationFactorString, "Config", "accelerate");
            ShowEntry(options, settings.IsBusLoggingEnabled, "Config", "buslog");
            ShowEntry(options, settings.IsSimulationLoggingEnabled, "Config", "simlog");
            ShowEntry(options, settings.IsXcpLoggingEnabled, "Config", "xcplog");
        }

        /// <summary>
        /// Writes an entry.
        /// </summary>
        private static void ShowEntry(InfoOptions options, object value, params string[] nodeNames)
        {
            // join the node names by underscores to align with the property filter; ignore case
            var nodeName = string.Join("_", nodeNames);

            // The filter is a prefix match, so "host" shows every host entry and "config_pause"
            // shows only pause-at.
            if (!string.IsNullOrWhiteSpace(options.Property) && !nodeName.StartsWith(options.Property, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (options.Format == Format.Text)
            {
                Console.Write(nodeName + ": ");
            }

            Console.WriteLine(value);
        }

        /// <summary>
        /// Gets the url to download the log from host.
        /// </summary>
        /// <param name="file">File whose url shall be generated.</param>
        /// <param name="ipAddress">IP address of VEOS.</param>
        private static string GenerateUrl(IFile file, IPAddress ipAddress)
        {
            // The relative server path is appended straight after the port, so it has to begin
            // with a slash for the URL to be valid.
            return $"{file.Protocol}://{ipAddress}:{file.Port}{file.RelativeServerFilePath}";
        }

        /// <summary>
        /// Checks if the value is not empty; uses the defaultValue instead if it is.
        /// </summary>
        private static string Check(string value, string defaultValue)
        {
            // Whitespace-only input counts as empty and also gets the default.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// Sets the start options.
        /// </summary>
        private static void SetStartOptions(StartOptionsBase options, ISimulationSettings settings)
        {
            // Pause and stop default to "inf", meaning no limit; acceleration defaults to "1.0".
            settings.PauseTimeString = Check(options.PauseAt, "inf");
            settings.RealTimeAccelerationFactorString = Check(options.Accelerate, "1.0");
            settings.StopTimeString = Check(options.StopAt, "inf");
        }

        /// <summary>
        /// Called when messages shall be printed to console.
        /// </summary>
        private static void OnMessageReceived(object sender, VeosAccessMessageEventArgs e)
        {
            // Messages without content are skipped.
            if (e.Message != null)
            {
                Console.WriteLine(e.Message.MessageText);
            }
        }

        /// <summary>
        /// Calls the specific methods and handles error and connection issues.
        /// </summary>
        /// <typeparam name="T">Type of the options class.</typeparam>
        /// <param name="options">Command line options.</param>
        /// <param name="callback">Method callback.</param>
        /// <param name="context">Operation context.</param>
        /// <param name="showMessages">True if output messages shall be shown otherwise false.</param>
        private static int Call<T>(T options, Action<T, IVeosAccess, IConnectResult> callback, string context, bool showMessages = true)
            where T : OptionsBase
        {
            try
            {
                // The access object is disposed when the method ends, after the handler has been
                // removed in the finally block below.
                using var veosAccess = VeosAccessFactory.Instance.CreateVeosAccess(options.Host);
                var connectResult = veosAccess.Connect();

                if (showMessages)
                {
                    Console.WriteLine(Resources.Program_Connected, veosAccess.EndPoint.Version, veosAccess.EndPoint.IpAddress);
                    // The handler is added to the shared factory instance, so it has to be removed
                    // afterwards or it would stay attached.
                    VeosAccessFactory.Instance.MessageReceived += OnMessageReceived;
                }

                try
                {
                    // Success returns 0 only when the callback finishes without throwing.
                    callback(options, veosAccess, connectResult);

                    return 0;
                }
                finally
                {
                    if (showMessages)
                    {
                        VeosAccessFactory.Instance.MessageReceived -= OnMessageReceived;
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMsg = ex.Message;
                // Debug mode prints the whole exception with its stack trace instead of only the
                // message.
                if (options.DebugExceptions)
                {
                    errorMsg = ex.ToString();
                }
                Console.Error.WriteLine("Error while " + context + " on " + options.Host + ". Reason: " + errorMsg);
                return 1;
            }
        }
    }

}
