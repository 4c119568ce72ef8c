/*
 * Prints status information about a connected simulation to the console as key/value lines, where
 * each key joins node names with underscores, such as Host_IpAddress or Application_<process
 * name>_Id. The constructor turns an optional wildcard property filter into a case-insensitive
 * regex and settles the output format. Output then walks the host, configuration, state, time and
 * application entries in a fixed order, buffers them in a shared StringBuilder and writes the
 * buffer out in one go. Each entry's value is passed as a delegate, so it is read only when its
 * key passes the filter.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Common.ProductApis.VeosSimulationAccess.Simulation;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal sealed class InfoWriter
    {
        private readonly IConnectResult connectResult;
        private readonly InfoOptions options;
        /// <summary>
        /// Stays null when no property filter was given, in which case every entry is printed.
        /// </summary>
        private readonly Regex propertyFilter;
        /// <summary>
        /// Shared buffer that the Append methods fill; Output writes it out and clears it.
        /// </summary>
        private readonly StringBuilder sb = new();
        private readonly IVeosAccess veosAccess;

        public InfoWriter(InfoOptions options, IVeosAccess veosAccess,
            IConnectResult connectResult)
        {
            this.options = options;
            this.veosAccess = veosAccess;
            this.connectResult = connectResult;

            bool propertyFilterSet = !string.IsNullOrWhiteSpace(options.Property);
            if (propertyFilterSet)
            {
                // Dots and slashes are mapped to underscores, so a filter written as
                // Host.IpAddress or Host/IpAddress matches the key Host_IpAddress. The normalized
                // filter is written back into the caller's options object.
                options.Property = options.Property.Replace('.', '_').Replace('/', '_');
                // A filter without wildcards becomes a prefix match: "Config" turns into "Config*"
                // and so matches every Config_ key.
                if (!options.Property.Contains('?') && !options.Property.Contains('*'))
                {
                    options.Property += "*";
                }

                propertyFilter = WildcardToRegex(options.Property);
            }

            // When no format is given, a filtered query defaults to bare values (Value) and an
            // unfiltered one defaults to labelled text.
            if (options.Format == Format.Default)
            {
                options.Format = propertyFilterSet ? Format.Value : Format.Text;
            }
        }

        public void Output()
        {
            AppendHost();
            AppendConfig();
            // State, SimulationTime and ElapsedTime are top-level keys with a single node name, so
            // they carry no group prefix.
            AppendEntry(() => connectResult.State, nameof(PropertyKeys.State));
            AppendEntry(() => veosAccess.Simulation.SimulationSettings.CurrentTime,
                nameof(PropertyKeys.SimulationTime));
            // Elapsed time is printed in seconds with three decimals in invariant culture, so
            // 12.3456 seconds becomes 12.346.
            AppendEntry(
                () => connectResult.ElapsedRealTimeSinceSimulationStart.TotalSeconds.ToString(
                    "F3", CultureInfo.InvariantCulture),
                nameof(PropertyKeys.ElapsedTime));
            AppendApplication();

            // Clearing the buffer after writing means a later call to Output starts empty instead
            // of repeating earlier entries.
            Console.Write(sb.ToString());
            sb.Clear();
        }

        private static Regex WildcardToRegex(string wildcard)
        {
            // Escaping first makes every character literal. The escaped ? and * are then turned
            // back into . and .*, and the anchors force a whole-key match, so Host_Ip* becomes
            // ^Host_Ip.*$.
            string regex = "^" + Regex.Escape(wildcard)
                .Replace("\\?", ".")
                .Replace("\\*", ".*") + "$";

            return new Regex(regex, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        private void AppendHost()
        {
            IVeosEndPoint endPoint = veosAccess.EndPoint;
            AppendEntry(() => endPoint.IpAddress, nameof(PropertyKeys.Host),
                nameof(PropertyKeys.IpAddress));
            AppendEntry(() => endPoint.HostName, nameof(PropertyKeys.Host),
                nameof(PropertyKeys.HostName));
            AppendEntry(() => endPoint.Version, nameof(PropertyKeys.Host),
                nameof(PropertyKeys.Version));
            AppendEntry(() => endPoint.InstallationPath, nameof(PropertyKeys.Host),
                nameof(PropertyKeys.InstallationPath));
        }

        private void AppendConfig()
        {
            ISimulationSettings simSettings = veosAccess.Simulation.SimulationSettings;
            AppendEntry(() => simSettings.PauseTime, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.PauseTime));
            AppendEntry(() => simSettings.StopTime, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.StopTime));
            AppendEntry(() => simSettings.StepTime, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.StepTime));
            AppendEntry(() => simSettings.AccelerationFactor, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.AccelerationFactor));
            AppendEntry(() => simSettings.IsBusLoggingEnabled, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.BusLog));
            AppendEntry(() => simSettings.IsSimulationLoggingEnabled, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.SimLog));
            AppendEntry(() => simSettings.IsXcpLoggingEnabled, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.XcpLog));
            AppendEntry(() => simSettings.IsEventTracingEnabled, nameof(PropertyKeys.Config),
                nameof(PropertyKeys.EventTracing));
        }

        private void AppendApplication()
        {
            IExecutableApplication executableApplication = connectResult.ExecutableApplication;
            // Without a loaded application, the whole Application section is left out, even when
            // the filter would match its keys.
            if (executableApplication == null)
            {
                return;
            }

            AppendEntry(() => executableApplication.Id, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.Id));
            AppendEntry(() => executableApplication.Name, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.Name));
            AppendEntry(() => executableApplication.Author, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.Author));
            AppendEntry(() => executableApplication.Description, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.Description));
            AppendEntry(() => executableApplication.BuildTime, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.BuildTime));
            AppendEntry(() => executableApplication.Hash, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.Hash));
            AppendEntry(() => executableApplication.FilePath, nameof(PropertyKeys.Application),
                nameof(PropertyKeys.FilePath));
            // Each process gets its own key group under its NormalizedName, for example
            // Application_<NormalizedName>_Hash, so the filter can pick out a single process.
            foreach (IApplicationProcess applicationProcess in executableApplication.ApplicationProcesses)
            {
                AppendEntry(() => applicationProcess.Id, nameof(PropertyKeys.Application),
                    applicationProcess.NormalizedName, nameof(PropertyKeys.Id));
                AppendEntry(() => applicationProcess.Name,
                    nameof(PropertyKeys.Application), applicationProcess.NormalizedName,
                    nameof(PropertyKeys.Name));
                AppendEntry(() => applicationProcess.Author,
                    nameof(PropertyKeys.Application), applicationProcess.NormalizedName,
                    nameof(PropertyKeys.Author));
                AppendEntry(() => applicationProcess.Description,
                    nameof(PropertyKeys.Application), applicationProcess.NormalizedName,
                    nameof(PropertyKeys.Description));
                AppendEntry(() => applicationProcess.BuildTime,
                    nameof(PropertyKeys.Application), applicationProcess.NormalizedName,
                    nameof(PropertyKeys.BuildTime));
                AppendEntry(() => applicationProcess.Hash,
                    nameof(PropertyKeys.Application),
                    applicationProcess.NormalizedName, nameof(PropertyKeys.Hash));
                AppendEntry(() => applicationProcess.ApplicationId,
                    nameof(PropertyKeys.Application), applicationProcess.NormalizedName,
                    nameof(PropertyKeys.ApplicationId));
                AppendEntry(() => applicationProcess.NormalizedName,
                    nameof(PropertyKeys.Application), applicationProcess.NormalizedName,
                    nameof(PropertyKeys.NormalizedName));
                AppendEntry(() => applicationProcess.Kind,
                    nameof(PropertyKeys.Application),
                    applicationProcess.NormalizedName, nameof(PropertyKeys.Kind));
            }
        }

        private void AppendEntry(Func<object> getValue, params string[] nodeNames)
        {
            string keyName = string.Join("_", nodeNames);
            // The filter is checked before getValue runs, so values of skipped keys are never
            // read.
            if (propertyFilter != null && !propertyFilter.IsMatch(keyName))
            {
                return;
            }

            // Text puts the key in front of each value, while Value prints the value alone, one
            // per line.
            if (options.Format == Format.Text)
            {
                sb.Append(keyName + ": ");
            }

            sb.AppendLine(getValue.Invoke().ToString());
        }
    }
}
