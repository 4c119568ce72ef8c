// Stand-in for the platform's access API (its client): talks JSON lines over TCP to the stand-in
// simulator in ../Simulator, and starts one when none answers at a loopback address.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using torneTec.Common.ProductApis.VeosSimulationAccess.Exceptions;
using torneTec.Common.ProductApis.VeosSimulationAccess.Messages;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;

namespace torneTec.Common.ProductApis.VeosSimulationAccess
{
    internal enum PacketKind
    {
        Reply,
        Request,
        State,
        Setting,
        Message,
        Time,
    }

    /// <summary>
    /// One line of the protocol: a request, its reply, or something the simulator pushes.
    /// </summary>
    internal sealed class Packet
    {
        public PacketKind Kind { get; set; }

        public int Id { get; set; }

        public string? Op { get; set; }

        public string? Arg { get; set; }

        public string? Error { get; set; }

        public bool Changed { get; set; }

        public SimulationEvent Event { get; set; }

        public SimulationState State { get; set; }

        public long Time { get; set; }

        public TimeSpan? Elapsed { get; set; }

        public SimulationSetting Setting { get; set; }

        public ExecutableApplication? Application { get; set; }

        public SettingsData? Settings { get; set; }

        public Message? Message { get; set; }

        public ConnectResult? Result { get; set; }
    }

    /// <summary>
    /// The simulation settings as they travel; the names are those of <see cref="SimulationSetting"/>.
    /// </summary>
    internal sealed record SettingsData
    {
        public long PauseTime { get; set; } = long.MaxValue;

        public long StopTime { get; set; } = long.MaxValue;

        public long StepTime { get; set; } = 1_000_000_000L;

        public string AccelerationFactor { get; set; } = Factor.One.ToString();

        public bool BusLogging { get; set; }

        public bool SimulationLogging { get; set; }

        public bool XcpLogging { get; set; }

        public bool EventTracing { get; set; }
    }

    internal sealed class ConnectResult : IConnectResult
    {
        public SimulationState State { get; set; }

        public TimeSpan ElapsedRealTimeSinceSimulationStart { get; set; }

        public ExecutableApplication? Application { get; set; }

        public IReadOnlyList<ServerFile> Files { get; set; } = [];

        public SettingsData Settings { get; set; } = new();

        public long Time { get; set; }

        public string HostName { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string InstallationPath { get; set; } = string.Empty;

        IExecutableApplication? IConnectResult.ExecutableApplication => Application;

        public IVeosEndPoint ToEndPoint(IPAddress address) =>
            new VeosEndPoint(address, HostName, System.Version.Parse(Version), InstallationPath);
    }

    internal static class Protocol
    {
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

        private static readonly JsonSerializerOptions Json = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// The simulator's port, read by both sides; its FTP server listens on the next one.
        /// </summary>
        public static int Port =>
            int.TryParse(Environment.GetEnvironmentVariable("VEOS_SIM_PORT"), out var port) ? port : 20880;

        public static string Write(Packet packet) => JsonSerializer.Serialize(packet, Json);

        public static T Read<T>(ReadOnlySpan<byte> json) => JsonSerializer.Deserialize<T>(json, Json)!;

        public static Packet Read(string line) => JsonSerializer.Deserialize<Packet>(line, Json)!;

        /// <summary>
        /// The time left until the deadline (none left: zero), at most <paramref name="limit"/>.
        /// </summary>
        public static TimeSpan Remaining(DateTime? deadline, TimeSpan? limit = null)
        {
            var remaining = deadline.HasValue ? deadline.Value - DateTime.UtcNow : TimeSpan.MaxValue;
            remaining = remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            remaining = limit < remaining ? limit.Value : remaining;
            return remaining > TimeSpan.FromMilliseconds(int.MaxValue) ? Timeout.InfiniteTimeSpan : remaining;
        }

        /// <summary>
        /// Starts the stand-in simulator (this assembly) in the background for the address, in a
        /// session of its own so that the terminal's signals to the client do not reach it.
        /// </summary>
        public static void StartSimulator(IPAddress address)
        {
            var assembly = typeof(Protocol).Assembly.Location;
            var startInfo = new ProcessStartInfo("setsid")
            {
                ArgumentList = { "dotnet", assembly, address.ToString() },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process.Start(startInfo);
        }
    }

    /// <summary>
    /// One TCP connection to a simulator; a thread reads it, completes the replies and hands on
    /// what is pushed.
    /// </summary>
    internal sealed class Connection : IDisposable
    {
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Packet>> pending = new();
        private readonly TcpClient tcpClient;
        private readonly StreamWriter writer;
        private volatile bool closed;
        private int lastId;

        private Connection(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;
            writer = new StreamWriter(tcpClient.GetStream()) { AutoFlush = true };
        }

