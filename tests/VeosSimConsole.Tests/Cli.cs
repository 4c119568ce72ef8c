using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeosSimConsole.Tests;

/// <summary>
/// Runs the built console and the stand-in simulator as processes, each test on its own port.
/// </summary>
internal sealed class Cli : IDisposable
{
    public static readonly string ExampleOsa = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/example.osa"));
    /// <summary>
    /// Seeded per test process so parallel runs start apart: ProcessId 1234 gives 1234 % 500 = 234,
    /// times 40 = 9360, so the first Cli gets 39362.
    /// </summary>
    private static int lastPort = 30000 + System.Environment.ProcessId % 500 * 40;
    private readonly List<Process> simulators = new();

    public Cli(params string[] simulatorAddresses)
    {
        do
        {
            Port = Interlocked.Add(ref lastPort, 2);
        }
        while (!IsFree(Port) || !IsFree(Port + 1));

        foreach (var address in simulatorAddresses)
        {
            simulators.Add(Start(Info("veos-simulator", address)));
            // A simulator that does not answer within 20 seconds is not reported here; the first
            // call that needs it fails instead.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!Answers(address) && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public Dictionary<string, string> Environment { get; } = new();

    /// <summary>
    /// Whether a test run as root starts the console as root too; else it runs as an ordinary
    /// user (a user namespace's nobody), since the console refuses root.
    /// </summary>
    public bool AsRoot { get; set; }

    /// <summary>
    /// Both output streams are read asynchronously before waiting, so a child that fills one pipe
    /// cannot stall; a run longer than 60 seconds fails the test.
    /// </summary>
    public (int Code, string Out, string Err) Run(params string[] args)
    {
        using var process = Start(Info("veos-sim", args));
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the console did not end: " + string.Join(' ', args));
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>
    /// Returns standard output only for exit code 0; any other code fails the test and shows
    /// standard error.
    /// </summary>
    public string Out(params string[] args)
    {
        var (code, output, error) = Run(args);
        Assert.True(code == 0, $"exit {code}: {error}");
        return output;
    }

    /// <summary>
    /// Runs the console in a pseudo-terminal; keys are written to it, the screen is read from it.
    /// </summary>
    public Terminal Interactive(string arguments) =>
        new(Start(Info("script", "-qfec", $"dotnet {Path.Combine(AppContext.BaseDirectory, "veos-sim.dll")} {arguments}", "/dev/null")));

    /// <summary>
    /// A completed TCP connect to Port counts as an answer; the connection is closed at once.
    /// </summary>
    public bool Answers(string address)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Parse(address), Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        foreach (var simulator in simulators)
        {
            // Kill(true) ends each simulator together with its child processes.
            simulator.Kill(true);
            simulator.Dispose();
        }

        // A simulator that this Cli did not start but that still listens on this Port is shut down
        // with a forced down through the console.
        foreach (var address in new[] { "127.0.0.1", "127.0.0.2" }.Where(Answers))
        {
            Run("down", "-f", "-h", address);
        }
    }

    private static bool IsFree(int port)
    {
        try
        {
            // Briefly binding on loopback tests the port, but another process can still take it
            // before the simulator binds.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private ProcessStartInfo Info(string program, params string[] args)
    {
        // For example, Info("veos-sim", "down") runs dotnet <base>/veos-sim.dll down; in a
        // privileged test with AsRoot false, the same becomes unshare --user dotnet
        // <base>/veos-sim.dll down.
        var file = program.StartsWith("veos") ? "dotnet" : program;
        var info = new ProcessStartInfo(System.Environment.IsPrivilegedProcess && !AsRoot ? "unshare" : file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (info.FileName == "unshare")
        {
            info.ArgumentList.Add("--user");
            info.ArgumentList.Add(file);
        }

        if (program.StartsWith("veos"))
        {
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        }

        args.ToList().ForEach(info.ArgumentList.Add);
        info.Environment["VEOS_SIM_PORT"] = Port.ToString();
        info.Environment["TERM"] = "xterm";
        // Applied last, so a test can override VEOS_SIM_PORT or TERM.
        foreach (var (name, value) in Environment)
        {
            info.Environment[name] = value;
        }

        return info;
    }

    private static Process Start(ProcessStartInfo info) => Process.Start(info)!;
}

internal sealed class Terminal(Process process) : IDisposable
{
    /// <summary>
    /// Reading starts as soon as the Terminal is built, so output written before the first Screen
    /// call is kept.
    /// </summary>
    private readonly StringBuilder screen = Read(process);

    /// <summary>
    /// Returns the raw text written so far, not a rendered screen, taken under the lock the reader
    /// thread appends with.
    /// </summary>
    public string Screen
    {
        get
        {
            lock (screen)
            {
                return screen.ToString();
            }
        }
    }

    public void Send(string keys)
    {
        process.StandardInput.Write(keys);
        process.StandardInput.Flush();
        // This fixed pause gives the console time to react before the next step.
        Thread.Sleep(300);
    }

    public void WaitFor(string text)
    {
        // Polls every 100 ms for up to 20 seconds, and the final assertion fails the test if the
        // text never appeared.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!Screen.Contains(text) && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
        }

        Assert.Contains(text, Screen);
    }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }

    private static StringBuilder Read(Process process)
    {
        var screen = new StringBuilder();
        // A background thread does not keep the test host alive; the loop ends when Read returns 0
        // at the end of the output.
        new Thread(() =>
        {
            var buffer = new char[4096];
            int count;
            while ((count = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (screen)
                {
                    screen.Append(buffer, 0, count);
                }
            }
        }) { IsBackground = true }.Start();
        return screen;
    }
}
