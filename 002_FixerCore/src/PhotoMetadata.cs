using System;

namespace Fixer.Core
{
    public static class PhotoMetadata
    {
        public static void PreserveCandidate(byte[] original, string candidatePath, bool removeLocation) { }
        // TEMPORARY until the metadata issue lands.
        public static PhotoInformation Read(byte[] bytes) { throw new NotImplementedException(); }
        public static byte[] Apply(byte[] source, byte[] target, bool removeLocation) { throw new NotImplementedException(); }
    }
}
