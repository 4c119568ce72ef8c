// Stand-in for the platform's access API (its types): only the members the console calls. The
// client in Client.cs talks over TCP to the stand-in simulator in ../Simulator.
using System.Globalization;
using System.Net;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using torneTec.Common.ProductApis.VeosSimulationAccess.Messages;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;

namespace torneTec.Common.ProductApis.VeosSimulationAccess
{
    public interface IVeosAccessFactory
    {
        /// <summary>
        /// Messages of a lower severity are not raised.
        /// </summary>
        Severity MinimalSeverity { get; set; }

        event EventHandler<MessageEventArgs>? Message;

        IVeosAccess CreateVeosAccess(IPAddress address);

        void Shutdown(IPAddress address, bool force, CallOptions? callOptions = null);

        ScanResult ScanForVeosEndPoints(CallOptions? callOptions = null);
    }

    public interface IVeosAccess : IDisposable
    {
        IVeosEndPoint EndPoint { get; }

        ISimulation Simulation { get; }

        event EventHandler<ConnectionLostEventArgs>? ConnectionLost;

        event EventHandler<ConnectionReestablishedEventArgs>? ConnectionReestablished;

        IConnectResult Connect(CallOptions callOptions);

        IConnectResult Connect(ConnectSettings connectSettings);
    }

    public interface IVeosEndPoint
    {
        IPAddress IpAddress { get; }

        string HostName { get; }

        Version Version { get; }

        string InstallationPath { get; }
    }

    public interface IConnectResult
    {
        SimulationState State { get; }

        TimeSpan ElapsedRealTimeSinceSimulationStart { get; }

        IExecutableApplication? ExecutableApplication { get; }

        IReadOnlyList<ServerFile> Files { get; }
    }

    public sealed class CallOptions
    {
        /// <summary>
        /// UTC time after which a call or wait fails; null waits without limit.
        /// </summary>
        public DateTime? Deadline { get; set; }
    }

    public sealed class ConnectSettings
    {
        /// <summary>
        /// Reconnects when the connection is lost, without starting a simulator.
        /// </summary>
        public bool AutomaticReconnect { get; set; }

        /// <summary>
        /// The simulator then pushes the simulation time while running, and CurrentTime reads it
        /// without a call.
        /// </summary>
        public bool ReceivePeriodicSimulationTime { get; set; }
    }

    /// <summary>
    /// A file in the simulator's log folder, served over FTP.
    /// </summary>
    public sealed class ServerFile
    {
        public string FullServerFilePath { get; set; } = string.Empty;

        public string RelativeServerFilePath { get; set; } = string.Empty;

        public int Port { get; set; }
    }

    public sealed class ScanResult(IReadOnlyList<IVeosEndPoint> endPoints)
    {
        public IReadOnlyList<IVeosEndPoint> EndPoints { get; } = endPoints;
    }

    public sealed record VeosEndPoint(IPAddress IpAddress, string HostName, Version Version, string InstallationPath)
        : IVeosEndPoint;

    public sealed class ConnectionLostEventArgs(IPAddress address) : EventArgs
    {
        public override string ToString() => $"Connection to VEOS Simulator at {address} lost.";
    }

    public sealed class ConnectionReestablishedEventArgs(IPAddress address, IConnectResult result) : EventArgs
    {
        public SimulationState State => result.State;

        public IExecutableApplication? ExecutableApplication => result.ExecutableApplication;

        public override string ToString() =>
            $"Connection to VEOS Simulator at {address} re-established. State: {State}.";
    }
}

namespace torneTec.Common.ProductApis.VeosSimulationAccess.Exceptions
{
    public class VeosAccessException(string message) : Exception(message);
}

namespace torneTec.Common.ProductApis.VeosSimulationAccess.Messages
{
    /// <summary>
    /// In rising order; ApiError is what the access API itself reports.
    /// </summary>
    public enum Severity
    {
        ApiError,
        Information,
        Warning,
        Error,
    }

    public interface IMessage
    {
        Severity Severity { get; }

        string MessageText { get; }

        IEnumerable<IMessage> Children { get; }
    }

    internal sealed class Message : IMessage
    {
        public Severity Severity { get; set; }

        public string MessageText { get; set; } = string.Empty;

