/*
 * Writes simulator messages to standard output as plain text while an instance is alive. The
 * constructor subscribes to the factory's Message event and Dispose unsubscribes. Each message and
 * its children are filtered by minimum level and prefixed with a fixed-width level tag.
 * InteractiveConsole also uses Convert to map severities to levels.
 */
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Common.ProductApis.VeosSimulationAccess.Messages;
using System;
using System.Diagnostics.CodeAnalysis;
using IMessage = torneTec.Common.ProductApis.VeosSimulationAccess.Messages.IMessage;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal sealed class MessageWriter : IDisposable
    {
        private readonly LogLevel minLogLevel;
        private readonly IVeosAccessFactory veosAccessFactory;

        public MessageWriter(IVeosAccessFactory veosAccessFactory, LogLevel minLogLevel)
        {
            this.veosAccessFactory = veosAccessFactory;
            this.minLogLevel = minLogLevel;

            // This sets a property of the shared factory, so it applies to every subscriber, not
            // only this writer.
            this.veosAccessFactory.MinimalSeverity = Severity.ApiError;
            this.veosAccessFactory.Message += OnMessageReceived;
        }

        public void Dispose()
        {
            veosAccessFactory.Message -= OnMessageReceived;
        }

        /// <summary>
        /// Any severity other than Information, Warning and Error maps to Trace.
        /// </summary>
        public static LogLevel Convert(Severity severity)
        {
            return severity switch
            {
                Severity.Information => LogLevel.Info,
                Severity.Warning => LogLevel.Warning,
                Severity.Error => LogLevel.Error,
                _ => LogLevel.Trace
            };
        }

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        private static string LogLevelToString(LogLevel logLevel)
        {
            // Every tag is five characters, padded with a space where needed, so message text
            // always starts in the same column.
            return logLevel switch
            {
                LogLevel.Error => "ERROR",
                LogLevel.Warning => "WARN ",
                LogLevel.Info => "INFO ",
                _ => "TRACE"
            };
        }

        private void OnMessageReceived(object? sender, MessageEventArgs e)
        {
            OutputMessage(e.Message);
        }

        /// <summary>
        /// Null messages are skipped. A filtered message hides its children too, and each nesting
        /// level adds two spaces after the tag.
        /// </summary>
        private void OutputMessage(IMessage? message, string indent = "")
        {
            if (message == null)
            {
                return;
            }

            var level = Convert(message.Severity);
            if (level < minLogLevel)
            {
                return;
            }

            Console.WriteLine(LogLevelToString(level) + " " + indent + message.MessageText);

            foreach (var child in message.Children)
            {
                OutputMessage(child, indent + "  ");
            }
        }
    }
}
