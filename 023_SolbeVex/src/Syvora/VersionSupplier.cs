using System.CodeDom.Compiler;

namespace Syvora
{
	/// <summary>
	/// Defines versions related information.
	/// </summary>
	[GeneratedCode("module-tools", "1.1.0")]
	internal static class VersionSupplier
	{
		/// <summary>
		/// Defines the modules's two numbers version.
		/// </summary>
		public const string TWO_NUMBERS_VERSION = "4.1";

		/// <summary>
		/// Defines the modules's three numbers version.
		/// </summary>
        public const string THREE_NUMBERS_VERSION = "4.1.3";
		
		/// <summary>
		/// Defines the modules's four numbers version.
		/// </summary>
        public const string FOUR_NUMBERS_VERSION = "4.1.3.7";
	}
}