        [JsonPropertyName("Children")]
        public List<Message> ChildMessages { get; set; } = new();

        IEnumerable<IMessage> IMessage.Children => ChildMessages;
    }

    public sealed class MessageEventArgs(IMessage message) : EventArgs
    {
        public IMessage Message { get; } = message;
    }
}

namespace torneTec.Common.ProductApis.VeosSimulationAccess.Simulation
{
    public enum SimulationState
    {
        Unknown,
        Unloaded,
        Uninitialized,
        Stopped,
        Running,
        Paused,
    }

    public enum SimulationEvent
    {
        PreLoaded,
        Loaded,
        Started,
        Continued,
        Paused,
        Stopped,
        Terminated,
        AllFilesUnloaded,
    }

    public enum SimulationSetting
    {
        PauseTime,
        StopTime,
        StepTime,
        AccelerationFactor,
        BusLogging,
        SimulationLogging,
        XcpLogging,
        EventTracing,
    }

    public interface ISimulation
    {
        ISimulationSettings SimulationSettings { get; }

        event EventHandler<SimulationStateEventArgs>? StateChanged;
        event EventHandler<PreLoadedEventArgs>? PreLoaded;
        event EventHandler<SimulationStateEventArgs>? Loaded;
        event EventHandler<SimulationStateEventArgs>? Started;
        event EventHandler<SimulationStateEventArgs>? Continued;
        event EventHandler<SimulationStateEventArgs>? Paused;
        event EventHandler<SimulationStateEventArgs>? Stopped;
        event EventHandler<SimulationStateEventArgs>? Terminated;
        event EventHandler<SimulationStateEventArgs>? Unloaded;

        ControlResult PreLoad(string osaFilePath, CallOptions? callOptions = null);

        ControlResult Load(CallOptions? callOptions = null);

        ControlResult Start(CallOptions? callOptions = null);

        ControlResult Pause(CallOptions? callOptions = null);

        ControlResult Step(CallOptions? callOptions = null);

        ControlResult Stop(CallOptions? callOptions = null);

        ControlResult Unload(CallOptions? callOptions = null);
    }

    public sealed record ControlResult(bool StateChanged);

    public interface ISimulationSettings
    {
        SimulationTime CurrentTime { get; }

        SimulationTime PauseTime { get; }

        SimulationTime StopTime { get; }

        SimulationTime StepTime { get; }

        Factor AccelerationFactor { get; }

        bool IsBusLoggingEnabled { get; }

        bool IsSimulationLoggingEnabled { get; }

        bool IsXcpLoggingEnabled { get; }

        bool IsEventTracingEnabled { get; }

        event EventHandler<SimulationSettingEventArgs>? SimulationSettingChanged;

        void SetPauseTime(SimulationTime time, CallOptions? callOptions = null);

        void SetStopTime(SimulationTime time, CallOptions? callOptions = null);

        void SetStepTime(SimulationTime time, CallOptions? callOptions = null);

        void SetAccelerationFactor(Factor factor, CallOptions? callOptions = null);

        void SetIsBusLoggingEnabled(bool enabled, CallOptions? callOptions = null);

        void SetIsSimulationLoggingEnabled(bool enabled, CallOptions? callOptions = null);

        void SetIsXcpLoggingEnabled(bool enabled, CallOptions? callOptions = null);

        void SetIsEventTracingEnabled(bool enabled, CallOptions? callOptions = null);
    }

    public interface IExecutableApplication
    {
        int Id { get; }

        string Name { get; }

        string Author { get; }

        string Description { get; }

        DateTime BuildTime { get; }

        string Hash { get; }

        string FilePath { get; }

        IEnumerable<IApplicationProcess> ApplicationProcesses { get; }
    }

    public interface IApplicationProcess
    {
        int Id { get; }

        string Name { get; }

        string Author { get; }

        string Description { get; }

        DateTime BuildTime { get; }

        string Hash { get; }

        int ApplicationId { get; }

        string NormalizedName { get; }

        string Kind { get; }
    }

    /// <summary>
    /// What an OSA file tells of its application and of each process; the simulator fills the ids
    /// and hashes.
    /// </summary>
    internal abstract class OsaEntry
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Author { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public DateTime BuildTime { get; set; }

        public string Hash { get; set; } = string.Empty;
    }

