using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Builds an operation id from its kind and the ids it acts on, e.g.
    /// "container.transfer:raid-1:crate-2". Null parts read as empty.
    /// </summary>
    public static class ExtractionOperationId
    {
        public static string Create(string kind, params string[] parts)
        {
            if (string.IsNullOrWhiteSpace(kind))
            {
                throw new ArgumentException("Operation kind is required.", nameof(kind));
            }

            return parts == null || parts.Length == 0 ? kind : kind + ":" + string.Join(":", Array.ConvertAll(parts, p => p ?? string.Empty));
        }
    }
}