        public static Connection? TryOpen(IPAddress address, TimeSpan timeout)
        {
            var tcpClient = new TcpClient(address.AddressFamily);
            try
            {
                if (tcpClient.ConnectAsync(address, Protocol.Port).Wait(timeout))
                {
                    return new Connection(tcpClient);
                }
            }
            catch (AggregateException)
            {
                // nothing answers there
            }

            tcpClient.Dispose();
            return null;
        }

        public void Listen(Action<Packet> onPush, Action onClosed)
        {
            new Thread(() =>
            {
                try
                {
                    using var reader = new StreamReader(tcpClient.GetStream());
                    while (reader.ReadLine() is { } line)
                    {
                        var packet = Protocol.Read(line);
                        if (packet.Kind != PacketKind.Reply)
                        {
                            onPush(packet);
                        }
                        else if (pending.TryRemove(packet.Id, out var reply))
                        {
                            reply.TrySetResult(packet);
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                {
                    // the connection ended
                }

                closed = true;
                foreach (var id in pending.Keys)
                {
                    FailPending(id);
                }

                onClosed();
            }) { IsBackground = true }.Start();
        }

        public Packet Call(string op, string? arg, DateTime? deadline)
        {
            var id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            try
            {
                lock (writer)
                {
                    writer.WriteLine(Protocol.Write(new Packet { Kind = PacketKind.Request, Id = id, Op = op, Arg = arg }));
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                FailPending(id);
            }

            if (closed)
            {
                FailPending(id);
            }

            if (!reply.Task.Wait(Protocol.Remaining(deadline)))
            {
                pending.TryRemove(id, out _);
                throw new VeosAccessException($"Deadline reached while waiting for VEOS Simulator to {op}.");
            }

            return reply.Task.Result.Error is { } error ? throw new VeosAccessException(error) : reply.Task.Result;
        }

        public void Dispose() => tcpClient.Dispose();

        private void FailPending(int id)
        {
            if (pending.TryRemove(id, out var reply))
            {
                reply.TrySetResult(new Packet { Error = "The connection to VEOS Simulator is lost." });
            }
        }
    }

    public sealed class VeosAccessFactory : IVeosAccessFactory
    {
        public static VeosAccessFactory Instance { get; } = new();

        public Severity MinimalSeverity { get; set; } = Severity.ApiError;

        public event EventHandler<MessageEventArgs>? Message;

        public IVeosAccess CreateVeosAccess(IPAddress address) => new VeosAccess(this, address);

        public void Shutdown(IPAddress address, bool force, CallOptions? callOptions = null)
        {
            using var connection = Connection.TryOpen(address, Protocol.Remaining(callOptions?.Deadline, Protocol.ConnectTimeout))
                                   ?? throw new VeosAccessException($"No VEOS Simulator answers at {address}.");
            connection.Listen(packet => Raise(packet.Message), () => { });
            connection.Call("Shutdown", force.ToString(), callOptions?.Deadline);
        }

        /// <summary>
        /// Probes 127.0.0.1 to 127.0.0.254 at the simulator port, one after the other, until the
        /// deadline.
        /// </summary>
        public ScanResult ScanForVeosEndPoints(CallOptions? callOptions = null)
        {
            var endPoints = new List<IVeosEndPoint>();
            for (var host = 1; host < 255 && Protocol.Remaining(callOptions?.Deadline) != TimeSpan.Zero; host++)
            {
                var address = new IPAddress(new byte[] { 127, 0, 0, (byte)host });
                using var connection = Connection.TryOpen(address, Protocol.Remaining(callOptions?.Deadline, Protocol.ConnectTimeout));
                if (connection == null)
                {
                    continue;
                }

                connection.Listen(_ => { }, () => { });
                var deadline = DateTime.UtcNow + Protocol.Remaining(callOptions?.Deadline, Protocol.ConnectTimeout);
                endPoints.Add(connection.Call("Connect", null, deadline).Result!.ToEndPoint(address));
            }

            return new ScanResult(endPoints);
        }

        internal void Raise(Message? message)
        {
            if (message != null && message.Severity >= MinimalSeverity)
            {
                Message?.Invoke(this, new MessageEventArgs(message));
            }
        }

        internal void Report(string text) => Raise(new Message { Severity = Severity.ApiError, MessageText = text });
    }

    internal sealed class VeosAccess : IVeosAccess
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);

        private readonly IPAddress address;
        private readonly VeosAccessFactory factory;
        private readonly RemoteSimulation simulation;
        private Connection? connection;
        private ConnectSettings connectSettings = new();
        private volatile bool disposed;

        public VeosAccess(VeosAccessFactory factory, IPAddress address)
        {
            this.factory = factory;
            this.address = address;
            simulation = new RemoteSimulation(this);
            EndPoint = new VeosEndPoint(address, string.Empty, new Version(), string.Empty);
        }

        public event EventHandler<ConnectionLostEventArgs>? ConnectionLost;

        public event EventHandler<ConnectionReestablishedEventArgs>? ConnectionReestablished;

        public IVeosEndPoint EndPoint { get; private set; }

        public ISimulation Simulation => simulation;

        public IConnectResult Connect(CallOptions callOptions) => Connect(new ConnectSettings(), callOptions.Deadline);

        public IConnectResult Connect(ConnectSettings connectSettings) => Connect(connectSettings, null);

        public void Dispose()
        {
            disposed = true;
            connection?.Dispose();
        }

        internal Packet Call(string op, string? arg, CallOptions? callOptions) =>
            (connection ?? throw new VeosAccessException("Not connected to VEOS Simulator."))
            .Call(op, arg, callOptions?.Deadline);

        private IConnectResult Connect(ConnectSettings settings, DateTime? deadline)
        {
            connectSettings = settings;
            if (Protocol.Remaining(deadline) == TimeSpan.Zero)
            {
                throw new VeosAccessException($"Deadline reached before connecting to VEOS Simulator at {address}.");
            }

            var opened = Connection.TryOpen(address, Protocol.Remaining(deadline, Protocol.ConnectTimeout));
            if (opened == null && IPAddress.IsLoopback(address))
            {
                factory.Report($"No VEOS Simulator answers at {address}; starting one.");
                Protocol.StartSimulator(address);
                var startDeadline = DateTime.UtcNow + Protocol.Remaining(deadline, StartTimeout);
                while (opened == null && DateTime.UtcNow < startDeadline)
                {
                    Thread.Sleep(200);
                    opened = Connection.TryOpen(address, Protocol.Remaining(startDeadline));
                }
            }

            return Attach(opened ?? throw new VeosAccessException($"No VEOS Simulator answers at {address}."), deadline);
        }

        private ConnectResult Attach(Connection opened, DateTime? deadline)
        {
            connection = opened;
            opened.Listen(OnPush, () => OnClosed(opened));
            var result = opened.Call("Connect", connectSettings.ReceivePeriodicSimulationTime.ToString(), deadline).Result!;
            EndPoint = result.ToEndPoint(address);
            simulation.Settings.Update(result, connectSettings.ReceivePeriodicSimulationTime);
            factory.Report($"Connected to VEOS Simulator {EndPoint.Version} at {address}.");
            return result;
        }

        private void OnPush(Packet packet)
        {
            switch (packet.Kind)
            {
                case PacketKind.Message:
                    factory.Raise(packet.Message);
                    break;
                case PacketKind.State:
                    simulation.OnState(packet);
                    break;
                case PacketKind.Setting:
                    simulation.Settings.OnSetting(packet);
                    break;
                case PacketKind.Time:
                    simulation.Settings.OnTime(packet);
                    break;
            }
        }

        /// <summary>
        /// Runs on the ended connection's thread, which then tries to reconnect if asked to.
        /// </summary>
        private void OnClosed(Connection closed)
        {
            if (disposed || closed != connection)
            {
                return;
            }

            ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(address));
            while (connectSettings.AutomaticReconnect && !disposed)
            {
                Thread.Sleep(1000);
                var opened = Connection.TryOpen(address, Protocol.ConnectTimeout);
                try
                {
                    if (opened != null)
                    {
                        var result = Attach(opened, DateTime.UtcNow + StartTimeout);
                        ConnectionReestablished?.Invoke(this, new ConnectionReestablishedEventArgs(address, result));
                        return;
                    }
                }
                catch (VeosAccessException)
                {
                    opened?.Dispose();
                }
            }
        }
    }
}

namespace torneTec.Common.ProductApis.VeosSimulationAccess.Simulation
{
    internal sealed class RemoteSimulation(VeosAccess access) : ISimulation
    {
        public event EventHandler<SimulationStateEventArgs>? StateChanged;
        public event EventHandler<PreLoadedEventArgs>? PreLoaded;
        public event EventHandler<SimulationStateEventArgs>? Loaded;
        public event EventHandler<SimulationStateEventArgs>? Started;
        public event EventHandler<SimulationStateEventArgs>? Continued;
        public event EventHandler<SimulationStateEventArgs>? Paused;
        public event EventHandler<SimulationStateEventArgs>? Stopped;
        public event EventHandler<SimulationStateEventArgs>? Terminated;
        public event EventHandler<SimulationStateEventArgs>? Unloaded;

