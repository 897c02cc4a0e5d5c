/*
 * Holds two static build strings: a scanner model name and a component installer patch value.
 */
namespace VRSPatchUtil
{
    class BuildDef
    {
        public static string ScannerName = "Canon DR-S150";
        public static string ComponentInstallerPatch = "1";
    }
}
