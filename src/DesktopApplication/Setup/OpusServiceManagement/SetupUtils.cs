/*
 * Builds the temp folder and file paths that the stop and start runs share for the list of stopped
 * services.
 */
using System.IO;

namespace DesktopApplication.Setup.OpusServiceManagement
{
    public class SetupUtils
    {
        public const string OpusOnlineServicesFileName = "OpusOnlineServices.txt";
        public const string OpusOnlineSetupTempFolder = "OpusOnlineSetup";

        /// <summary>
        /// Path.GetTempPath ends with a separator, e.g. "C:\Temp\" gives
        /// "C:\Temp\OpusOnlineSetup\OpusOnlineServices.txt"; both runs must see the same temp path
        /// to share the list.
        /// </summary>
        public static string GetTempOpusOnlineFilePath()
        {
            return Path.GetTempPath() + OpusOnlineSetupTempFolder + "\\" + OpusOnlineServicesFileName;
        }

        public static string GetTempOpusOnlineFolderPath()
        {
            return Path.GetTempPath() + OpusOnlineSetupTempFolder + "\\";
        }
    }
}
