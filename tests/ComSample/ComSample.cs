/*
 * Declares one public COM-visible class with a fixed GUID.
 */
using System.Runtime.InteropServices;

namespace ComSample
{
    [ComVisible(true)]
    [Guid("5B0E7C2A-3F61-4D8E-9A47-1C2B3D4E5F60")]
    public class Scanner
    {
    }
}
