// Stand-in for the simulator that the platform's access API drives: one simulation of an OSA file
// in this stand-in's own JSON form, its log files served read-only over FTP. Started as
// "veos-simulator [address]" (default 127.0.0.1) on the port VEOS_SIM_PORT (default 20880).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem;
using Microsoft.Extensions.DependencyInjection;
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Common.ProductApis.VeosSimulationAccess.Messages;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;

namespace VeosSimulatorStandIn;

internal static class Program
{
    private static void Main(string[] args) =>
        new Simulator(IPAddress.Parse(args.FirstOrDefault() ?? "127.0.0.1")).Run();
}

internal sealed class Simulator(IPAddress address)
{
    private static readonly Dictionary<SimulationSetting, string> LogFileNames = new()
    {
        [SimulationSetting.SimulationLogging] = "SimulationLog.log",
        [SimulationSetting.BusLogging] = "BusLog.log",
        [SimulationSetting.XcpLogging] = "XcpLog.log",
        [SimulationSetting.EventTracing] = "EventTrace.log",
    };

    private readonly List<Client> clients = new();
    private readonly object gate = new();
    private readonly string logFolder = Path.Combine(Path.GetTempPath(), $"veos-simulator-{address}-{Protocol.Port}");
    private readonly Stopwatch sinceStart = new();
    private ExecutableApplication? application;
    private bool isShuttingDown;
    private int lastId;
    private SettingsData settings = new();
    private SimulationState state = SimulationState.Unloaded;
    private long stepEnd = long.MaxValue;
    private long time;

