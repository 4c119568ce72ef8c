/*
 * Drives the console program through each verb and checks its exit code, standard output and
 * standard error. Most tests follow a verb with "info -p" to read back the state it left. Every
 * test builds its own Cli and disposes it at the end, and all calls within a test share one
 * simulator, so earlier verbs set the state that later checks read. Tests built with a host
 * address work against a simulator expected to answer there. Tests built without one check that
 * nothing answers at loopback, either before starting a simulator or after a call that fails.
 */
namespace VeosSimConsole.Tests;

/// <summary>
/// Each job of the command verbs, run as the user runs the program, against a stand-in simulator.
/// </summary>
public sealed class CommandTests
{
    [Fact]
    public void UpStartsASimulatorThatInfoThenReaches()
    {
        using var cli = new Cli();
        Assert.False(cli.Answers("127.0.0.1"));

        cli.Out("up");

        Assert.True(cli.Answers("127.0.0.1"));
        // A freshly started simulator has no application, so its state reads Unloaded. Trim drops
        // the trailing newline that info writes after the value.
        Assert.Equal("Unloaded", cli.Out("info", "-p", "State").Trim());
    }

    [Fact]
    public void LoadPreLoadsAndLoadsTheOsaFile()
    {
        using var cli = new Cli("127.0.0.1");

        // One load call runs both phases, so its output carries both the PreLoaded and the Loaded
        // line, each at simulation time 0.
        var output = cli.Out("load", Cli.ExampleOsa);

        Assert.Contains("INFO  PreLoaded at 0 s.", output);
        Assert.Contains("INFO  Loaded at 0 s.", output);
        Assert.Equal("Stopped", cli.Out("info", "-p", "State").Trim());
        Assert.Equal("Demo Application", cli.Out("info", "-p", "Application_Name").Trim());
    }

    [Fact]
    public void LoadWithBreakStopsAfterPreLoadingAndContinueStarts()
    {
        using var cli = new Cli("127.0.0.1");

        // --break stops after the pre-load phase, which leaves the state Uninitialized rather than
        // Stopped.
        cli.Out("load", Cli.ExampleOsa, "--break");
        Assert.Equal("Uninitialized", cli.Out("info", "-p", "State").Trim());

        // --continue needs no path because the file is already pre-loaded. The missing second
        // PreLoaded line shows that phase is not repeated, and --start runs the simulation in the
        // same call.
        var output = cli.Out("load", "--continue", "--start");

        Assert.DoesNotContain("PreLoaded", output);
        Assert.Contains("INFO  Started at 0 s.", output);
        Assert.Equal("Running", cli.Out("info", "-p", "State").Trim());
    }

    [Fact]
    public void LoadChecksThePathBeforeCallingTheSimulator()
    {
        using var cli = new Cli();

        // Both calls fail before any simulator is reached: code 2 for no path and code 3 for a
        // file that does not exist. The final Answers check shows that neither call started one.
        var missingPath = cli.Run("load");
        var missingFile = cli.Run("load", "no-such.osa");

        Assert.Equal(2, missingPath.Code);
        Assert.Contains("Missing OSA file path", missingPath.Err);
        Assert.Equal(3, missingFile.Code);
        Assert.Contains("The currently loaded OSA file is unknown.", missingFile.Err);
        Assert.False(cli.Answers("127.0.0.1"));
    }

