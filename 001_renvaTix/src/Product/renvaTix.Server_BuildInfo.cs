/*
 * Holds build number and version values as compile-time constants, in both numeric and string
 * forms, for code inside this assembly.
 */
namespace renvaTix.Product
{
    using System.Resources;
    
    
    internal class BuildInfo
    {
        
        public const string BuildDateStr = "12/20/2007 14:47:01";

        public const int BuildNumber = 632;

        /// <summary>
        /// Matches BuildNumber as text; nothing links the two, so change both together.
        /// </summary>
        public const string BuildNumberStr = "632";

        public const string ProductVersionStr = "6.0.632.0";

        public const uint ProductVersion = 100663296;

        public const string ProductVersionDisplayString = "6.0";

        public const string FileVersionStr = "6.0.632.0";
    }
}
