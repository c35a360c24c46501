namespace SolbeVex.Common.Wcf.Services
{
    /// <summary>
    /// Just a collection of commonly used Wcf Service Names.
    /// </summary>
    public class CommonServiceNames
    {
        /// <summary>
        /// The wcf service finder
        /// </summary>
		public const string ServiceFinder = "WcfServiceFinder";

        /// <summary>
        /// The shared logging service
        /// </summary>
        public const string LoggerService = "LoggerService";
    }
}
