// Stand-in for the maker's VeosCore library: only the exception the console uses.
namespace torneTec.Veos.Libraries.VeosCore.Exceptions;

/// <summary>
/// An error whose message is meant for the user.
/// </summary>
public class VeosCoreException(string message) : Exception(message);
