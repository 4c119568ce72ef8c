namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    /// <summary>
    /// Defines various options for outputting simulation data.
    /// </summary>
    public enum Format
    {
        /// <summary>
        /// Default formatting mode. The type is automatically determined from the data's textual representation.
        /// </summary>
        Default,

        /// <summary>
        /// Always print as text.
        /// </summary>
        Text,

        /// <summary>
        /// Always print as numeric value without decimal places or scientific expression.
        /// </summary>
        Value
    }
}
