/*
 * Runs a key-driven console session against one VEOS Simulator. Listen resolves the host and
 * connects, then loops forever, reading keys and sending each to a command that shows or changes
 * the simulation, its settings or the loaded OSA file. Simulator callbacks (messages, connection
 * loss and return, state and setting changes) and a one-second timer can fire while the key loop
 * waits. They update the shared fields currentExecutable, state, lastOsaPath, lastRealTimeFactor
 * and the elapsed time. All console output goes through the static LockConsole lock and the
 * isLastLineNewLine flag, so blocks from different threads stay whole and repeated blank-line
 * requests give one blank line. Listen must run first, because every other member reaches the
 * simulator through veosAccess, which only it sets.
 */
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Common.ProductApis.VeosSimulationAccess.Messages;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal class InteractiveConsole
    {
        /// <summary>
        /// True when the last thing written was an empty line, or when the user just pressed Enter
        /// on an empty prompt. WriteNewLine checks it, so two blank-line requests in a row print a
        /// single blank line. It is static, like LockConsole, and only changed under that lock.
        /// </summary>
        private static bool isLastLineNewLine;
        /// <summary>
        /// Every write and read helper takes this lock. Monitor locks are re-entrant, so a caller
        /// such as Help can hold it around many WriteInfo calls that lock it again, and the whole
        /// block prints without a message or timer line cutting in.
        /// </summary>
        private static readonly object LockConsole = new();

        /// <summary>
        /// The loaded executable as last reported by Connect or a simulator event. It is null when
        /// nothing is loaded and after the connection is lost.
        /// </summary>
        private IExecutableApplication? currentExecutable;
        /// <summary>
        /// Only updated from Connect and from state events that carry a value, so F2 shows the last
        /// reported figure, not a live count.
        /// </summary>
        private TimeSpan elapsedRealTimeSinceSimulationStart;
        /// <summary>
        /// Toggled by key 9. It only gates the printing in OnTimerTick; the timer runs whether or
        /// not it is set.
        /// </summary>
        private bool enableTimer;

        /// <summary>
        /// The path reused by F5, F6 and F7 without Ctrl. Connect and simulator events overwrite it
        /// with the file path of whatever executable they report. It is kept when the connection
        /// drops, so a reload still works after a reconnect.
        /// </summary>
        private string? lastOsaPath;
        /// <summary>
        /// The acceleration factor that Ctrl+4 returns to when leaving the maximum factor. It
        /// starts at Factor.One and follows every non-maximum factor set by key 4 or reported by
        /// the simulator.
        /// </summary>
        private Factor lastRealTimeFactor = Factor.One;
        private LogLevel minLogLevel = LogLevel.Info;
        /// <summary>
        /// The last known simulation state; Unknown while disconnected.
        /// </summary>
        private SimulationState state;
        /// <summary>
        /// Non-null from a Running report until any other state or a connection loss is reported;
        /// see StartTimer and StopTimer.
        /// </summary>
        private Timer? timer;
        private IVeosAccess? veosAccess;

        /// <summary>
        /// Throws until Listen has created the access object, so Simulation and Settings throw
        /// before that too.
        /// </summary>
        private IVeosAccess VeosAccess => veosAccess ?? throw new InvalidOperationException("No VEOS Access instance.");
        private ISimulation Simulation => VeosAccess.Simulation;
        private ISimulationSettings Settings => Simulation.SimulationSettings;

        /// <summary>
        /// Blocks for the rest of the session, because the key loop has no exit. minLogLevel is set
        /// and OnMessage subscribed before the access object is created, so messages raised while
        /// creating and connecting are filtered and printed like any later ones.
        /// </summary>
        public byte Listen(Interactive interactive)
        {
            minLogLevel = interactive.MinLogLevel;
            VeosAccessFactory.Instance.Message += OnMessage;

            veosAccess = VeosAccessFactory.Instance.CreateVeosAccess(GetIpAddressFor(interactive.Host));

            // Handlers are attached before Connect, so they receive any state or setting change
            // reported from the moment the connection exists.
            ConnectEvents();
            Connect();

            var endPoint = veosAccess.EndPoint;
            Console.Title = "VEOS " + endPoint.Version.ToString(2) + " on " + endPoint.HostName;

            if (!string.IsNullOrWhiteSpace(interactive.OsaFilePath))
            {
                // This is set after Connect, so a path given on the command line wins over the
                // file the simulator already had loaded. Quotes and spaces at either end are
                // removed, so a quoted path works.
                lastOsaPath = interactive.OsaFilePath.Trim('"', ' ');
            }

            WriteInfoParagraph("Press F1 for help.");

            // A Unix terminal sends Ctrl+4 as its quit character, which arrives as SIGQUIT, not as
            // a key.
            using var controlFour = OperatingSystem.IsWindows()
                ? null
                : PosixSignalRegistration.Create(PosixSignal.SIGQUIT, context =>
                {
                    // Cancel suppresses the default SIGQUIT action, which would otherwise end the
                    // process.
                    context.Cancel = true;
                    // The handler runs outside the key loop's try block, so it catches and prints
                    // its own errors.
                    try
                    {
                        ToggleAccelerationFactor();
                    }
                    catch (Exception ex)
                    {
                        WriteErrorParagraph("Error: " + ex.Message);
                    }
                });

            while (true)
            {
                // Passing true keeps the pressed key from being echoed. Escape and any key not
                // listed below do nothing.
                var keyInfo = Console.ReadKey(true);

                // Any exception from a command is printed, and the loop goes on with the next key.
                try
                {
                    switch (keyInfo.Key)
                    {
                        case ConsoleKey.F1:
                            Help();
                            break;

                        case ConsoleKey.F2:
                            Info();
                            break;

                        case ConsoleKey.F3:
                            PrintConfig();
                            break;

                        case ConsoleKey.F4:
                            ExecutableApplication();
                            break;

                        case ConsoleKey.F5:
                            // Modifiers must equal Control exactly, so Ctrl+Shift+F5 or Alt+F5
                            // takes the plain branch. The same holds for F6, F7 and 4.
                            if (keyInfo.Modifiers == ConsoleModifiers.Control)
                            {
                                Load();
                            }
                            else
                            {
                                Reload();
                            }
                            break;

                        case ConsoleKey.F6:
                            if (keyInfo.Modifiers == ConsoleModifiers.Control)
                            {
                                LoadAndStop();
                            }
                            else
                            {
                                ReloadAndStop();
                            }
                            break;

                        case ConsoleKey.F7:
                            if (keyInfo.Modifiers == ConsoleModifiers.Control)
                            {
                                LoadAndStart();
                            }
                            else
                            {
                                ReloadAndStart();
                            }
                            break;

                        case ConsoleKey.F8:
                            Unload();
                            break;

                        case ConsoleKey.F9:
                            Start();
                            break;

                        case ConsoleKey.F10:
                            Pause();
                            break;

                        case ConsoleKey.F11:
                            Step();
                            break;

                        case ConsoleKey.F12:
                            Stop();
                            break;

                        // D1 to D9 are the digit keys of the main row. The numeric keypad sends
                        // NumPad keys, which are not handled.
                        case ConsoleKey.D1:
                            ModifyPauseTime();
                            break;

                        case ConsoleKey.D2:
                            ModifyStopTime();
                            break;

                        case ConsoleKey.D3:
                            ModifyStepTime();
                            break;

                        case ConsoleKey.D4:
                            if (keyInfo.Modifiers == ConsoleModifiers.Control)
                            {
                                ToggleAccelerationFactor();
                            }
                            else
                            {
                                ModifyAccelerationFactor();
                            }
                            break;

                        case ConsoleKey.D5:
                            ToggleBusLog();
                            break;

                        case ConsoleKey.D6:
                            ToggleSimLog();
                            break;

                        case ConsoleKey.D7:
                            ToggleXcpLog();
                            break;

                        case ConsoleKey.D8:
                            ToggleEventTracing();
                            break;
                        
                        case ConsoleKey.D9:
                            ToggleCyclicSimulationTime();
                            break;

                        case ConsoleKey.Escape:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    WriteErrorParagraph("Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Holding the lock for the whole call keeps a message and its nested children together on
        /// screen.
        /// </summary>
        private void OnMessage(object? sender, MessageEventArgs e)
        {
            lock (LockConsole)
            {
                OutputMessage(e.Message);
            }
        }

        /// <summary>
        /// Maps the severity with MessageWriter.Convert and filters by minLogLevel. A message below
        /// the level returns before its children are visited, so they are hidden with it even if
        /// they are more severe. Each nesting level adds two spaces, e.g. a grandchild's text
        /// starts with four.
        /// </summary>
        private void OutputMessage(IMessage message, string indent = "")
        {
            var level = MessageWriter.Convert(message.Severity);
            if (level < minLogLevel)
            {
                return;
            }

            // Trace prints dark gray, Info gray, Warning dark yellow and Error dark red. A level
            // not listed prints nothing for this message, but its children are still walked.
            switch (level)
            {
                case LogLevel.Trace:
                    WriteTrace(indent + message.MessageText);
                    break;

                case LogLevel.Info:
                    WriteInfoMessage(indent + message.MessageText);
                    break;

                case LogLevel.Warning:
                    WriteWarning(indent + message.MessageText);
                    break;

                case LogLevel.Error:
                    WriteError(indent + message.MessageText);
                    break;
            }

            foreach (var child in message.Children)
            {
                OutputMessage(child, indent + "  ");
            }
        }
        
        #region Simulation Information

        /// <summary>
        /// A literal address is used as is. Otherwise the name is resolved by DNS and the first
        /// returned address is taken. A resolution failure (SocketException) and an empty address
        /// list both end in the same InvalidOperationException naming the host.
        /// </summary>
        private static IPAddress GetIpAddressFor(string address)
        {
            if (IPAddress.TryParse(address, out var ipAddress))
            {
                return ipAddress;
            }

            var isInvalidAddress = false;

            try
            {
                ipAddress = Dns.GetHostEntry(address).AddressList.FirstOrDefault();
            }
            catch (SocketException)
            {
                isInvalidAddress = true;
            }

            if (ipAddress == null || isInvalidAddress)
            {
                throw new InvalidOperationException($"Could not find IP address for the following host name: {address}.");
            }

            return ipAddress;
        }

        /// <summary>
        /// Where WriteNewLine is called twice in a row, still only one blank line appears, because
        /// the second call sees isLastLineNewLine already set.
        /// </summary>
        private static void Help()
        {
            lock (LockConsole)
            {
                WriteInfoParagraph("Help:");

                WriteInfo("  F1  - Show this help");
                WriteInfo("  F2  - Show info about connected VEOS Simulator");
                WriteInfo("  F3  - Show simulation configuration");
                WriteInfo("  F4  - Show info about loaded OSA file");

                WriteNewLine();

                WriteInfo("  F5  - Load last OSA file           (CTRL + F5: Load new OSA file)");
                WriteInfo("  F6  - Load and stop last OSA file  (CTRL + F6: Load and stop new OSA file)");
                WriteInfo("  F7  - Load and start last OSA file (CTRL + F7: Load and start new OSA file)");
                WriteInfo("  F8  - Unload OSA file");

                WriteNewLine();

                WriteInfo("  F9  - Start simulation");
                WriteInfo("  F10 - Pause simulation");
                WriteInfo("  F11 - Step simulation");
                WriteInfo("  F12 - Stop simulation");
                
                WriteNewLine();
                WriteNewLine();
                
                WriteInfo("  1   - Modify pause time");
                WriteInfo("  2   - Modify stop time");
                WriteInfo("  3   - Modify step time");
                WriteInfo("  4   - Modify acceleration factor (CTRL + 4: Toggle as fast as possible and real-time)");
                
                WriteNewLine();
                
                WriteInfo("  5   - Toggle bus log");
                WriteInfo("  6   - Toggle simulation log");
                WriteInfo("  7   - Toggle XCP log");
                WriteInfo("  8   - Toggle event tracing");
                
                WriteNewLine();
                
                WriteInfo("  9   - Toggle cyclic simulation time");
                
                WriteNewLine();
            }
        }

        /// <summary>
        /// The end point is read before taking the lock, so a missing access object throws without
        /// holding it. The simulation time is queried live, while state and elapsed time come from
        /// the cached fields.
        /// </summary>
        private void Info()
        {
            var endPoint = VeosAccess.EndPoint;
            lock (LockConsole)
            {
                WriteInfoParagraph("Connected VEOS Simulator:");
                WriteInfoMessage($"IpAddress:        {endPoint.IpAddress}");
                WriteInfoMessage($"HostName:         {endPoint.HostName}");
                WriteInfoMessage($"Version:          {endPoint.Version}");
                WriteInfoMessage($"InstallationPath: {endPoint.InstallationPath}");

                WriteInfoParagraph("Simulation Information:");
                WriteInfoMessage($"State:            {state}");
                WriteInfoMessage($"SimulationTime:   {VeosAccess.Simulation.SimulationSettings.CurrentTime}");
                WriteInfoMessage($"ElapsedTime:      {elapsedRealTimeSinceSimulationStart}");

                WriteNewLine();
            }
        }

        /// <summary>
        /// Each value is read from the settings as it is printed. Every setter below calls this
        /// afterwards to show the result.
        /// </summary>
        private void PrintConfig()
        {
            lock (LockConsole)
            {
                WriteInfoParagraph("Simulation Configuration:");

                WriteInfoMessage($"Pause time:          {Settings.PauseTime}");
                WriteInfoMessage($"Stop time:           {Settings.StopTime}");
                WriteInfoMessage($"Step time:           {Settings.StepTime}");
                WriteInfoMessage($"Acceleration factor: {Settings.AccelerationFactor}");
                WriteInfoMessage($"Bus log:             {Settings.IsBusLoggingEnabled}");
                WriteInfoMessage($"Simulation log:      {Settings.IsSimulationLoggingEnabled}");
                WriteInfoMessage($"XCP log:             {Settings.IsXcpLoggingEnabled}");
                WriteInfoMessage($"Event tracing:       {Settings.IsEventTracingEnabled}");

                WriteNewLine();
            }
        }

        /// <summary>
        /// Repeats the prompt until the text parses or the user enters nothing. Any exception from
        /// SimulationTime.FromString counts as invalid input. Returns null on cancel, after
        /// ReadLine has already printed the warning.
        /// </summary>
        private static SimulationTime? ReadSimulationTime(string name)
        {
            while (true)
            {
                WriteInfoParagraph("Modify " + name + " time (leave empty for cancel):");

                var input = ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    return null;
                }

                SimulationTime simulationTime;
                try
                {
                    simulationTime = SimulationTime.FromString(input);
                }
                catch
                {
                    WriteErrorParagraph("Invalid " + name + " time.");
                    continue;
                }

                return simulationTime;
            }
        }

        /// <summary>
        /// A null result means the user canceled, and the setting is left untouched. Stop and step
        /// times follow the same pattern.
        /// </summary>
        private void ModifyPauseTime()
        {
            var simulationTime = ReadSimulationTime("pause");
            if (simulationTime == null)
            {
                return;
            }

            Settings.SetPauseTime(simulationTime.Value);
            PrintConfig();
        }

        private void ModifyStopTime()
        {
            var simulationTime = ReadSimulationTime("stop");
            if (simulationTime == null)
            {
                return;
            }

            Settings.SetStopTime(simulationTime.Value);
            PrintConfig();
        }

        private void ModifyStepTime()
        {
            var simulationTime = ReadSimulationTime("step");
            if (simulationTime == null)
            {
                return;
            }

            Settings.SetStepTime(simulationTime.Value);
            PrintConfig();
        }

        /// <summary>
        /// The same retry loop as ReadSimulationTime, parsing with Factor.FromString instead.
        /// </summary>
        private static Factor? ReadFactor(string name)
        {
            while (true)
            {
                WriteInfoParagraph("Modify " + name + " factor (leave empty for cancel):");

                var input = ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    return null;
                }

                Factor factor;
                try
                {
                    factor = Factor.FromString(input);
                }
                catch
                {
                    WriteErrorParagraph("Invalid " + name + " factor.");
                    continue;
                }

                return factor;
            }
        }

        /// <summary>
        /// Switches between Factor.MaxValue and lastRealTimeFactor. At the maximum it goes back to
        /// the remembered factor, which is Factor.One if none was set. Otherwise it goes to the
        /// maximum. The remembered factor is not changed here.
        /// </summary>
        private void ToggleAccelerationFactor()
        {
            var newFactor = Settings.AccelerationFactor.IsMaxValue ? lastRealTimeFactor : Factor.MaxValue;

            Settings.SetAccelerationFactor(newFactor);
            PrintConfig();
        }

        private void ModifyAccelerationFactor()
        {
            var factor = ReadFactor("acceleration");
            if (factor == null)
            {
                return;
            }

            // Only a non-maximum factor is remembered, so Ctrl+4 never toggles from the maximum
            // back to the maximum.
            if (!factor.Value.IsMaxValue)
            {
                lastRealTimeFactor = factor.Value;
            }

            Settings.SetAccelerationFactor(factor.Value);
            PrintConfig();
        }
        
        /// <summary>
        /// Each toggle reads the current flag, writes its negation to the settings, then prints the
        /// configuration.
        /// </summary>
        private void ToggleBusLog()
        {
            Settings.SetIsBusLoggingEnabled(!Settings.IsBusLoggingEnabled);
            PrintConfig();
        }

        private void ToggleSimLog()
        {
            Settings.SetIsSimulationLoggingEnabled(!Settings.IsSimulationLoggingEnabled);
            PrintConfig();
        }

        private void ToggleXcpLog()
        {
            Settings.SetIsXcpLoggingEnabled(!Settings.IsXcpLoggingEnabled);
            PrintConfig();
        }

        private void ToggleEventTracing()
        {
            Settings.SetIsEventTracingEnabled(!Settings.IsEventTracingEnabled);
            PrintConfig();
        }

        /// <summary>
        /// Only changes a local flag and sends nothing to the simulator. The timer keeps its
        /// schedule and just prints or stays silent.
        /// </summary>
        private void ToggleCyclicSimulationTime()
        {
            enableTimer = !enableTimer;
            var message = enableTimer ? "Cyclic simulation time enabled." : "Cyclic simulation time disabled.";
            WriteInfoParagraph(message);
        }

        /// <summary>
        /// When no executable is known, e.g. before any load or after the connection dropped, only
        /// a short note is printed.
        /// </summary>
        private void ExecutableApplication()
        {
            if (currentExecutable == null)
            {
                WriteInfoParagraph("No OSA file loaded.");
                return;
            }

            lock (LockConsole)
            {
                WriteInfoParagraph("Loaded OSA file:");
                WriteInfoMessage("Name:      " + currentExecutable.Name);
                WriteInfoMessage("FilePath:  " + currentExecutable.FilePath);

                WriteInfoParagraph("Loaded processes:");
                foreach (var process in currentExecutable.ApplicationProcesses)
                {
                    WriteInfoMessage($"  - {process.Kind} {process.NormalizedName} (PID: {process.ApplicationId})");
                }

                WriteNewLine();
            }
        }

        #endregion

        #region Simulation Control

        /// <summary>
        /// AutomaticReconnect pairs with the ConnectionLost and ConnectionReestablished handlers
        /// below. The result seeds the cached executable, state and elapsed time. A simulation that
        /// is already Running starts the timer here, since no state change will announce it.
        /// </summary>
        private void Connect()
        {
            var connectionSettings = new ConnectSettings
            {
                AutomaticReconnect = true,
                ReceivePeriodicSimulationTime = true
            };

            var connectResult = VeosAccess.Connect(connectionSettings);
            currentExecutable = connectResult.ExecutableApplication;

            state = connectResult.State;
            elapsedRealTimeSinceSimulationStart = connectResult.ElapsedRealTimeSinceSimulationStart;

            if (connectResult.ExecutableApplication != null)
            {
                lastOsaPath = connectResult.ExecutableApplication.FilePath;
            }

            if (state == SimulationState.Running)
            {
                StartTimer();
            }
        }

        /// <summary>
        /// Prompts for a path, removes surrounding quotes and spaces, and hands it to PreLoad.
        /// currentExecutable and lastOsaPath are updated by the PreLoaded state event, not here.
        /// </summary>
        private void Load()
        {
            WriteInfoParagraph("Enter path to OSA file to load (leave empty for cancel):");

            var input = ReadLine();
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            input = input.Trim('"', ' ');
            Simulation.PreLoad(input);
        }

        /// <summary>
        /// Falls back to the prompt in Load when no path is remembered.
        /// </summary>
        private void Reload()
        {
            var osaPath = lastOsaPath;
            if (string.IsNullOrWhiteSpace(osaPath))
            {
                Load();
                return;
            }

            Simulation.PreLoad(osaPath);
        }

        /// <summary>
        /// In the Uninitialized state the path step is skipped and Simulation.Load is called
        /// directly. In every other state a path is pre-loaded first: prompted for here, remembered
        /// in ReloadAndStop.
        /// </summary>
        private void LoadAndStop()
        {
            if (state != SimulationState.Uninitialized)
            {
                Load();
            }

            Simulation.Load();
        }

        private void ReloadAndStop()
        {
            if (state != SimulationState.Uninitialized)
            {
                Reload();
            }

            Simulation.Load();
        }

        /// <summary>
        /// Runs the whole load sequence, then starts. An exception while loading ends the call
        /// before Start is reached.
        /// </summary>
        private void LoadAndStart()
        {
            LoadAndStop();
            Simulation.Start();
        }

        private void ReloadAndStart()
        {
            ReloadAndStop();
            Simulation.Start();
        }

        /// <summary>
        /// Unload, Start, Stop, Pause and Step pass straight to the simulation. Their exceptions
        /// are caught and printed by the key loop.
        /// </summary>
        private void Unload()
        {
            Simulation.Unload();
        }

        private void Start()
        {
            Simulation.Start();
        }

        private void Stop()
        {
            Simulation.Stop();
        }

        private void Pause()
        {
            Simulation.Pause();
        }

        private void Step()
        {
            Simulation.Step();
        }

        #endregion

        #region Events

        /// <summary>
        /// Besides Connect, these handlers are the only code that writes state and
        /// currentExecutable.
        /// </summary>
        private void ConnectEvents()
        {
            VeosAccess.ConnectionLost += OnConnectionLost;
            VeosAccess.ConnectionReestablished += OnConnectionReestablished;

            Simulation.StateChanged += OnStateChanged;
            Settings.SimulationSettingChanged += OnSimulationSettingChanged;
        }

        /// <summary>
        /// Drops the cached executable and marks the state Unknown, so F4 reports nothing loaded
        /// until the connection returns. lastOsaPath is kept.
        /// </summary>
        private void OnConnectionLost(object? sender, ConnectionLostEventArgs e)
        {
            currentExecutable = null;
            state = SimulationState.Unknown;

            StopTimer();

            WriteEvent(e.ToString());
        }

        /// <summary>
        /// Restores the executable and state from the event and restarts the timer if the
        /// simulation is running. The elapsed time is not updated here.
        /// </summary>
        private void OnConnectionReestablished(object? sender, ConnectionReestablishedEventArgs e)
        {
            currentExecutable = e.ExecutableApplication;
            state = e.State;
            if (e.State == SimulationState.Running)
            {
                StartTimer();
            }

            WriteEvent(e.ToString());
        }

        /// <summary>
        /// Only AllFilesUnloaded clears the executable and only PreLoaded replaces it; other events
        /// keep it. The PreLoaded branch casts the arguments to PreLoadedEventArgs, so that event
        /// must arrive with that type. Any state other than Running stops the timer.
        /// </summary>
        private void OnStateChanged(object? sender, SimulationStateEventArgs e)
        {
            state = e.State;
            
            currentExecutable = e.Event switch
            {
                SimulationEvent.AllFilesUnloaded => null,
                SimulationEvent.PreLoaded => ((PreLoadedEventArgs)e).ExecutableApplication,
                _ => currentExecutable
            };

            if (currentExecutable != null)
            {
                lastOsaPath = currentExecutable.FilePath;
            }

            if (e.ElapsedRealTimeSinceSimulationStart.HasValue)
            {
                elapsedRealTimeSinceSimulationStart = e.ElapsedRealTimeSinceSimulationStart.Value;
            }

            if (e.State == SimulationState.Running)
            {
                StartTimer();
            }
            else
            {
                StopTimer();
            }

            WriteEvent($"{e.Event} at {e.SimulationTime}");
        }

        private void OnSimulationSettingChanged(object? sender, SimulationSettingEventArgs e)
        {
            // Only a non-maximum acceleration factor is remembered. The property pattern reads
            // AccelerationFactor.IsMaxValue on the event arguments.
            if (e.SimulationSetting == SimulationSetting.AccelerationFactor
                && e is { AccelerationFactor.IsMaxValue: false })
            {
                lastRealTimeFactor = e.AccelerationFactor;
            }

            WriteEvent(e.ToString());
        }

        #endregion

        #region Timer

        /// <summary>
        /// Does nothing if a timer already exists. The first tick comes after 1000 ms and then
        /// every 1000 ms on a thread-pool thread, which is why all output takes LockConsole.
        /// </summary>
        private void StartTimer()
        {
            if (timer != null)
            {
                return;
            }

            timer = new Timer(OnTimerTick, null, 1000, 1000);
        }

        /// <summary>
        /// Does nothing when no timer exists. Clearing the field lets the next StartTimer create a
        /// fresh timer.
        /// </summary>
        private void StopTimer()
        {
            if (timer == null)
            {
                return;
            }

            timer.Dispose();
            timer = null;
        }

        /// <summary>
        /// Prints the cached state together with the simulation time queried at the moment of the
        /// tick.
        /// </summary>
        private void OnTimerTick(object? o)
        {
            if (!enableTimer)
            {
                return;
            }

            WriteEvent($"{state} at {Simulation.SimulationSettings.CurrentTime}");
        }

        #endregion

        #region Output

        private static void WriteTrace(string message)
        {
            WriteLine(message, ConsoleColor.DarkGray);
        }

        /// <summary>
        /// Green is used for headings and help lines; WriteInfoMessage prints body lines in gray.
        /// </summary>
        private static void WriteInfo(string message)
        {
            WriteLine(message, ConsoleColor.Green);
        }

        private static void WriteInfoMessage(string message)
        {
            WriteLine(message, ConsoleColor.Gray);
        }

        /// <summary>
        /// Each paragraph helper surrounds one line with blank lines. Because WriteNewLine
        /// collapses repeats, two paragraphs in a row are separated by one blank line, not two.
        /// </summary>
        private static void WriteInfoParagraph(string message)
        {
            lock (LockConsole)
            {
                WriteNewLine();
                WriteInfo(message);
                WriteNewLine();
            }
        }

        private static void WriteWarning(string message)
        {
            WriteLine(message, ConsoleColor.DarkYellow);
        }

        private static void WriteWarningParagraph(string message)
        {
            lock (LockConsole)
            {
                WriteNewLine();
                WriteWarning(message);
                WriteNewLine();
            }
        }

        private static void WriteError(string message)
        {
            WriteLine(message, ConsoleColor.DarkRed);
        }

        private static void WriteErrorParagraph(string message)
        {
            lock (LockConsole)
            {
                WriteNewLine();
                WriteError(message);
                WriteNewLine();
            }
        }

        /// <summary>
        /// Simulator events and timer ticks print in blue as a paragraph of their own.
        /// </summary>
        private static void WriteEvent(string message)
        {
            lock (LockConsole)
            {
                WriteNewLine();
                WriteLine(message, ConsoleColor.Blue);
                WriteNewLine();
            }
        }

        /// <summary>
        /// Holds the lock while waiting for input, so message and timer output waits until the user
        /// finishes typing. Null, empty or whitespace input counts as cancel. The flag is set
        /// because the user's Enter already left an empty line, so the warning paragraph adds no
        /// second blank line above it.
        /// </summary>
        private static string? ReadLine()
        {
            lock (LockConsole)
            {
                var input = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(input))
                {
                    isLastLineNewLine = true;

                    WriteWarningParagraph("Canceled.");

                    return null;
                }

                return input;
            }
        }

        /// <summary>
        /// The color is reset after each line, so later output and the user's typing use the
        /// default colors.
        /// </summary>
        private static void WriteLine(string message, ConsoleColor consoleColor)
        {
            lock (LockConsole)
            {
                Console.ForegroundColor = consoleColor;
                Console.WriteLine(message);
                Console.ResetColor();

                isLastLineNewLine = false;
            }
        }

        private static void WriteNewLine()
        {
            lock (LockConsole)
            {
                if (!isLastLineNewLine)
                {
                    Console.WriteLine();
                    isLastLineNewLine = true;
                }
            }
        }

        #endregion
    }
}
