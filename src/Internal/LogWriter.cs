/*
 * Prints logs of a connected simulator. With no log file name in the options, it lists the file
 * names from the connect result. Otherwise it fetches that one file over FTP and writes its bytes
 * to standard output. The file list and the FTP port come from the connect result, and the host
 * from the end point's IP address.
 */
using torneTec.Common.ProductApis.VeosSimulationAccess;
using torneTec.Veos.Applications.VeosSimConsole.Properties;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using FluentFTP;
using System;
using System.IO;
using System.Linq;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal sealed class LogWriter
    {
        private readonly ShowLogOptions options;
        private readonly IVeosAccess veosAccess;
        private readonly IConnectResult connectResult;

        public LogWriter(ShowLogOptions options, IVeosAccess veosAccess, IConnectResult connectResult)
        {
            this.options = options;
            this.veosAccess = veosAccess;
            this.connectResult = connectResult;
        }

        public void Output()
        {
            if (string.IsNullOrWhiteSpace(options.LogFileName))
            {
                OutputAllLogNames();
                return;
            }

            OutputSpecificLogContent();
        }

        private void OutputAllLogNames()
        {
            foreach (var file in connectResult.Files)
            {
                Console.WriteLine(Path.GetFileName(file.FullServerFilePath));
            }
        }

        private void OutputSpecificLogContent()
        {
            // Matches on the file-name part only, ignoring case, and takes the first match. No
            // match throws, with the resource message naming the requested file.
            var file = connectResult.Files.FirstOrDefault(file => string.Equals(Path.GetFileName(file.FullServerFilePath), options.LogFileName, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException(string.Format(Resources.Program_CouldNotFindLogFile, options.LogFileName));

            var host = veosAccess.EndPoint.IpAddress.ToString();
            var port = file.Port;

            // Logs in anonymously on the port listed for that file.
            using var ftpClient = new FtpClient(host, "anonymous", "anonymous", port);

            ftpClient.Connect();

            // Downloaded to a temp file first, then copied raw to standard output, so the bytes
            // are printed unchanged; the temp file is deleted afterwards, whatever the outcome.
            var tempFile = Path.GetTempFileName();
            try
            {
                var downloadResult = ftpClient.DownloadFile(tempFile, file.RelativeServerFilePath);
                // Any status other than Success becomes an exception, and the finally block still
                // deletes the temp file.
                if (downloadResult != FtpStatus.Success)
                {
                    throw new VeosCoreException("Could not download file.");
                }

                using var fileStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read);
                using var consoleStream = Console.OpenStandardOutput();

                fileStream.CopyTo(consoleStream);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }
    }
}
