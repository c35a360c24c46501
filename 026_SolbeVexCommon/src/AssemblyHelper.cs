using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SolbeVex.Common
{
    /// <summary>
    /// Facts about the calling assembly and the application's folders.
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// The folder of the calling assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentDirectory()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetCallingAssembly().CodeBase).LocalPath);
        }

        /// <summary>
        /// The base folder of the application domain, without a trailing separator.
        /// </summary>
        public static string GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The build date held in the calling assembly's version (see Utilities.GetBuildDate).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime GetBuildDate()
        {
            return Utilities.GetBuildDate(Assembly.GetCallingAssembly().GetName().Version);
        }

        /// <summary>
        /// The calling assembly's version, e.g. "4.4.9.0".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetBuildVersion()
        {
            return Assembly.GetCallingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The product name (AssemblyProduct) of the calling assembly, else its name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetAssemblyProduct()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            return product == null ? assembly.GetName().Name : product.Product;
        }
    }
}
