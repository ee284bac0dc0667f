using System.Threading.Tasks;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A room component that must finish work (e.g. spawning the raid's encounters) before the
    /// player is placed at the entry; the scene manager awaits it and calls RecoverEntryFailure
    /// when the entry is abandoned.
    /// </summary>
    public interface IRoomEntryPreparation
    {
        Task<bool> PrepareEntryAsync(Vector3 entryPosition);

        void RecoverEntryFailure();
    }
}
