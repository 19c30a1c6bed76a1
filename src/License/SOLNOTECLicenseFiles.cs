using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// The assembly's informational version (without build metadata after '+'), else its file
        /// version, else "".
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            string version = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                ?? string.Empty;
            int plus = version.IndexOf('+');
            return plus < 0 ? version : version.Substring(0, plus);
        }
    }
}
