using System.Text;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A hash of strings that is the same on every run and platform (FNV-1a over UTF-8, with a
    /// separator between parts), for seeds derived from ids.
    /// </summary>
    public static class ExtractionStableHash
    {
        public static int ComputeInt32(params string[] parts)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (string part in parts ?? new string[0])
                {
                    foreach (byte b in Encoding.UTF8.GetBytes(part ?? string.Empty))
                    {
                        hash = (hash ^ b) * 16777619;
                    }

                    hash = (hash ^ 0x1F) * 16777619;
                }

                return (int)hash;
            }
        }
    }
}
