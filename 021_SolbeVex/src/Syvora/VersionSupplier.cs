#pragma warning disable 1591

namespace Syvora {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("module-tools", "1.1.0")]
    internal static class VersionSupplier {
        public const string TWO_NUMBERS_VERSION = "4.1";
        public const string THREE_NUMBERS_VERSION = "4.1.0";
        public const string FOUR_NUMBERS_VERSION = "4.1.0.3";
    }
}
#pragma warning restore 1591
