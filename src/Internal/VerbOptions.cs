/*
 * Declares the verbs and options of a command-line interface for the CommandLineParser library,
 * one sealed class per verb. The parser picks the class whose Verb name matches the first argument
 * and fills its properties from the rest. When ResourceType is given, each HelpText is a property
 * name on Resources whose value is shown as the help text. Verbs with an empty body accept only
 * the options of their base class.
 */
using CommandLine;
using torneTec.Veos.Applications.VeosSimConsole.Properties;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal;

/// <summary>
/// Every option here is optional: string settings stay null and flags stay false when not given.
/// </summary>
[Verb("config", HelpText = "CLI_Config", ResourceType = typeof(Resources))]
public sealed class ConfigOptions : OptionsBase
{
    /// <summary>
    /// Taken as raw text, so the parser does no numeric conversion.
    /// </summary>
    [Option('a', "acceleration-factor", HelpText = "CLI_SetAccelerationFactor", ResourceType = typeof(Resources))]
    public string? Accelerate { get; set; }

    [Option('p', "pause-time", HelpText = "CLI_SetPauseTime", ResourceType = typeof(Resources))]
    public string? PauseTime { get; set; }

    [Option('o', "stop-time", HelpText = "CLI_SetStopTime", ResourceType = typeof(Resources))]
    public string? StopTime { get; set; }

    [Option('e', "step-time", HelpText = "CLI_SetStepTime", ResourceType = typeof(Resources))]
    public string? StepTime { get; set; }

    /// <summary>
    /// Each enable/disable pair is two independent flags, so both can be true at once and both are
    /// false when neither is given.
    /// </summary>
    [Option("enable-sim-log", HelpText = "CLI_EnableSimLog", ResourceType = typeof(Resources))]
    public bool EnableSimLog { get; set; }

    [Option("disable-sim-log", HelpText = "CLI_DisableSimLog", ResourceType = typeof(Resources))]
    public bool DisableSimLog { get; set; }

    [Option("enable-bus-log", HelpText = "CLI_EnableBusLog", ResourceType = typeof(Resources))]
    public bool EnableBusLog { get; set; }

    [Option("disable-bus-log", HelpText = "CLI_DisableBusLog", ResourceType = typeof(Resources))]
    public bool DisableBusLog { get; set; }

    [Option("enable-xcp-log", HelpText = "CLI_EnableXcpLog", ResourceType = typeof(Resources))]
    public bool EnableXcpLog { get; set; }

    [Option("disable-xcp-log", HelpText = "CLI_DisableXcpLog", ResourceType = typeof(Resources))]
    public bool DisableXcpLog { get; set; }

    /// <summary>
    /// No ResourceType is set, so this help text is shown as written instead of being looked up in
    /// Resources.
    /// </summary>
    [Option("enable-event-tracing", HelpText = "Activate event tracing.")]
    public bool EnableEventTracing { get; set; }

    [Option("disable-event-tracing", HelpText = "Deactivate event tracing.")]
    public bool DisableEventTracing { get; set; }
}

[Verb("load", HelpText = "CLI_Load", ResourceType = typeof(Resources))]
public sealed class LoadOptions : OptionsBase
{
    /// <summary>
    /// Value(0) binds the first positional argument after the verb, and it stays null when omitted
    /// because it is not marked Required.
    /// </summary>
    [Value(0, HelpText = "CLI_OsaFilePath", MetaName = "OSA file path", ResourceType = typeof(Resources))]
    public string? OsaFilePath { get; set; }

    [Option('b', "break", HelpText = "CLI_Break", ResourceType = typeof(Resources))]
    public bool Break { get; set; }

    [Option('c', "continue", HelpText = "CLI_ContinueAfterBreak", ResourceType = typeof(Resources))]
    public bool Continue { get; set; }

    [Option('s', "start", HelpText = "CLI_StartAfterLoad", ResourceType = typeof(Resources))]
    public bool Start { get; set; }
}

/// <summary>
/// Empty declaration body: the verb adds no options of its own.
/// </summary>
[Verb("unload", HelpText = "CLI_Unload", ResourceType = typeof(Resources))]
public sealed class UnloadOptions : OptionsBase;

[Verb("start", HelpText = "CLI_Start", ResourceType = typeof(Resources))]
public sealed class StartOptions : StartStepOptionsBase;

[Verb("stop", HelpText = "CLI_Stop", ResourceType = typeof(Resources))]
public sealed class StopOptions : OptionsBase;

[Verb("pause", HelpText = "CLI_Pause", ResourceType = typeof(Resources))]
public sealed class PauseOptions : OptionsBase;

[Verb("step", HelpText = "CLI_Step", ResourceType = typeof(Resources))]
public sealed class StepOptions : StartStepOptionsBase;

[Verb("show-log", HelpText = "CLI_ShowLogging", ResourceType = typeof(Resources))]
public sealed class ShowLogOptions : OptionsBase
{
    [Value(0, HelpText = "CLI_LogFileName", MetaName = "Log file name", ResourceType = typeof(Resources))]
    public string? LogFileName { get; set; }
}

[Verb("info", HelpText = "CLI_ShowInfo", ResourceType = typeof(Resources))]
public sealed class InfoOptions : OptionsBase
{
    /// <summary>
    /// Reusing 'p' from the config verb is allowed because short names only need to be unique
    /// within one verb.
    /// </summary>
    [Option('p', "property", HelpText = "CLI_Property", ResourceType = typeof(Resources))]
    public string? Property { get; set; }

    /// <summary>
    /// Parsed from an enum member name, and it keeps the enum's default value when the option is
    /// omitted.
    /// </summary>
    [Option('f', "format", HelpText = "CLI_FormatString", ResourceType = typeof(Resources))]
    public Format Format { get; set; }
}

[Verb("up", HelpText = "CLI_Up", ResourceType = typeof(Resources))]
public sealed class UpOptions : OptionsBase;

[Verb("down", HelpText = "CLI_Shutdown", ResourceType = typeof(Resources))]
public sealed class DownOptions : OptionsBase
{
    /// <summary>
    /// Hidden keeps this flag out of the help output, but the parser still accepts it.
    /// </summary>
    [Option('f', "force", Hidden = true)]
    public bool Force { get; set; }
}

[Verb("scan", HelpText = "CLI_Scan", ResourceType = typeof(Resources))]
public sealed class ScanOptions : OptionsBase;
