namespace Syvora
{
    using System.CodeDom.Compiler;

    /// <summary>
    /// Provides constant values for version using differents formatting.
    /// </summary>
    [GeneratedCode("module-tools", "1.1.0")]
    internal static class VersionSupplier
    {
        public const string TWO_NUMBERS_VERSION = "4.4";
        
        public const string THREE_NUMBERS_VERSION = "4.4.12";
        
        public const string FOUR_NUMBERS_VERSION = "4.4.12.1";
    }
}