    [Fact]
    public void ConfigSetsEachTimingAndLoggingSetting()
    {
        using var cli = new Cli("127.0.0.1");

        // Each time is given in a different form: 2s is 2 s, 1m is 60 s and 250ms is 0.25 s. The
        // messages below print each one back in seconds.
        var output = cli.Out("config", "-a", "2.5", "-p", "2s", "-o", "1m", "-e", "250ms",
            "--enable-sim-log", "--enable-bus-log", "--enable-xcp-log", "--enable-event-tracing");

        Assert.Contains("Acceleration factor set to 2.5.", output);
        Assert.Contains("Pause time set to 2 s.", output);
        Assert.Contains("Stop time set to 60 s.", output);
        Assert.Contains("Step time set to 0.25 s.", output);
        Assert.Contains("Simulation logging enabled.", output);
        Assert.Contains("Event tracing enabled.", output);
        Assert.Contains("EventTracing: True", output);
        // info -p Config prints pause, stop and step time, then the acceleration factor, then the
        // four logging flags, one value per line.
        Assert.Equal("2 s\n60 s\n0.25 s\n2.5\nTrue\nTrue\nTrue\nTrue\n", cli.Out("info", "-p", "Config"));

        // Times not named in this call keep 2 s, 60 s and 0.25 s from the previous call, and -a
        // max is printed back as max.
        output = cli.Out("config", "--disable-sim-log", "--disable-bus-log", "--disable-xcp-log", "--disable-event-tracing", "-a", "max");

        Assert.Contains("Bus logging disabled.", output);
        Assert.Contains("XCP logging disabled.", output);
        Assert.Equal("2 s\n60 s\n0.25 s\nmax\nFalse\nFalse\nFalse\nFalse\n", cli.Out("info", "-p", "Config"));
    }

    [Fact]
    public void ConfigWithBothFlagsOfAPairChangesNothingAndSaysSo()
    {
        using var cli = new Cli("127.0.0.1");

        // The pair conflict is reported on standard error, yet the exit code stays 0.
        var (code, output, error) = cli.Run("config", "--enable-bus-log", "--disable-bus-log");

        Assert.Equal(0, code);
        Assert.Equal("--enable-bus-log and --disable-bus-log are not allowed together.", error.Trim());
        // Bus logging stays False, its value on a fresh simulator, so neither flag of the pair was
        // applied.
        Assert.Contains("BusLog: False", output);
    }

    [Fact]
    public void StartWithAStepTimeRunsOneStepAndBlockingWaitsForTheStopTime()
    {
        using var cli = new Cli("127.0.0.1");
        cli.Out("load", Cli.ExampleOsa);

        // A step time as argument runs one step: starting at 0 s with 200ms, the simulation pauses
        // at 0.2 s, and --blocking waits for that pause.
        var step = cli.Out("start", "200ms", "--blocking");

        Assert.Contains("INFO  Started at 0 s.", step);
        Assert.Contains("INFO  Paused at 0.2 s.", step);
        // A bare number is read as seconds, so the stop time becomes 0.5 s. The next blocking
        // start continues from 0.2 s and returns once it stops at 0.5 s.
        cli.Out("config", "-o", "0.5");

        var run = cli.Out("start", "--blocking");

        Assert.Contains("INFO  Continued at 0.2 s.", run);
        Assert.Contains("INFO  Stopped at 0.5 s.", run);
    }

    [Fact]
    public void PauseStepAndStopChangeTheState()
    {
        using var cli = new Cli("127.0.0.1");
        cli.Out("load", Cli.ExampleOsa, "--start");

        Assert.Contains("INFO  Paused at", cli.Out("pause"));
        Assert.Equal("Paused", cli.Out("info", "-p", "State").Trim());
        // Pausing a simulation that is already paused writes nothing.
        Assert.Equal(string.Empty, cli.Out("pause"));

        cli.Out("config", "-e", "0.1");
        // The expected time is summed in decimal. With 0.3 s now and a 0.1 s step, the step must
        // report Paused at 0.4 s, with no binary rounding error in the text.
        var time = SimulationSeconds(cli);
        Assert.Contains($"INFO  Paused at {time + 0.1m} s.", cli.Out("step", "--blocking"));

        Assert.Contains("INFO  Stopped at", cli.Out("stop"));
        Assert.Equal("Stopped", cli.Out("info", "-p", "State").Trim());
    }

