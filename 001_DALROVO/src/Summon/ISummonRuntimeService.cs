/*
 * Declares the service that tracks summons per owner Core, letting callers count, list, check and
 * clear them, and map a summon's Core to its handle.
 */
using DALROVO.CoreSystem;
using System.Collections.Generic;

namespace DALROVO.Summon
{
    public interface ISummonRuntimeService
    {
        bool IsReady { get; }

        /// <summary>
        /// The group key and entity name default to null, so callers may leave out either one.
        /// </summary>
        int GetSummonCount(DALROVO.CoreSystem.Core owner, string summonGroupKey = null, string entityName = null);
        IReadOnlyList<ISummonRuntimeHandle> GetSummons(DALROVO.CoreSystem.Core owner, string summonGroupKey = null, string entityName = null);
        bool IsOwnedSummon(DALROVO.CoreSystem.Core owner, DALROVO.CoreSystem.Core summonCore);
        /// <summary>
        /// Unlike the query methods, both filters must be passed here, even if null.
        /// </summary>
        void ClearSummons(DALROVO.CoreSystem.Core owner, string summonGroupKey, string entityName, SummonRemovalReason reason);
        void ClearAllSummons();
        bool TryEnsureHandle(DALROVO.CoreSystem.Core summonCore, out ISummonRuntimeHandle handle);
        bool TryGetHandle(DALROVO.CoreSystem.Core summonCore, out ISummonRuntimeHandle handle);
    }
}
