using System.CodeDom.Compiler;

namespace Syvora {
	///-------------------------------------------------------------------------------------------------
	/// <summary>   A C# code file to contains version information pertaining to the build target version. </summary>
	///-------------------------------------------------------------------------------------------------
	[GeneratedCode("module-tools", "1.1.0")]
	internal static class VersionSupplier {

		///-------------------------------------------------------------------------------------------------
		/// <summary>   The version with two numbers. </summary>
		///-------------------------------------------------------------------------------------------------
		public const string TWO_NUMBERS_VERSION = "4.1";
		
		///-------------------------------------------------------------------------------------------------
		/// <summary>   The version with three numbers. </summary>
		///-------------------------------------------------------------------------------------------------
		public const string THREE_NUMBERS_VERSION = "4.1.0";
		
		///-------------------------------------------------------------------------------------------------
		/// <summary>   The version with four numbers. </summary>
		///-------------------------------------------------------------------------------------------------
		public const string FOUR_NUMBERS_VERSION = "4.1.0.3";
	}
}
