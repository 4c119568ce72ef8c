/*
 * Command-line option classes for the CommandLine parser. OptionsBase holds the host, verbosity
 * and timeout shared by the commands. Interactive is the hidden "i" verb with an optional
 * positional file path, and StartStepOptionsBase adds an optional step time and a blocking flag.
 */
using CommandLine;
using torneTec.Veos.Applications.VeosSimConsole.Properties;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    [Verb("i", isDefault: false, Hidden = true)]
    public sealed class Interactive : OptionsBase
    {
        [Value(index: 0, HelpText = "OSA file path")]
        public string? OsaFilePath { get; set; }
    }

    public abstract class OptionsBase
    {
        /// <summary>
        /// Help texts are looked up in Resources by property name. The host defaults to the
        /// loopback address.
        /// </summary>
        [Option('h', longName: "host", HelpText = nameof(Resources.CLI_Host), ResourceType = typeof(Resources), Default = "127.0.0.1")]
        public string? Host { get; set; }

        [Option('v', longName: "verbosity", HelpText = nameof(Resources.CLI_Verbosity), ResourceType = typeof(Resources), Default = LogLevel.Info)]
        public LogLevel MinLogLevel { get; set; } = LogLevel.Info;

        [Option('t', longName: "timeout", HelpText = "Specify a custom timeout for command.")]
        public string? Timeout { get; set; }
    }

    public abstract class StartStepOptionsBase : OptionsBase
    {
        [Value(index: 0, HelpText = "Step time", MetaName = "Step time", Required = false)]
        public string? StepTime { get; set; }

        [Option('b', longName: "blocking", HelpText = "Block until simulation paused, stopped, terminated or unloaded.")]
        public bool Blocking { get; set; }
    }
}
