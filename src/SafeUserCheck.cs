using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;

namespace torneTec.Veos.Applications.VeosSimConsole
{
    /// <summary>
    /// Value-object for checking linux root access.
    /// </summary>
    internal sealed class SafeUserCheck
    {
        /// <summary>
        /// Executes an action if the current user is root or executed via sudo.
        /// </summary>
        public void ExecuteIfRoot(Action actionToExecute)
        {
            // Always skipped on Windows, where the root check does not apply.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // Either UID 0 or a complete set of sudo variables counts as root.
            if (!CurrentUserIsRoot() && !CurrentUserIsSubstitutedRoot())
            {
                return;
            }

            actionToExecute?.Invoke();
        }

        /// <summary>
        /// Return whether the current executing user is root or not.
        /// </summary>
        private static bool CurrentUserIsRoot()
        {
            // The process's effective user id is asked, not the UID variable, which shells do not
            // export and a user can set.
            return Environment.IsPrivilegedProcess;
        }

        /// <summary>
        /// Return whether the current executing user is a by sudo substituted root or not.
        /// </summary>
        private static bool CurrentUserIsSubstitutedRoot()
        {
            // All four sudo variables have to be present, and their values are not checked.
            return HasAllEnvironmentVariables("SUDO_UID", "SUDO_GID", "SUDO_COMMAND", "SUDO_USER");
        }

        /// <summary>
        /// Compares an environment variable with a specified value.
        /// </summary>
        private static bool CompareEnvironmentVariable(string name, string value)
        {
            var envValue = Environment.GetEnvironmentVariable(name);

            return !string.IsNullOrWhiteSpace(envValue) && StringComparer.InvariantCulture.Equals(value, envValue);
        }

        /// <summary>
        /// Returns whether the environment has some specific variables.
        /// </summary>
        private static bool HasAllEnvironmentVariables(params string[] variables)
        {
            // An empty list returns false, so an empty query never counts as a match.
            if (variables == null || variables.Length == 0)
            {
                return false;
            }

            IDictionary envVars = Environment.GetEnvironmentVariables();

            return variables.All(item => envVars.Contains(item));
        }
    }
}
