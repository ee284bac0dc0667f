/*
 * A drone service for each owner Core: a readiness flag, refresh and clear calls, and a read-only
 * list of active ability snapshots.
 */
using System.Collections.Generic;

namespace DALROVO
{
    public interface IDroneRuntimeService
    {
        bool IsReady { get; }
        void RefreshSelection(CoreSystem.Core ownerCore);
        void Clear(CoreSystem.Core ownerCore);
        IReadOnlyList<DroneRuntimeAbilitySnapshot> GetActiveAbilities(CoreSystem.Core ownerCore);
    }
}
