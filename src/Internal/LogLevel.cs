namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The LogLevels of the VeosSim console application.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1602:EnumerationItemsMustBeDocumented", Justification = "Serves just as a basic choice with standard <see cref=\"LogLevel\"/>'s.")]
    public enum LogLevel
    {
        /// <inheritdoc cref="BasicLogger.Logger.LogLevel.Trace"/>
        Trace,

        /// <inheritdoc cref="BasicLogger.Logger.LogLevel.Info"/>
        Info,

        /// <inheritdoc cref="BasicLogger.Logger.LogLevel.Warning"/>
        Warning,

        /// <inheritdoc cref="BasicLogger.Logger.LogLevel.Error"/>
        Error,
    }
}
