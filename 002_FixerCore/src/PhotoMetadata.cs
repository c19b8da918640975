namespace Fixer.Core
{
    public static class PhotoMetadata
    {
        public static void PreserveCandidate(byte[] original, string candidatePath, bool removeLocation) { }
    }
}