    internal sealed class ExecutableApplication : OsaEntry, IExecutableApplication
    {
        public string FilePath { get; set; } = string.Empty;

        public List<ApplicationProcess> Processes { get; set; } = new();

        IEnumerable<IApplicationProcess> IExecutableApplication.ApplicationProcesses => Processes;
    }

    internal sealed class ApplicationProcess : OsaEntry, IApplicationProcess
    {
        public int ApplicationId { get; set; }

        public string NormalizedName { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;
    }

    /// <summary>
    /// A simulation time in nanoseconds; long.MaxValue is infinity.
    /// </summary>
    public readonly record struct SimulationTime(long Nanoseconds)
    {
        private static readonly Dictionary<string, long> UnitFactors = new()
        {
            ["ns"] = 1L, ["us"] = 1_000L, ["ms"] = 1_000_000L, ["s"] = 1_000_000_000L,
            ["m"] = 60_000_000_000L, ["h"] = 3_600_000_000_000L,
        };

        public static SimulationTime Infinity => new(long.MaxValue);

        public bool IsInfinity => Nanoseconds == long.MaxValue;

        /// <summary>
        /// Reads "2.5", "2.5 s", "100ms", "1m", ... (seconds without a unit), or "inf", "infinity",
        /// "max".
        /// </summary>
        public static SimulationTime FromString(string text)
        {
            text = text.Trim().ToLowerInvariant();
            if (text is "inf" or "infinity" or "max")
            {
                return Infinity;
            }

            var match = Regex.Match(text, @"^(\d+(?:\.\d+)?)\s*(ns|us|ms|s|m|h)?$");
            if (!match.Success)
            {
                throw new FormatException($"'{text}' is not a simulation time.");
            }

            var nanoseconds = decimal.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) *
                              UnitFactors[match.Groups[2].Success ? match.Groups[2].Value : "s"];
            if (nanoseconds >= long.MaxValue)
            {
                throw new FormatException($"'{text}' is too large for a simulation time.");
            }

            return new SimulationTime((long)nanoseconds);
        }

        public override string ToString() => IsInfinity
            ? "Infinity"
            : (Nanoseconds / 1e9m).ToString("0.#########", CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>
    /// The acceleration factor: simulated time per real time; MaxValue runs as fast as possible.
    /// </summary>
    public readonly record struct Factor(double Value)
    {
        public static Factor One => new(1);

        public static Factor MaxValue => new(double.MaxValue);

        public bool IsMaxValue => Value == double.MaxValue;

        public static Factor FromString(string text)
        {
            text = text.Trim().ToLowerInvariant();
            if (text is "max" or "inf" or "infinity")
            {
                return MaxValue;
            }

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                !(value > 0) || double.IsInfinity(value))
            {
                throw new FormatException($"'{text}' is not an acceleration factor greater than 0.");
            }

            return new Factor(value);
        }

        public override string ToString() => IsMaxValue ? "max" : Value.ToString(CultureInfo.InvariantCulture);
    }

    public class SimulationStateEventArgs(SimulationEvent simulationEvent, SimulationState state,
        SimulationTime simulationTime, TimeSpan? elapsedRealTimeSinceSimulationStart) : EventArgs
    {
        public SimulationEvent Event { get; } = simulationEvent;

        public SimulationState State { get; } = state;

        public SimulationTime SimulationTime { get; } = simulationTime;

        public TimeSpan? ElapsedRealTimeSinceSimulationStart { get; } = elapsedRealTimeSinceSimulationStart;
    }

    public sealed class PreLoadedEventArgs(SimulationState state, SimulationTime simulationTime,
        IExecutableApplication executableApplication)
        : SimulationStateEventArgs(SimulationEvent.PreLoaded, state, simulationTime, null)
    {
        public IExecutableApplication ExecutableApplication { get; } = executableApplication;
    }

    public sealed class SimulationSettingEventArgs(SimulationSetting simulationSetting, string value,
        Factor accelerationFactor) : EventArgs
    {
        public SimulationSetting SimulationSetting { get; } = simulationSetting;

        public Factor AccelerationFactor { get; } = accelerationFactor;

        public override string ToString() => $"{SimulationSetting} changed to {value}.";
    }
}
