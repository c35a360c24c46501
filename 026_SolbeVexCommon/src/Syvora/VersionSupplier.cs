using System.CodeDom.Compiler;

namespace Syvora
{
    [GeneratedCode("module-tools", "1.1.0")]
    internal static class VersionSupplier
    {
        public const string TWO_NUMBERS_VERSION = "4.2";
        public const string THREE_NUMBERS_VERSION = "4.2.18";
        public const string FOUR_NUMBERS_VERSION = "4.2.18.1";
    }
}
