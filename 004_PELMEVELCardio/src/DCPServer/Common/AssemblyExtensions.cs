using System;
using System.Reflection;

namespace PELMEVEL.Cardio.DCPServer.Common
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The assembly argument is never read; the version always comes from the assembly holding
        /// this class.
        /// </summary>
        public static string GetFileVersion(this Assembly assembly)
        {
            return GetExecutingAssemblyAttribute<AssemblyFileVersionAttribute>(a => a.Version);
        }

        private static string GetExecutingAssemblyAttribute<T>(Func<T, string> value) where T : Attribute
        {
            var attribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            return value.Invoke(attribute);
        }
    }
}
