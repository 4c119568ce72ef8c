/*
 * Scans for VEOS Simulator endpoints through the factory, bounded by the caller's CallOptions. The
 * endpoints are printed to standard output as an ASCII table with a header row and one row per
 * endpoint, or as a single message when none are found.
 */
using System;
using torneTec.Common.ProductApis.VeosSimulationAccess;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal sealed class ScanResultWriter
    {
        #region Fields

        private readonly IVeosAccessFactory _veosAccessFactory;

        #endregion

        #region Construction

        public ScanResultWriter(IVeosAccessFactory veosAccessFactory)
        {
            _veosAccessFactory = veosAccessFactory;
        }

        #endregion

        #region Methods

        public void Output(CallOptions callOptions)
        {
            var scanResult = _veosAccessFactory.ScanForVeosEndPoints(callOptions);
            var endpoints = scanResult.EndPoints;

            // An empty result prints only a message, so the header row is never printed on its
            // own.
            if (endpoints.Count == 0)
            {
                Console.WriteLine("Could not find VEOS Simulators in same subnet.");
                return;
            }

            var table = new AsciiTable();

            table.AddRow("Host Name", "IP Address", "Version", "Installation Root");

            foreach (var endpoint in endpoints)
            {
                // Each endpoint's IP address and version are turned into text with ToString to
                // fill the string cells of the table.
                table.AddRow(
                    endpoint.HostName,
                    endpoint.IpAddress.ToString(),
                    endpoint.Version.ToString(),
                    endpoint.InstallationPath);
            }

            Console.Write(table.GetFormattedOutput());
        }

        #endregion
    }
}
