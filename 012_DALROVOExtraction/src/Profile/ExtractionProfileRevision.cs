using System.Security.Cryptography;
using System.Text;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The revision of a stored profile: the SHA-256 of its text, or "missing" when there is no
    /// file. A commit names the revision it was drafted from, so a change in between is noticed.
    /// </summary>
    public static class ExtractionProfileRevision
    {
        public const string Missing = "missing";

        public static string FromJson(string json)
        {
            if (json == null)
            {
                return Missing;
            }

            return System.Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        }
    }
}
