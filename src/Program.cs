/*
 * Entry point of the console tool. It sets UTF-8 output and invariant culture, maps each
 * command-line options type to its handler, documents the exit codes, refuses to run as root, and
 * then runs the command chosen by the arguments, returning that command's exit code. Any exception
 * that escapes this path is logged and turned into exit code 1.
 */
using System;
using System.Globalization;
using System.Text;
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Veos.Applications.VeosSimConsole.Internal;
using torneTec.Veos.Applications.VeosSimConsole.Properties;
using torneTec.Veos.Libraries.CliCore;
using torneTec.Veos.Libraries.VeosCore.Exceptions;

namespace torneTec.Veos.Applications.VeosSimConsole
{
    internal static class Program
    {
        /// <summary>
        /// Process exit codes, registered with DocumentExitCode below; 0 means success.
        /// </summary>
        internal const byte ExitCodeError = 1;
        internal const byte ExitCodeSuccess = 0;
        internal const byte ExitCodeMissingOsaFile = 2;
        internal const byte ExitCodeOsaFileNotFound = 3;

        private static int Main(string[] args)
        {
            try
            {
                Console.OutputEncoding = Encoding.UTF8;
                // Setting invariant culture for all threads keeps number and date formatting the
                // same on any machine.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

                InheritedProcessEnvironment processEnvironment = new();
                RuntimeApplicationPropertyFactory propertyFactory = new(processEnvironment);
                ICommandLineApplicationProperties applicationProperties =
                    propertyFactory.GetPropertiesOfProcess(null);

                OptionsHandler optionsHandler = new(VeosAccessFactory.Instance);
                InteractiveConsole interactiveConsole = new();

                // Lets arguments be read from response files during command-line preprocessing.
                applicationProperties.Commands.PreProcessor.IsResponseFileParsingEnabled = true;

                applicationProperties.Commands.Map<ConfigOptions>(optionsHandler.Config)
                    .Map<Interactive>(interactiveConsole.Listen)
                    .Map<LoadOptions>(optionsHandler.Load)
                    .Map<UnloadOptions>(optionsHandler.Unload)
                    .Map<StartOptions>(optionsHandler.Start)
                    .Map<StopOptions>(optionsHandler.Stop)
                    .Map<PauseOptions>(optionsHandler.Pause)
                    .Map<StepOptions>(optionsHandler.Step)
                    .Map<ShowLogOptions>(optionsHandler.ShowLog)
                    .Map<InfoOptions>(optionsHandler.Info)
                    .Map<ScanOptions>(optionsHandler.Scan)
                    .Map<UpOptions>(optionsHandler.Up)
                    .Map<DownOptions>(optionsHandler.Down)
                    .DocumentExitCode(ExitCodeSuccess, "Operation completed successfully")
                    .DocumentExitCode(ExitCodeError, "An error occurred during the operation")
                    .DocumentExitCode(ExitCodeMissingOsaFile,
                        "Could not load OSA file, because no OSA file was specified")
                    .DocumentExitCode(ExitCodeOsaFileNotFound,
                        "Could not load OSA file, because the OSA file does not exist");

                // The root check runs after the commands are mapped but before Execute, so no
                // command runs as root. The thrown VeosCoreException lands in the catch below and
                // yields exit code 1.
                new SafeUserCheck().ExecuteIfRoot(() => throw new VeosCoreException(Resources.ShouldNotRunAsRootUser));

                return applicationProperties.Commands.Execute(args);
            }
            catch (Exception ex)
            {
                // A VeosCoreException message is shown as it is. Any other exception is logged as
                // an unexpected error, with its full text, including the stack trace, as detail.
                if (ex is VeosCoreException veosCoreException)
                {
                    Utilities.LogCouldNotRun(veosCoreException.Message, string.Empty);
                }
                else
                {
                    Utilities.LogCouldNotRun("Unexpected error.", ex.ToString());
                }

                return ExitCodeError;
            }
        }
    }
}
