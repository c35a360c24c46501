using System;
using System.CodeDom.Compiler;

namespace Syvora
{
    /// <summary>
    /// Class to supply Version data.
    ///  
    ///   Version formatting is specified by MAJOR.MINOR.BUILD.REVISION.
    /// </summary>
    [GeneratedCode("module-tools", "1.1.0")]
    internal static class VersionSupplier
    {
        /// <summary>
        /// Gets a string representation of the current version that has 2 numbers specified.
        /// </summary>
        public const string TWO_NUMBERS_VERSION = "1.3";

        /// <summary>
        /// Gets a string representation of the current version that has 3 numbers specified.
        /// </summary>
        public const string THREE_NUMBERS_VERSION = "1.3.0";

        /// <summary>
        /// Gets a string representation of the current version that has 4 numbers specified.
        /// </summary>
        public const string FOUR_NUMBERS_VERSION = "1.3.0.4";
    }
}
