using System;

namespace Fixer.Tests
{
    // TEMPORARY: fixtures of later issues, replaced when those land.
    internal static partial class Program
    {
        static byte[] RestartJpeg(int width, int height, int hf, int vf, int interval, int damaged) { throw new NotImplementedException(); }
        static void MakeJpegRegionCases(string directory) { throw new NotImplementedException(); }
        static void MakeDngCases(string directory) { throw new NotImplementedException(); }
        static void RunDngRecoveryTests() { }
    }
}
