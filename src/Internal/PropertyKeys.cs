/*
 * Lists the name parts that keys for the host, the simulation settings, the state and the
 * application are built from. The members have no explicit values, so each one's number follows
 * its declaration order from zero: Host is 0 and Kind is 27.
 */
namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    /// <summary>
    /// Node names of the info entries' keys, joined with '_' (e.g. Host_IpAddress).
    /// </summary>
    internal enum PropertyKeys
    {
        Host,
        IpAddress,
        HostName,
        Version,
        InstallationPath,
        Config,
        PauseTime,
        StopTime,
        StepTime,
        AccelerationFactor,
        BusLog,
        SimLog,
        XcpLog,
        EventTracing,
        State,
        SimulationTime,
        ElapsedTime,
        Application,
        Id,
        Name,
        Author,
        Description,
        BuildTime,
        Hash,
        FilePath,
        ApplicationId,
        NormalizedName,
        Kind,
    }
}
