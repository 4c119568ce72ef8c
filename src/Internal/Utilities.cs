/*
 * Reports that VEOS Simulator could not run. The reason always goes to standard error. Non-blank
 * extended information is also appended, with a local timestamp, to a per-user log file in the
 * temporary folder and then echoed to standard error.
 */
using System;
using System.IO;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal static class Utilities
    {
        public static void LogCouldNotRun(string reason, string extendedInformation = "")
        {
            Console.Error.WriteLine("Could not run VEOS Simulator. Reason: " + reason);

            if (string.IsNullOrWhiteSpace(extendedInformation))
            {
                return;
            }

            var logFilePath = GetStartupErrorLogFilePath();
            try
            {
                // Uses local time with its UTC offset (K), in a fixed format with literal
                // separators, so the entries do not depend on the current culture.
                var timeStampString = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK");
                var fullLogText = timeStampString + " " + extendedInformation + Environment.NewLine +
                                  Environment.NewLine;

                // The echo comes after the file write inside the try, so if the append throws, the
                // extended text is not printed either.
                File.AppendAllText(logFilePath, fullLogText);
                Console.Error.Write(fullLogText);
            }
            catch (Exception)
            {
                // do not care for any log errors
            }
        }

        private static string GetStartupErrorLogFilePath()
        {
            var tempFolder = Path.GetTempPath();
            return Path.Combine(tempFolder, Environment.UserName + ".veos-sim.startuperror.log");
        }
    }
}