    [Fact]
    public void ControlCallsThatDoNotFitTheStateFail()
    {
        using var cli = new Cli("127.0.0.1");

        // Start fails with code 1 when nothing is loaded. The simulator's error is logged on
        // standard output and repeated, with the host, on standard error.
        var (code, output, error) = cli.Run("start");

        Assert.Equal(1, code);
        Assert.Contains("ERROR   Cannot start the simulation in state Unloaded.", output);
        Assert.Contains("Error while starting the simulation on 127.0.0.1. Reason: Cannot start the simulation in state Unloaded.", error);
    }

    [Fact]
    public void InfoListsEveryEntryAndFiltersThem()
    {
        using var cli = new Cli("127.0.0.1");
        cli.Out("load", Cli.ExampleOsa);

        // With no -p, info writes each entry as one "name: value" line. Empty lines are dropped
        // before counting 40 of them.
        var all = cli.Out("info").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(15 + 7 + 2 * 9, all.Length);
        Assert.Equal("Host_IpAddress: 127.0.0.1", all[0]);
        Assert.Contains("Application_CAN_Bus_1_NormalizedName: CAN_Bus_1", all);
        // The name matches regardless of case, with '.' or '/' in place of '_', and IpAddr still
        // reaches Host_IpAddress. With -p and no -f, only values are written.
        Assert.Equal("127.0.0.1\n", cli.Out("info", "-p", "host.ipaddress"));
        Assert.Equal("127.0.0.1\n", cli.Out("info", "-p", "Host/IpAddr"));
        Assert.Equal("Application_Engine_Control_Kind: VPU\nApplication_CAN_Bus_1_Kind: Bus\n",
            cli.Out("info", "-p", "Application_*_Kind", "-f", "text"));
        // '?' matches exactly one character, so S???Time matches both StopTime and StepTime. Their
        // values come in that order: Infinity, then 1 s.
        Assert.Equal("Infinity\n1 s\n", cli.Out("info", "-p", "Config_S???Time"));
        Assert.StartsWith("Host_IpAddress: 127.0.0.1\n", cli.Out("info", "-f", "text"));
        Assert.StartsWith("127.0.0.1\n", cli.Out("info", "-f", "value"));
    }

    [Fact]
    public void ShowLogListsTheLogFilesAndPrintsOneOverFtp()
    {
        using var cli = new Cli("127.0.0.1");
        cli.Out("config", "--enable-sim-log", "--enable-bus-log");
        cli.Out("load", Cli.ExampleOsa);

        // Only the logs enabled before loading are listed, one file name per line.
        Assert.Equal("BusLog.log\nSimulationLog.log\n", cli.Out("show-log"));
        // The log name matches regardless of case. The file's text records the logging change and
        // both load phases.
        var log = cli.Out("show-log", "simulationlog.log");

        Assert.Contains(" SimulationLogging set to True\n", log);
        Assert.Contains(" PreLoaded at 0 s\n", log);
        Assert.Contains(" Loaded at 0 s\n", log);
        // A name that is not listed fails with code 1, and the message names the file.
        var (code, _, error) = cli.Run("show-log", "missing.log");
        Assert.Equal(1, code);
        Assert.Contains("Could not find log file [missing.log].", error);
    }

