namespace Syvora
{
    using System.CodeDom.Compiler;

    /// <summary>
    /// An auto-generated version number. Please do not change anything in this file for it will be overwritten.
    /// </summary>
    [GeneratedCode("module-tools", "1.1.0")]
    internal static class VersionSupplier
    {
        /// <summary>Supplies a two numbers version. Eg. major.minor.</summary>
        public const string TWO_NUMBERS_VERSION = "4.4";

        /// <summary>Supplies a three numbers version. Eg. major.minor.revision.</summary>
        public const string THREE_NUMBERS_VERSION = "4.4.4";

        /// <summary>Supplies a four numbers version. Eg. major.minor.revision.build.</summary>
        public const string FOUR_NUMBERS_VERSION = "4.4.4.2";
    }
}
