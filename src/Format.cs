namespace torneTec.Veos.Applications.VeosSimConsole
{
    /// <summary>
    /// Output format of the info command.
    /// </summary>
    internal enum Format
    {
        /// <summary>
        /// Text prints "name: value" lines; Value prints the value alone.
        /// </summary>
        Text = 0,
        Value = 1,
    }
}