    [Fact]
    public void ScanListsEachSimulatorOnTheLoopbackSubnet()
    {
        using var cli = new Cli("127.0.0.1");

        // scan prints a header, a rule line and one row per simulator. That gives 3 lines with one
        // simulator and 4 after up starts a second one at 127.0.0.2.
        var one = cli.Out("scan").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        cli.Out("up", "-h", "127.0.0.2");
        var two = cli.Out("scan").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, one.Length);
        Assert.Matches(@"^ Host Name +\| IP Address \| Version +\| Installation Root +$", one[0]);
        Assert.Matches(@"^ \S+ +\| 127\.0\.0\.1  \| 1\.0\.0\.0 \| /", one[2]);
        Assert.Equal(4, two.Length);
        Assert.Matches(@"\| 127\.0\.0\.2  \|", two[3]);
    }

    [Fact]
    public void UnloadRemovesTheApplication()
    {
        using var cli = new Cli("127.0.0.1");
        cli.Out("load", Cli.ExampleOsa);

        Assert.Contains("INFO  AllFilesUnloaded at 0 s.", cli.Out("unload"));

        Assert.Equal("Unloaded", cli.Out("info", "-p", "State").Trim());
        // After unloading, no Application entries remain, so this filter prints nothing, and a
        // second unload writes nothing either.
        Assert.Equal(string.Empty, cli.Out("info", "-p", "Application"));
        Assert.Equal(string.Empty, cli.Out("unload"));
    }

    [Fact]
    public void DownIsRefusedWhileAnotherClientIsConnectedUnlessForced()
    {
        using var cli = new Cli("127.0.0.1");
        // A second TCP connection to the simulator's port counts as another client. The pause
        // gives the simulator time to register it before down is tried.
        using var other = new System.Net.Sockets.TcpClient("127.0.0.1", cli.Port);
        Thread.Sleep(200);

        var (code, _, error) = cli.Run("down");

        Assert.Equal(1, code);
        Assert.Contains("Reason: VEOS Simulator is used by 1 other client(s)", error);
        // -f shuts down despite the other client. The next pause lets the shutdown finish before
        // the address is probed.
        Assert.Contains("INFO  VEOS Simulator shuts down.", cli.Out("down", "-f"));
        Thread.Sleep(500);
        Assert.False(cli.Answers("127.0.0.1"));
        Assert.Contains("Reason: No VEOS Simulator answers at 127.0.0.1.", cli.Run("down").Err);
    }

    [Fact]
    public void TimeoutIsParsedAndItsDeadlineEndsAWait()
    {
        using var cli = new Cli("127.0.0.1");
        cli.Out("load", Cli.ExampleOsa, "-t", "max");

        var badValue = cli.Run("info", "-t", "soon");
        // The default stop time is Infinity, so this blocking start cannot end on its own. The 1 s
        // deadline ends the wait after Started is logged, with code 1.
        var passed = cli.Run("start", "--blocking", "-t", "1s");
        // A deadline of 0 has already passed before the connection is made.
        var none = cli.Run("info", "-t", "0");

        Assert.Equal(1, badValue.Code);
        Assert.Contains("Reason: The following property is not a valid number: timeout.", badValue.Err);
        Assert.Equal(1, passed.Code);
        Assert.Contains("INFO  Started at 0 s.", passed.Out);
        Assert.Contains("Error while starting the simulation on 127.0.0.1. Reason: Deadline reached.", passed.Err);
        Assert.Equal(1, none.Code);
        Assert.Contains("Reason: Deadline reached before connecting", none.Err);
    }

    [Fact]
    public void VerbosityFiltersTheMessagesByLevel()
    {
        using var cli = new Cli("127.0.0.1");

        // -v trace adds the connection message, while -v error hides every INFO line, so
        // continuing the load writes nothing.
        var trace = cli.Out("load", Cli.ExampleOsa, "-v", "trace", "--break");
        var error = cli.Out("load", "--continue", "-v", "error");
        // Pausing a Stopped simulation fails, and at error level only the two ERROR lines reach
        // standard output.
        var failed = cli.Run("pause", "-v", "error");

        Assert.Contains("TRACE Connected to VEOS Simulator 1.0.0.0 at 127.0.0.1.", trace);
        Assert.Contains("INFO  PreLoaded at 0 s.", trace);
        Assert.Equal(string.Empty, error);
        Assert.Equal("ERROR Pause failed.\nERROR   Cannot pause the simulation in state Stopped.\n", failed.Out);
        Assert.DoesNotContain("TRACE", cli.Out("info", "-p", "State", "-v", "trace"));
    }

    [Fact]
    public void HelpListsTheVerbsAndTheExitCodes()
    {
        using var cli = new Cli();

        var help = cli.Run("--help");
        var load = cli.Run("help", "load");

        Assert.Equal(0, help.Code);
        Assert.Contains("scan        Output all available host names and IPv4 addresses", help.Out);
        // The i verb, which opens the interactive console, is left out of the help listing.
        Assert.DoesNotContain("  i ", help.Out);
        Assert.Contains("  3  Could not load OSA file, because the OSA file does not exist", help.Out);
        Assert.Equal(0, load.Code);
        Assert.Contains("-b, --break               Break on end", load.Out);
        Assert.Contains("  2  Could not load OSA file, because no OSA file was specified", load.Out);
        Assert.Equal(0, cli.Run("--version").Code);
        // An unknown --format value is refused with exit code 1.
        Assert.Equal(1, cli.Run("info", "--format", "xml").Code);
    }

    [Fact]
    public void ResponseFileArgumentsAreParsedLikeTypedOnes()
    {
        using var cli = new Cli("127.0.0.1");
        var file = Path.GetTempFileName();
        // Each line holds arguments as they would be typed, and the quotes are stripped, so the
        // file is read as info -p Config.Step* -f text.
        File.WriteAllText(file, "info\n-p \"Config.Step*\"\n-f text\n");

        Assert.Equal("Config_StepTime: 1 s\n", cli.Out("@" + file));
    }

    [Fact]
    public void RunningAsRootOrThroughSudoEndsWithTheRootMessage()
    {
        using var cli = new Cli();
        // This branch runs only when the test process itself is privileged. AsRoot is reset right
        // after, so the sudo check below runs without it.
        if (System.Environment.IsPrivilegedProcess)
        {
            cli.AsRoot = true;
            var root = cli.Run("info");
            cli.AsRoot = false;

            Assert.Equal(1, root.Code);
            Assert.Equal("Could not run VEOS Simulator. Reason: This application shows cannot be run as \"root\" user.", root.Err.Trim());
        }

        // The four sudo variables set to 0 are enough for the program to refuse, and the final
        // check shows that no simulator was launched.
        foreach (var name in new[] { "SUDO_UID", "SUDO_GID", "SUDO_COMMAND", "SUDO_USER" })
        {
            cli.Environment[name] = "0";
        }

        var (code, _, error) = cli.Run("info");

        Assert.Equal(1, code);
        Assert.Equal("Could not run VEOS Simulator. Reason: This application shows cannot be run as \"root\" user.", error.Trim());
        Assert.False(cli.Answers("127.0.0.1"));
    }

    [Fact]
    public void AnUnexpectedFailureIsAppendedToTheStartupErrorLog()
    {
        using var cli = new Cli();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // TMPDIR points at a fresh folder, so the startup error log lands there and the glob below
        // can match only that log.
        cli.Environment["TMPDIR"] = folder;

        // A response file that does not exist makes the program fail unexpectedly with code 1.
        var (code, _, error) = cli.Run("@" + Path.Combine(folder, "missing.rsp"));
        cli.Run("@" + Path.Combine(folder, "missing.rsp"));

        Assert.Equal(1, code);
        Assert.StartsWith("Could not run VEOS Simulator. Reason: Unexpected error.", error);
        var log = File.ReadAllText(Directory.GetFiles(folder, "*.veos-sim.startuperror.log").Single());
        // Both runs append to the same log. Splitting on the exception name gives 3 pieces, so 3 -
        // 1 = 2 entries.
        Assert.Equal(2, log.Split("System.IO.FileNotFoundException").Length - 1);
    }

    /// <summary>
    /// Strips the trailing " s" from SimulationTime, so "0.3 s" becomes 0.3m. The invariant culture
    /// makes '.' the decimal point.
    /// </summary>
    private static decimal SimulationSeconds(Cli cli) =>
        decimal.Parse(cli.Out("info", "-p", "SimulationTime").Trim().TrimEnd('s', ' '), System.Globalization.CultureInfo.InvariantCulture);
}