        public ISimulationSettings SimulationSettings => Settings;

        internal RemoteSimulationSettings Settings { get; } = new(access);

        public ControlResult PreLoad(string osaFilePath, CallOptions? callOptions = null) =>
            Control(nameof(PreLoad), Path.GetFullPath(osaFilePath), callOptions);

        public ControlResult Load(CallOptions? callOptions = null) => Control(nameof(Load), null, callOptions);

        public ControlResult Start(CallOptions? callOptions = null) => Control(nameof(Start), null, callOptions);

        public ControlResult Pause(CallOptions? callOptions = null) => Control(nameof(Pause), null, callOptions);

        public ControlResult Step(CallOptions? callOptions = null) => Control(nameof(Step), null, callOptions);

        public ControlResult Stop(CallOptions? callOptions = null) => Control(nameof(Stop), null, callOptions);

        public ControlResult Unload(CallOptions? callOptions = null) => Control(nameof(Unload), null, callOptions);

        internal void OnState(Packet packet)
        {
            Settings.OnTime(packet);
            var time = new SimulationTime(packet.Time);
            if (packet.Event == SimulationEvent.PreLoaded)
            {
                var preLoaded = new PreLoadedEventArgs(packet.State, time, packet.Application!);
                StateChanged?.Invoke(this, preLoaded);
                PreLoaded?.Invoke(this, preLoaded);
                return;
            }

            var args = new SimulationStateEventArgs(packet.Event, packet.State, time, packet.Elapsed);
            StateChanged?.Invoke(this, args);
            var handler = packet.Event switch
            {
                SimulationEvent.Loaded => Loaded,
                SimulationEvent.Started => Started,
                SimulationEvent.Continued => Continued,
                SimulationEvent.Paused => Paused,
                SimulationEvent.Stopped => Stopped,
                SimulationEvent.Terminated => Terminated,
                _ => Unloaded,
            };
            handler?.Invoke(this, args);
        }

