/*
 * Declares the same three PeldaliaDxva2.dll entry points as PeldaliaDxva2_X64 for a 32-bit
 * process, selected when the form's isX64 is false.
 */
using System.Runtime.InteropServices;

namespace DisplaySettings
{

    internal class PeldaliaDxva2_X86
    {
        /// <summary>
        /// Relative path to the 32-bit build of the same DLL, in the x86 folder.
        /// </summary>
        public const string DLLNAME_HUIONDXVA2 = "..\\x86\\PeldaliaDxva2.dll";

        [DllImport(DLLNAME_HUIONDXVA2, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern System.IntPtr selectPeldaliaScreen();

        [DllImport(DLLNAME_HUIONDXVA2, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool PeldaliaGetVCPFeatureAndVCPFeatureReply(byte bVCPCode, ref uint dwCurrentValue, ref uint dwMaximumValue);

        [DllImport(DLLNAME_HUIONDXVA2, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool PeldaliaSetVCPFeature(byte bVCPCode, uint dwNewValue);
    }
}
