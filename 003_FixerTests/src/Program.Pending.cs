using System;

namespace Fixer.Tests
{
    // TEMPORARY: fixtures of later issues, replaced when those land.
    internal static partial class Program
    {
        static void MakeDngCases(string directory) { throw new NotImplementedException(); }
        static void RunDngRecoveryTests() { }
    }
}
