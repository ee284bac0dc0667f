/*
 * Holds the ordered, non-blank candidate ids for a starter-weapon selector and a current index
 * into them, which the selector pickup advances by removing ids whose weapon fails to load.
 */
using System.Collections.Generic;

namespace DALROVO
{
    public sealed class StartWeaponSelectorState
    {
        private readonly List<string> candidateIds = new List<string>();

        public StartWeaponSelectorState(IEnumerable<string> ids, int initialIndex = 0)
        {
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        candidateIds.Add(id);
                    }
                }
            }

            if (candidateIds.Count > 0)
            {
                // An out-of-range or negative start index wraps, e.g. 5 over 3 ids gives 2.
                CurrentIndex = PositiveModulo(initialIndex, candidateIds.Count);
            }
        }

        public bool HasCandidates => candidateIds.Count > 0;
        public int CurrentIndex { get; private set; }
        public IReadOnlyList<string> CandidateIds => candidateIds;

        public string CurrentCandidateId => HasCandidates ? candidateIds[CurrentIndex] : string.Empty;

        public void RemoveCurrent()
        {
            if (!HasCandidates)
            {
                return;
            }

            candidateIds.RemoveAt(CurrentIndex);
            // Removal shifts later ids down, so the same index already names the next one; only
            // removing the last id wraps to 0, e.g. removing index 2 of three ids.
            if (CurrentIndex >= candidateIds.Count)
            {
                CurrentIndex = 0;
            }
        }

        private static int PositiveModulo(int value, int modulo)
        {
            int result = value % modulo;
            return result < 0 ? result + modulo : result;
        }
    }
}
