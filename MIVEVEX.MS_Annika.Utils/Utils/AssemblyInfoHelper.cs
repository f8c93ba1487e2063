using System.Reflection;

namespace MIVEVEX.MS_Annika.Utils.Utils
{
    public static class AssemblyInfoHelper
    {
        /// <summary>
        /// The version of this assembly, e.g. "1.0.0.0".
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return typeof(AssemblyInfoHelper).Assembly.GetName().Version?.ToString() ?? "";
        }
    }
}
