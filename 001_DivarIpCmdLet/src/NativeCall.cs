/*
 * Wraps the native cdecl extractPackage export of FWFileExtractor; its unsigned status is zero on
 * success, which is how ExpandFWFile interprets it.
 */
using System.Runtime.InteropServices;

namespace DivarIpCmdLet
{
    public static class NativeCall
    {
        const string DllFilePath = "FWFileExtractor";

        [DllImport(DllFilePath, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort extractPackage(string srcPkg, string dstDir);

        public static ushort ExpandFwFile(string src, string dst)
        {
            return extractPackage(src, dst);
        }
    }
}