    public void Run()
    {
        var listener = new TcpListener(address, Protocol.Port);
        listener.Start();
        if (Directory.Exists(logFolder))
        {
            Directory.Delete(logFolder, true);
        }

        Directory.CreateDirectory(logFolder);
        StartFtpServer();
        new Thread(Advance) { IsBackground = true }.Start();
        while (true)
        {
            var client = new Client(listener.AcceptTcpClient());
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void StartFtpServer()
    {
        var services = new ServiceCollection()
            .Configure<FtpServerOptions>(options =>
            {
                options.ServerAddress = address.ToString();
                options.Port = Protocol.Port + 1;
            })
            .AddFtpServer(builder => builder.EnableAnonymousAuthentication())
            .AddSingleton<IFileSystemClassFactory>(new ReadOnlyFileSystemFactory(logFolder))
            .AddSingleton<IAnonymousPasswordValidator, NoValidation>();
        services.BuildServiceProvider().GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).Wait();
    }

    private void Serve(Client client)
    {
        lock (gate)
        {
            clients.Add(client);
        }

        try
        {
            using var reader = new StreamReader(client.Stream);
            while (reader.ReadLine() is { } line)
            {
                client.Send(Handle(client, Protocol.Read(line)));
                if (isShuttingDown)
                {
                    Environment.Exit(0);
                }
            }
        }
        catch (IOException)
        {
            // the client went away
        }
        finally
        {
            lock (gate)
            {
                clients.Remove(client);
            }

            client.Dispose();
        }
    }

    private Packet Handle(Client client, Packet request)
    {
        var reply = new Packet { Id = request.Id };
        try
        {
            lock (gate)
            {
                switch (request.Op)
                {
                    case "Connect":
                        client.IsTimePushed = request.Arg == bool.TrueString;
                        reply.Result = CreateConnectResult();
                        break;
                    case "Time":
                        reply.Time = time;
                        break;
                    case "Set":
                        Set(request.Arg!);
                        reply.Settings = settings;
                        break;
                    case "Shutdown":
                        Shutdown(request.Arg == bool.TrueString);
                        break;
                    default:
                        reply.Changed = Control(request.Op!, request.Arg);
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            client.Send(new Packet
            {
                Kind = PacketKind.Message,
                Message = new Message
                {
                    Severity = Severity.Error,
                    MessageText = $"{request.Op} failed.",
                    ChildMessages = { new Message { Severity = Severity.Error, MessageText = exception.Message } },
                },
            });
            reply.Error = exception.Message;
        }

        return reply;
    }

    private ConnectResult CreateConnectResult() => new()
    {
        State = state,
        ElapsedRealTimeSinceSimulationStart = sinceStart.Elapsed,
        Application = application,
        Files = Directory.GetFiles(logFolder).Order().Select(path => new ServerFile
        {
            FullServerFilePath = path,
            RelativeServerFilePath = "/" + Path.GetFileName(path),
            Port = Protocol.Port + 1,
        }).ToList(),
        Settings = settings,
        Time = time,
        HostName = Dns.GetHostName(),
        Version = typeof(Simulator).Assembly.GetName().Version!.ToString(),
        InstallationPath = AppContext.BaseDirectory,
    };

    private void Set(string assignment)
    {
        var (name, value) = (assignment[..assignment.IndexOf('=')], assignment[(assignment.IndexOf('=') + 1)..]);
        var setting = Enum.Parse<SimulationSetting>(name);
        settings = setting switch
        {
            SimulationSetting.PauseTime => settings with { PauseTime = SimulationTime.FromString(value).Nanoseconds },
            SimulationSetting.StopTime => settings with { StopTime = SimulationTime.FromString(value).Nanoseconds },
            SimulationSetting.StepTime => settings with { StepTime = SimulationTime.FromString(value).Nanoseconds },
            SimulationSetting.AccelerationFactor => settings with { AccelerationFactor = Factor.FromString(value).ToString() },
            SimulationSetting.BusLogging => settings with { BusLogging = bool.Parse(value) },
            SimulationSetting.SimulationLogging => settings with { SimulationLogging = bool.Parse(value) },
            SimulationSetting.XcpLogging => settings with { XcpLogging = bool.Parse(value) },
            _ => settings with { EventTracing = bool.Parse(value) },
        };
        WriteLog(setting, $"{setting} set to {value}");
        Broadcast(Severity.Information, $"{setting} set to {value}.");
        Broadcast(new Packet { Kind = PacketKind.Setting, Setting = setting, Arg = value, Settings = settings });
    }

    /// <summary>
    /// A call into the state it is already in changes nothing; one that does not fit the state
    /// fails.
    /// </summary>
    private bool Control(string op, string? osaFilePath)
    {
        switch (op)
        {
            case "PreLoad":
                PreLoad(osaFilePath!);
                return true;
            case "Load":
                return Fits(op, SimulationState.Stopped, SimulationState.Uninitialized) &&
                       Change(SimulationState.Stopped, SimulationEvent.Loaded);
            case "Start" or "Step":
                if (!Fits(op, SimulationState.Running, SimulationState.Stopped, SimulationState.Paused))
                {
                    return false;
                }

                var simulationEvent = state == SimulationState.Paused ? SimulationEvent.Continued : SimulationEvent.Started;
                if (state == SimulationState.Stopped)
                {
                    time = 0;
                    sinceStart.Restart();
                }

                stepEnd = op == "Step" && settings.StepTime < long.MaxValue - time ? time + settings.StepTime : long.MaxValue;
                return Change(SimulationState.Running, simulationEvent);
            case "Pause":
                return Fits(op, SimulationState.Paused, SimulationState.Running) &&
                       Change(SimulationState.Paused, SimulationEvent.Paused);
            case "Stop":
                return Fits(op, SimulationState.Stopped, SimulationState.Running, SimulationState.Paused) &&
                       Change(SimulationState.Stopped, SimulationEvent.Stopped);
            case "Unload":
                application = null;
                return state != SimulationState.Unloaded && Change(SimulationState.Unloaded, SimulationEvent.AllFilesUnloaded);
            default:
                throw new InvalidOperationException($"Unknown call {op}.");
        }
    }

    private bool Fits(string op, SimulationState target, params SimulationState[] from)
    {
        if (state == target)
        {
            return false;
        }

        if (!from.Contains(state))
        {
            throw new InvalidOperationException($"Cannot {op.ToLowerInvariant()} the simulation in state {state}.");
        }

        return true;
    }

    private void PreLoad(string osaFilePath)
    {
        var bytes = File.ReadAllBytes(osaFilePath);
        ExecutableApplication? preLoaded = null;
        try
        {
            preLoaded = Protocol.Read<ExecutableApplication>(bytes);
        }
        catch (System.Text.Json.JsonException)
        {
            // not in the OSA form
        }

        if (string.IsNullOrWhiteSpace(preLoaded?.Name))
        {
            throw new InvalidOperationException($"{osaFilePath} is not an OSA file: a JSON object with a name is expected.");
        }

        preLoaded.Id = ++lastId;
        preLoaded.FilePath = osaFilePath;
        preLoaded.Hash = Convert.ToHexString(SHA256.HashData(bytes));
        foreach (var process in preLoaded.Processes)
        {
            process.Id = ++lastId;
            process.ApplicationId = preLoaded.Id;
            process.NormalizedName = new string(process.Name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            process.Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(preLoaded.Hash + process.Name)));
        }

        Control("Unload", null);
        application = preLoaded;
        time = 0;
        Change(SimulationState.Uninitialized, SimulationEvent.PreLoaded);
    }

    private void Shutdown(bool force)
    {
        var others = clients.Count - 1;
        if (!force && others > 0)
        {
            throw new InvalidOperationException($"VEOS Simulator is used by {others} other client(s); force the shutdown to end it anyway.");
        }

        if (state != SimulationState.Unloaded)
        {
            Change(SimulationState.Unknown, SimulationEvent.Terminated);
        }

        Broadcast(Severity.Information, "VEOS Simulator shuts down.");
        isShuttingDown = true;
    }

    private bool Change(SimulationState target, SimulationEvent simulationEvent)
    {
        state = target;
        if (target != SimulationState.Running && target != SimulationState.Paused)
        {
            sinceStart.Stop();
        }

        var text = $"{simulationEvent} at {new SimulationTime(time)}";
        foreach (var setting in LogFileNames.Keys)
        {
            WriteLog(setting, text);
        }

        Broadcast(Severity.Information, text + ".");
        Broadcast(new Packet
        {
            Kind = PacketKind.State,
            Event = simulationEvent,
            State = target,
            Time = time,
            Elapsed = sinceStart.Elapsed,
            Application = simulationEvent == SimulationEvent.PreLoaded ? application : null,
        });
        return true;
    }

    /// <summary>
    /// While running, advances the simulation time by the acceleration factor times the real
    /// time, up to the pause, stop or step end.
    /// </summary>
    private void Advance()
    {
        var clock = Stopwatch.StartNew();
        for (var tick = 0L; ; tick++)
        {
            Thread.Sleep(10);
            lock (gate)
            {
                var realNanoseconds = clock.Elapsed.Ticks * 100.0;
                clock.Restart();
                if (state != SimulationState.Running)
                {
                    continue;
                }

                var pauseTime = settings.PauseTime > time ? settings.PauseTime : long.MaxValue;
                var limit = Math.Min(Math.Min(pauseTime, settings.StopTime), stepEnd);
                var factor = Factor.FromString(settings.AccelerationFactor);
                var advance = !factor.IsMaxValue ? realNanoseconds * factor.Value
                    : limit < long.MaxValue ? limit - time : realNanoseconds * 1e6;
                var next = time + advance;
                time = next >= limit ? limit : (long)next;
                if (time >= settings.StopTime)
                {
                    Change(SimulationState.Stopped, SimulationEvent.Stopped);
                }
                else if (time >= pauseTime || time >= stepEnd)
                {
                    Change(SimulationState.Paused, SimulationEvent.Paused);
                }
                else if (tick % 10 == 0)
                {
                    foreach (var client in clients.Where(client => client.IsTimePushed))
                    {
                        client.Send(new Packet { Kind = PacketKind.Time, Time = time });
                    }
                }
            }
        }
    }

    private void WriteLog(SimulationSetting setting, string text)
    {
        var isEnabled = setting switch
        {
            SimulationSetting.SimulationLogging => settings.SimulationLogging,
            SimulationSetting.BusLogging => settings.BusLogging,
            SimulationSetting.XcpLogging => settings.XcpLogging,
            SimulationSetting.EventTracing => settings.EventTracing,
            _ => false,
        };
        if (isEnabled)
        {
            File.AppendAllText(Path.Combine(logFolder, LogFileNames[setting]), $"{DateTime.Now:O} {text}{Environment.NewLine}");
        }
    }

    private void Broadcast(Severity severity, string text) =>
        Broadcast(new Packet { Kind = PacketKind.Message, Message = new Message { Severity = severity, MessageText = text } });

    private void Broadcast(Packet packet)
    {
        foreach (var client in clients)
        {
            client.Send(packet);
        }
    }

    private sealed class Client(TcpClient tcpClient) : IDisposable
    {
        private readonly StreamWriter writer = new(tcpClient.GetStream()) { AutoFlush = true };

        public Stream Stream => tcpClient.GetStream();

        public bool IsTimePushed { get; set; }

        public void Send(Packet packet)
        {
            try
            {
                lock (writer)
                {
                    writer.WriteLine(Protocol.Write(packet));
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                // the client went away
            }
        }

        public void Dispose() => tcpClient.Dispose();
    }
}
