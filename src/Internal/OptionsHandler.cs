/*
 * Maps each console command to a call on the VEOS simulation access API and turns its outcome into
 * a byte exit code. Public command methods pass their options to Try, which builds one CallOptions
 * deadline from the timeout option, runs the action, and converts any exception into an error line
 * and Program.ExitCodeError. Call builds on Try: it resolves the host, optionally creates a
 * MessageWriter, and connects before invoking the command callback. Commands that change
 * simulation state subscribe an EventWaiter to the matching event before sending the request, then
 * block until the event fires or the shared deadline passes. Scan and Down go through Try alone
 * because they need no connected access.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Common.ProductApis.VeosSimulationAccess.Exceptions;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;
using torneTec.Veos.Applications.VeosSimConsole.Properties;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal sealed class OptionsHandler
    {
        #region Fields

        /// <summary>
        /// Provides the connection through CreateVeosAccess and also the operations that need no
        /// connection: Shutdown, ScanForVeosEndPoints and the MessageWriter construction.
        /// </summary>
        private readonly IVeosAccessFactory _veosAccessFactory;

        #endregion

        #region Construction

        public OptionsHandler(IVeosAccessFactory veosAccessFactory)
        {
            _veosAccessFactory = veosAccessFactory;
        }

        #endregion

        #region Methods

        public byte Config(ConfigOptions options)
        {
            return Call(options, InternalConfig, "configuring simulation settings");
        }

        public byte Down(DownOptions options)
        {
            // Uses Try instead of Call because shutting down goes through the factory by host
            // address and needs no connected access.
            return Try(options, "shutting down VEOS Simulator", InternalDown);
        }

        public byte Info(InfoOptions options)
        {
            // Passes showMessages false, so no MessageWriter is created for this command; ShowLog
            // does the same.
            return Call(options, InternalInfo, "showing information", false);
        }

        public byte Load(LoadOptions options)
        {
            // With Continue set, InternalLoad skips the preload, so the file is not read again and
            // OsaFilePath may be blank or missing.
            if (!options.Continue)
            {
                if (string.IsNullOrWhiteSpace(options.OsaFilePath))
                {
                    // These checks run before Try, so they return their own exit codes instead of
                    // ExitCodeError, and their messages do not name the host.
                    Console.Error.WriteLine(Resources.Program_MissingOsaFilePath);
                    return Program.ExitCodeMissingOsaFile;
                }

                if (!System.IO.File.Exists(options.OsaFilePath))
                {
                    Console.Error.WriteLine(Resources.Program_OsaFileUnknown, options.OsaFilePath);
                    return Program.ExitCodeOsaFileNotFound;
                }
            }

            return Call(options, InternalLoad, "loading the simulation");
        }

        public byte Pause(PauseOptions options)
        {
            return Call(options, InternalPause, "pausing the simulation");
        }

        public byte Scan(ScanOptions options)
        {
            // Scanning searches for endpoints rather than talking to one host, so no connection is
            // opened; an error line still names options.Host.
            return Try(options, "scanning", InternalScan);
        }

        public byte ShowLog(ShowLogOptions options)
        {
            return Call(options, InternalShowLog, "showing log files", false);
        }

        public byte Start(StartOptions options)
        {
            return Call(options, InternalStart, "starting the simulation");
        }

        public byte Step(StepOptions options)
        {
            return Call(options, InternalStep, "stepping the simulation");
        }

        public byte Stop(StopOptions options)
        {
            return Call(options, InternalStop, "stopping the simulation");
        }

        public byte Unload(UnloadOptions options)
        {
            return Call(options, InternalUnload, "unloading the simulation");
        }

        public byte Up(UpOptions options)
        {
            // InternalUp has no body, so this command consists only of resolving the host,
            // creating the access and connecting inside Call.
            return Call(options, InternalUp, "starting VEOS Simulator");
        }

        #endregion

        #region Helper

        private static IPAddress GetIpAddressFor(string? address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return IPAddress.Loopback;
            }

            if (IPAddress.TryParse(address, out var ipAddress))
            {
                return ipAddress;
            }

            var couldNotFindIpAddress = false;
            try
            {
                ipAddress = Dns.GetHostEntry(address).AddressList.FirstOrDefault();
            }
            catch (SocketException)
            {
                couldNotFindIpAddress = true;
            }

            // Either a lookup failure or an empty address list ends in the same error.
            if ((ipAddress is null) ||
                couldNotFindIpAddress)
            {
                throw new VeosAccessException("Could not find IP address for the following host name: " + address + ".");
            }

            return ipAddress;
        }

        private static CallOptions CreateCallOptions(OptionsBase optionsBase)
        {
            // A null deadline means the connect, the requests and every EventWaiter wait without
            // limit.
            DateTime? deadline = null;

            if (!string.IsNullOrWhiteSpace(optionsBase.Timeout))
            {
                // TimeParser returns nanoseconds, so "30s" gives 30,000,000,000, and dividing by
                // 1e9 puts the deadline 30 seconds from now; "max" gives long.MaxValue, about 292
                // years, which still fits in a DateTime.
                var timeoutInNanoSeconds = TimeParser.Parse(optionsBase.Timeout, "timeout");
                // The deadline is computed once per command and shared by the connect, each
                // request and every event wait, so a multi-stage load spends one time budget
                // rather than one per stage.
                deadline = DateTime.UtcNow + TimeSpan.FromSeconds(timeoutInNanoSeconds / 1e9);
            }

            return new CallOptions { Deadline = deadline };
        }

        /// <summary>
        /// Runs a command that needs a connection: creates the optional message writer, resolves
        /// the host, creates and connects the access, then hands the callback the options,
        /// deadline, access and connect result.
        /// </summary>
        private byte Call<T>(
            T options,
            Action<T, CallOptions, IVeosAccess, IConnectResult> callback,
            string context,
            bool showMessages = true)
            where T : OptionsBase
        {
            return Try(options, context, (opts, callOptions) =>
            {
                MessageWriter? messageWriter = null;
                if (showMessages)
                {
                    // Created before the access is created and connected, so it already exists
                    // while the connection is being made.
                    messageWriter = new MessageWriter(_veosAccessFactory, options.MinLogLevel);
                }

                // The outer using also disposes the writer when resolving the host or connecting
                // fails.
                using (messageWriter)
                using (var veosAccess = _veosAccessFactory.CreateVeosAccess(GetIpAddressFor(opts.Host)))
                {
                    // Connect uses the same deadline as the later requests, so a slow connection
                    // reduces the time left for the command itself.
                    var connectResult = veosAccess.Connect(callOptions);
                    try
                    {
                        callback(opts, callOptions, veosAccess, connectResult);
                    }
                    finally
                    {
                        // Disposing the writer here ends it right after the callback and before
                        // the enclosing using disposes the access.
                        messageWriter?.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Every command path ends here. Success maps to ExitCodeSuccess. Any exception maps to
        /// ExitCodeError after one error line, including timeout parse errors from
        /// CreateCallOptions, host lookup failures and TimeoutException from EventWaiter.
        /// </summary>
        private static byte Try<T>(T options, string context, Action<T, CallOptions> action)
            where T : OptionsBase
        {
            try
            {
                var callOptions = CreateCallOptions(options);
                action(options, callOptions);
                return Program.ExitCodeSuccess;
            }
            catch (Exception exception)
            {
                var reason = exception.Message;
                // At Trace level or lower, the error line shows the full exception text, including
                // the stack trace and inner exceptions, instead of the message alone.
                if (options.MinLogLevel <= LogLevel.Trace)
                {
                    reason = exception.ToString();
                }

                Console.Error.WriteLine($"Error while {context} on {options.Host}. Reason: {reason}");
                return Program.ExitCodeError;
            }
        }

        /// <summary>
        /// Applies one enable/disable flag pair. If both are set, the conflict is reported on
        /// standard error and neither action runs, but nothing is thrown, so the command still
        /// exits with success. If neither is set, the setting is left untouched.
        /// </summary>
        private static void ConfigLog(
            bool shouldEnable,
            bool shouldDisable,
            string option,
            string description,
            Action enableAction,
            Action disableAction)
        {
            if (shouldEnable && shouldDisable)
            {
                Console.Error.WriteLine($"--enable-{option} and --disable-{option} are not allowed together.");
                return;
            }

            if (shouldEnable)
            {
                enableAction();
                Console.WriteLine(description + " enabled.");
                return;
            }

            if (shouldDisable)
            {
                disableAction();
                Console.WriteLine(description + " disabled.");
            }
        }

        /// <summary>
        /// Each non-blank option is parsed, sent with the deadline, and echoed by reading the value
        /// back from settings, so the printed value is what settings reports after the set. Options
        /// are applied in the order acceleration, pause, stop, step.
        /// </summary>
        private static void ConfigTiming(ConfigOptions options, CallOptions callOptions, ISimulationSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(options.Accelerate))
            {
                settings.SetAccelerationFactor(Factor.FromString(options.Accelerate), callOptions);
                Console.WriteLine($"Acceleration factor set to {settings.AccelerationFactor}.");
            }

            if (!string.IsNullOrWhiteSpace(options.PauseTime))
            {
                settings.SetPauseTime(SimulationTime.FromString(options.PauseTime), callOptions);
                Console.WriteLine($"Pause time set to {settings.PauseTime}.");
            }

            if (!string.IsNullOrWhiteSpace(options.StopTime))
            {
                settings.SetStopTime(SimulationTime.FromString(options.StopTime), callOptions);
                Console.WriteLine($"Stop time set to {settings.StopTime}.");
            }

            if (!string.IsNullOrWhiteSpace(options.StepTime))
            {
                settings.SetStepTime(SimulationTime.FromString(options.StepTime), callOptions);
                Console.WriteLine($"Step time set to {settings.StepTime}.");
            }
        }

        #endregion

        #region WaitHandling

        /// <summary>
        /// Turns an asynchronous simulation event into a blocking wait bounded by the command
        /// deadline. An AutoResetEvent stays signaled until a wait consumes it, so an event raised
        /// before WaitForEvent is called still releases the wait.
        /// </summary>
        private sealed class EventWaiter
        {
            private readonly AutoResetEvent autoResetEvent = new AutoResetEvent(false);

            public void OnEventReceived(object sender, EventArgs e)
            {
                autoResetEvent.Set();
            }

            public void WaitForEvent(CallOptions callOptions)
            {
                // With no deadline the wait is unbounded.
                var timeout = Timeout.InfiniteTimeSpan;

                if (callOptions.Deadline.HasValue)
                {
                    // A deadline already in the past gives a negative span, which the check below
                    // turns into zero rather than passing it to WaitOne, where a negative value
                    // other than infinite would throw.
                    timeout = callOptions.Deadline.Value - DateTime.UtcNow;
                }

                // WaitOne takes at most int.MaxValue milliseconds (about 24.8 days); a later
                // deadline, such as that of "max", waits without limit.
                if (timeout.TotalMilliseconds > int.MaxValue)
                {
                    timeout = Timeout.InfiniteTimeSpan;
                }

                // When the deadline has passed, the event is only checked without waiting; if it
                // has not arrived, the deadline is reported below.
                if ((timeout != Timeout.InfiniteTimeSpan) &&
                    (timeout < TimeSpan.Zero))
                {
                    timeout = TimeSpan.Zero;
                }

                // A successful wait resets the event, so each signal releases exactly one wait.
                if (autoResetEvent.WaitOne(timeout))
                {
                    return;
                }

                throw new TimeoutException("Deadline reached.");
            }
        }

        #endregion

        #region Commands

        private static void InternalConfig(
            ConfigOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            // All requested changes are made first and all values are printed afterwards, so the
            // summary shows the state after this command.
            var settings = veosAccess.Simulation.SimulationSettings;

            ConfigTiming(options, callOptions, settings);

            ConfigLog(options.EnableSimLog, options.DisableSimLog, "sim-log", "Simulation logging",
                () => settings.SetIsSimulationLoggingEnabled(true, callOptions),
                () => settings.SetIsSimulationLoggingEnabled(false, callOptions));

            ConfigLog(options.EnableBusLog, options.DisableBusLog, "bus-log", "Bus logging",
                () => settings.SetIsBusLoggingEnabled(true, callOptions),
                () => settings.SetIsBusLoggingEnabled(false, callOptions));

            ConfigLog(options.EnableXcpLog, options.DisableXcpLog, "xcp-log", "XCP logging",
                () => settings.SetIsXcpLoggingEnabled(true, callOptions),
                () => settings.SetIsXcpLoggingEnabled(false, callOptions));

            ConfigLog(options.EnableEventTracing, options.DisableEventTracing, "event-tracing", "Event tracing",
                () => settings.SetIsEventTracingEnabled(true, callOptions),
                () => settings.SetIsEventTracingEnabled(false, callOptions));

            Console.WriteLine();
            Console.WriteLine($"{nameof(ISimulationSettings.PauseTime)}: {settings.PauseTime}");
            Console.WriteLine($"{nameof(ISimulationSettings.StopTime)}: {settings.StopTime}");
            Console.WriteLine($"{nameof(ISimulationSettings.StepTime)}: {settings.StepTime}");
            Console.WriteLine($"{nameof(ISimulationSettings.AccelerationFactor)}: {settings.AccelerationFactor}");
            Console.WriteLine($"BusLog: {settings.IsBusLoggingEnabled}");
            Console.WriteLine($"SimLog: {settings.IsSimulationLoggingEnabled}");
            Console.WriteLine($"XcpLog: {settings.IsXcpLoggingEnabled}");
            Console.WriteLine($"EventTracing: {settings.IsEventTracingEnabled}");
        }

        private void InternalDown(DownOptions options, CallOptions callOptions)
        {
            using (new MessageWriter(_veosAccessFactory, options.MinLogLevel))
            {
                // Force is passed straight to the factory; the writer is disposed once Shutdown
                // returns or throws.
                _veosAccessFactory.Shutdown(GetIpAddressFor(options.Host), options.Force, callOptions);
            }
        }

        private static void InternalInfo(
            InfoOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            var infoWriter = new InfoWriter(options, veosAccess, connectResult);
            infoWriter.Output();
        }

        private static void InternalLoad(
            LoadOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            // Continue skips the preload, Break stops right after it, and Start only runs when the
            // full load ran. For example, Continue with Start and no Break skips the preload, then
            // loads and starts.
            if (!options.Continue)
            {
                var preLoadedEventWaiter = new EventWaiter();
                // Subscribing before PreLoad is sent means the event cannot fire unobserved
                // between the request and the wait.
                veosAccess.Simulation.PreLoaded += preLoadedEventWaiter.OnEventReceived;
                // When Continue is not set, Load has already rejected a blank or nonexistent path,
                // so the fallback only satisfies the nullable type.
                veosAccess.Simulation.PreLoad(options.OsaFilePath ?? string.Empty, callOptions);
                preLoadedEventWaiter.WaitForEvent(callOptions);
            }

            if (!options.Break)
            {
                var loadedEventWaiter = new EventWaiter();
                veosAccess.Simulation.Loaded += loadedEventWaiter.OnEventReceived;
                veosAccess.Simulation.Load(callOptions);
                loadedEventWaiter.WaitForEvent(callOptions);
            }

            if (options.Start &&
                !options.Break)
            {
                var startedEventWaiter = new EventWaiter();
                veosAccess.Simulation.Started += startedEventWaiter.OnEventReceived;
                var result = veosAccess.Simulation.Start(callOptions);
                // The Started event is awaited only when the request reports a state change.
                if (result.StateChanged)
                {
                    startedEventWaiter.WaitForEvent(callOptions);
                }
            }
        }

        private static void InternalPause(
            PauseOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            var pausedEventWaiter = new EventWaiter();
            veosAccess.Simulation.Paused += pausedEventWaiter.OnEventReceived;
            var result = veosAccess.Simulation.Pause(callOptions);
            if (result.StateChanged)
            {
                pausedEventWaiter.WaitForEvent(callOptions);
            }
        }

        private void InternalScan(ScanOptions options, CallOptions callOptions)
        {
            var scanResultWriter = new ScanResultWriter(_veosAccessFactory);
            scanResultWriter.Output(callOptions);
        }

        private static void InternalShowLog(
            ShowLogOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            var logWriter = new LogWriter(options, veosAccess, connectResult);
            logWriter.Output();
        }

        private static void InternalStart(
            StartOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            // Records whether a step time was given, which selects Step instead of Start below.
            var hasStepTime = false;
            if (!string.IsNullOrWhiteSpace(options.StepTime))
            {
                hasStepTime = true;
                veosAccess.Simulation.SimulationSettings.SetStepTime(SimulationTime.FromString(options.StepTime));
            }

            // Either Started or Continued releases this waiter, so whichever of the two the
            // request raises ends the wait.
            var stateChangedEventWaiter = new EventWaiter();
            veosAccess.Simulation.Started += stateChangedEventWaiter.OnEventReceived;
            veosAccess.Simulation.Continued += stateChangedEventWaiter.OnEventReceived;

            // Subscribed before the request so that a simulation which pauses, stops, terminates
            // or unloads right away is not missed. With Blocking set, the first of these four
            // events ends the command.
            var blockingEventWaiter = new EventWaiter();
            veosAccess.Simulation.Paused += blockingEventWaiter.OnEventReceived;
            veosAccess.Simulation.Stopped += blockingEventWaiter.OnEventReceived;
            veosAccess.Simulation.Terminated += blockingEventWaiter.OnEventReceived;
            veosAccess.Simulation.Unloaded += blockingEventWaiter.OnEventReceived;

            var stateChanged = hasStepTime
                ? veosAccess.Simulation.Step(callOptions).StateChanged //start one step with given step size
                : veosAccess.Simulation.Start(callOptions).StateChanged;
            if (stateChanged)
            {
                stateChangedEventWaiter.WaitForEvent(callOptions);
            }

            if (options.Blocking)
            {
                // This wait shares the deadline with the start wait. With a timeout, a run still
                // going when the deadline passes ends in TimeoutException and an error exit code;
                // without one, the command waits indefinitely.
                blockingEventWaiter.WaitForEvent(callOptions);
            }
        }

        /// <summary>
        /// Uses the same event handling as InternalStart but always sends Step; a blank step time
        /// leaves the step time already in the settings unchanged.
        /// </summary>
        private static void InternalStep(
            StepOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            if (!string.IsNullOrWhiteSpace(options.StepTime))
            {
                veosAccess.Simulation.SimulationSettings.SetStepTime(SimulationTime.FromString(options.StepTime));
            }

            var stateChangedEventWaiter = new EventWaiter();
            veosAccess.Simulation.Started += stateChangedEventWaiter.OnEventReceived;
            veosAccess.Simulation.Continued += stateChangedEventWaiter.OnEventReceived;

            var blockingEventWaiter = new EventWaiter();
            veosAccess.Simulation.Paused += blockingEventWaiter.OnEventReceived;
            veosAccess.Simulation.Stopped += blockingEventWaiter.OnEventReceived;
            veosAccess.Simulation.Terminated += blockingEventWaiter.OnEventReceived;
            veosAccess.Simulation.Unloaded += blockingEventWaiter.OnEventReceived;

            var result = veosAccess.Simulation.Step(callOptions);
            if (result.StateChanged)
            {
                stateChangedEventWaiter.WaitForEvent(callOptions);
            }

            if (options.Blocking)
            {
                blockingEventWaiter.WaitForEvent(callOptions);
            }
        }

        private static void InternalStop(
            StopOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            // Subscribes before sending the request, as the other commands do, and waits only when
            // the stop reports a state change.
            var stoppedEventWaiter = new EventWaiter();
            veosAccess.Simulation.Stopped += stoppedEventWaiter.OnEventReceived;
            var result = veosAccess.Simulation.Stop(callOptions);
            if (result.StateChanged)
            {
                stoppedEventWaiter.WaitForEvent(callOptions);
            }
        }

        private static void InternalUnload(
            UnloadOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            var unloadedEventWaiter = new EventWaiter();
            // Subscribed before Unload is sent so that an Unloaded event raised during the request
            // still releases the wait.
            veosAccess.Simulation.Unloaded += unloadedEventWaiter.OnEventReceived;
            var result = veosAccess.Simulation.Unload(callOptions);
            if (result.StateChanged)
            {
                unloadedEventWaiter.WaitForEvent(callOptions);
            }
        }

        /// <summary>
        /// Has no body: for the up command, Call's host resolution, access creation and Connect are
        /// all that run.
        /// </summary>
        private static void InternalUp(
            UpOptions options,
            CallOptions callOptions,
            IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
        }

        #endregion
    }
}
