// ReSharper disable CheckNamespace

namespace Syvora
{
    using System.CodeDom.Compiler;

    /// <summary>
    /// Component version supplier with its different values for different format.
    /// </summary>
    /// <remarks>
    /// This class is provided by execution of VersionSupplierTemplate.tt Text Template.
    /// It provides a way to consume version information at build time and lets the 
    /// basis for usage at run time. Version information at run time is more complex to 
    /// manage as it depends of how it is packaged and supported.
    /// To do those operations each solution and component providing a different 
    /// view over the component or solution/package they help to build.
    /// Those three packages have the following objectives: 
    /// 			1. Component package because it’s a live system. 
    /// 				I.e. you can update the product without service interruption. 
    /// 				Just replace components and restart processes. 
    /// 				The version needs to handle higher granularity at a component level. 
    /// 			2. Productized package for QA validation and mainly support on production services
    /// 			3. Product package because the delivered product 
    /// 				is an image with nearly no life cycle for the product itself.
    /// </remarks>
    [GeneratedCode("module-tools", "1.1.0")]
    static internal class VersionSupplier
    {
        #region Constants

        /// <summary>
        /// The version scheme is major.minor.[BuildNo] for standard release 
        /// or major.minor.[BuildNo] + "beta"  for beta release.
        /// If release is a major version, then minor is set 0.
        /// BuildNo is two digits tall, left pad with zero if 
        /// needed.
        /// Major, minor are numerics. Minor can be any size.
        /// Major is one digit tall.
        /// </summary>
        public const string TWO_NUMBERS_VERSION = "1.3";

        /// <summary>
        /// IMPORTANT: Jenkins and FAMS understand .Net version, 
        /// so it should be accurate
        /// Format like "1.2.3" for assembly version (exe, dll, et cetera)
        /// Fourth release number not supported.
        /// </summary>
        public const string THREE_NUMBERS_VERSION = "1.3.0";

        /// <summary>
        /// Format like "1.2.3.4".
        /// Four numbers version support only used by the components 
        /// in the case where they are loaded as components within 
        /// a third party host.
        /// </summary>
        public const string FOUR_NUMBERS_VERSION = "1.3.0.4";

        #endregion
    }
}