        private ControlResult Control(string op, string? arg, CallOptions? callOptions) =>
            new(access.Call(op, arg, callOptions).Changed);
    }

    /// <summary>
    /// Holds the settings as the simulator last reported them; only the setters and CurrentTime
    /// (without periodic time) call the simulator.
    /// </summary>
    internal sealed class RemoteSimulationSettings(VeosAccess access) : ISimulationSettings
    {
        private SettingsData data = new();
        private bool isTimePushed;
        private long time;

        public event EventHandler<SimulationSettingEventArgs>? SimulationSettingChanged;

        public SimulationTime CurrentTime => new(isTimePushed ? time : access.Call("Time", null, null).Time);

        public SimulationTime PauseTime => new(data.PauseTime);

        public SimulationTime StopTime => new(data.StopTime);

        public SimulationTime StepTime => new(data.StepTime);

        public Factor AccelerationFactor => Factor.FromString(data.AccelerationFactor);

        public bool IsBusLoggingEnabled => data.BusLogging;

        public bool IsSimulationLoggingEnabled => data.SimulationLogging;

        public bool IsXcpLoggingEnabled => data.XcpLogging;

        public bool IsEventTracingEnabled => data.EventTracing;

        public void SetPauseTime(SimulationTime time, CallOptions? callOptions = null) =>
            Set(SimulationSetting.PauseTime, time.ToString(), callOptions);

        public void SetStopTime(SimulationTime time, CallOptions? callOptions = null) =>
            Set(SimulationSetting.StopTime, time.ToString(), callOptions);

        public void SetStepTime(SimulationTime time, CallOptions? callOptions = null) =>
            Set(SimulationSetting.StepTime, time.ToString(), callOptions);

        public void SetAccelerationFactor(Factor factor, CallOptions? callOptions = null) =>
            Set(SimulationSetting.AccelerationFactor, factor.ToString(), callOptions);

        public void SetIsBusLoggingEnabled(bool enabled, CallOptions? callOptions = null) =>
            Set(SimulationSetting.BusLogging, enabled.ToString(), callOptions);

        public void SetIsSimulationLoggingEnabled(bool enabled, CallOptions? callOptions = null) =>
            Set(SimulationSetting.SimulationLogging, enabled.ToString(), callOptions);

        public void SetIsXcpLoggingEnabled(bool enabled, CallOptions? callOptions = null) =>
            Set(SimulationSetting.XcpLogging, enabled.ToString(), callOptions);

        public void SetIsEventTracingEnabled(bool enabled, CallOptions? callOptions = null) =>
            Set(SimulationSetting.EventTracing, enabled.ToString(), callOptions);

        internal void Update(ConnectResult result, bool isTimePushed)
        {
            data = result.Settings;
            time = result.Time;
            this.isTimePushed = isTimePushed;
        }

        internal void OnSetting(Packet packet)
        {
            data = packet.Settings!;
            SimulationSettingChanged?.Invoke(this,
                new SimulationSettingEventArgs(packet.Setting, packet.Arg!, AccelerationFactor));
        }

        internal void OnTime(Packet packet) => time = packet.Time;

        private void Set(SimulationSetting setting, string value, CallOptions? callOptions) =>
            data = access.Call("Set", setting + "=" + value, callOptions).Settings!;
    }
}
