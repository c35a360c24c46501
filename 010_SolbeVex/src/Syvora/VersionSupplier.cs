namespace Syvora
{
    using System.CodeDom.Compiler;

    [GeneratedCode("module-tools", "1.1.0")]
    internal static class VersionSupplier
    {
        public const string TWO_NUMBERS_VERSION = "4.2";
        public const string THREE_NUMBERS_VERSION = "4.2.2";
        public const string FOUR_NUMBERS_VERSION = "4.2.2.2";
    }
}
