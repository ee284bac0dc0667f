/*
 * Decides whether a VFX source uses the player's VFX settings. A player uses its own. A summon is
 * judged by its owner Core when one can be found. Any other source is judged by itself. The owner
 * is found through a runtime summon handle component, searched first under the summon's own
 * GameObject and then under its Root if that is a different object.
 */
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.Summon;

namespace DALROVO
{
    internal static class VFXSourcePolicy
    {
        public static bool UsesPlayerVFXSettings(Core sourceCore)
        {
            Core effectiveSource = ResolveEffectiveSource(sourceCore);
            return effectiveSource != null && effectiveSource.IsPlayer;
        }

        private static Core ResolveEffectiveSource(Core sourceCore)
        {
            if (!sourceCore)
            {
                return null;
            }

            if (sourceCore.IsPlayer)
            {
                return sourceCore;
            }

            if (sourceCore.EntityType != EntityType.Summon)
            {
                return sourceCore;
            }

            // If no owner is found, or the owner is destroyed, the summon stands for itself.
            // Having failed the IsPlayer check above, it then gets non-player settings.
            return TryGetSummonOwner(sourceCore, out Core ownerCore) && ownerCore
                ? ownerCore
                : sourceCore;
        }

        private static bool TryGetSummonOwner(Core sourceCore, out Core ownerCore)
        {
            ownerCore = null;
            if (TryGetSummonOwner(sourceCore.gameObject, out ownerCore))
            {
                return true;
            }

            // The second search runs only when Root exists and differs from the Core's own object,
            // so the same hierarchy is never searched twice.
            GameObject rootObject = sourceCore.Root;
            return rootObject &&
                rootObject != sourceCore.gameObject &&
                TryGetSummonOwner(rootObject, out ownerCore);
        }

        private static bool TryGetSummonOwner(GameObject searchRoot, out Core ownerCore)
        {
            ownerCore = null;
            if (!searchRoot)
            {
                return false;
            }

            // Inactive children are included. The first handle found decides the result, even when
            // its OwnerCore is null.
            MonoBehaviour[] components = searchRoot.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] is not ISummonRuntimeHandle handle)
                {
                    continue;
                }

                ownerCore = handle.OwnerCore;
                return ownerCore != null;
            }

            return false;
        }
    }
}
