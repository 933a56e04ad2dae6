/*
 * Reads an assembly's file version through a generic helper that looks up one attribute type on
 * the assembly and turns it into a string with a caller-supplied selector.
 */
using System;
using System.Reflection;

namespace PELMEVEL.Cardio.DCPServer.Common
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The file version of the given assembly.
        /// </summary>
        public static string GetFileVersion(this Assembly assembly)
        {
            return GetAssemblyAttribute<AssemblyFileVersionAttribute>(assembly, a => a.Version);
        }

        private static string GetAssemblyAttribute<T>(Assembly assembly, Func<T, string> value) where T : Attribute
        {
            // When the assembly has no such attribute this is null, so the selector given by
            // GetFileVersion throws when it reads Version.
            var attribute = (T)Attribute.GetCustomAttribute(assembly, typeof(T));
            return value.Invoke(attribute);
        }
    }
}
