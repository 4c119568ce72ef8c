// Stand-in for the maker's CliCore library: only the members Program calls, built on
// CommandLineParser.
using System.Text.RegularExpressions;
using CommandLine;
using CommandLine.Text;

namespace torneTec.Veos.Libraries.CliCore;

/// <summary>
/// The environment the process was started in.
/// </summary>
public sealed class InheritedProcessEnvironment
{
    public string CurrentDirectory => Environment.CurrentDirectory;
}

public sealed class RuntimeApplicationPropertyFactory(InheritedProcessEnvironment environment)
{
    public ICommandLineApplicationProperties GetPropertiesOfProcess(string? applicationName) =>
        new CommandLineApplicationProperties(new CommandLineCommands(environment));

    private sealed record CommandLineApplicationProperties(CommandLineCommands Commands) : ICommandLineApplicationProperties;
}

public interface ICommandLineApplicationProperties
{
    CommandLineCommands Commands { get; }
}

public sealed class CommandLinePreProcessor
{
    /// <summary>
    /// When set, an argument "@path" is replaced by the arguments written in that file.
    /// </summary>
    public bool IsResponseFileParsingEnabled { get; set; }
}

/// <summary>
/// Maps each options type (a CommandLineParser verb) to the handler whose value becomes the exit
/// code.
/// </summary>
public sealed class CommandLineCommands(InheritedProcessEnvironment environment)
{
    private readonly Dictionary<Type, Func<object, byte>> handlers = new();
    private readonly List<string> exitCodes = new() { "Exit codes:" };

    public CommandLinePreProcessor PreProcessor { get; } = new();

    public CommandLineCommands Map<T>(Func<T, byte> handler)
    {
        handlers[typeof(T)] = options => handler((T)options);
        return this;
    }

    public CommandLineCommands DocumentExitCode(byte exitCode, string description)
    {
        exitCodes.Add($"  {exitCode}  {description}");
        return this;
    }

    public int Execute(string[] args)
    {
        if (PreProcessor.IsResponseFileParsingEnabled)
        {
            args = args.SelectMany(ExpandResponseFile).ToArray();
        }

        using var parser = new Parser(settings =>
        {
            settings.CaseInsensitiveEnumValues = true;
            settings.HelpWriter = null;
        });
        var result = parser.ParseArguments(args, handlers.Keys.ToArray());
        if (result is Parsed<object> parsed)
        {
            return handlers[parsed.Value.GetType()](parsed.Value);
        }

        var helpText = HelpText.AutoBuild(result).AddPostOptionsLines(exitCodes);
        var isHelp = result.Errors.All(error => error is HelpRequestedError or HelpVerbRequestedError or VersionRequestedError);
        (isHelp ? Console.Out : Console.Error).WriteLine(helpText);
        return isHelp ? 0 : 1;
    }

    private IEnumerable<string> ExpandResponseFile(string argument)
    {
        if (!argument.StartsWith('@'))
        {
            return [argument];
        }

        var text = File.ReadAllText(Path.Combine(environment.CurrentDirectory, argument[1..]));
        return Regex.Matches(text, "\"([^\"]*)\"|\\S+")
            .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value);
    }
}
