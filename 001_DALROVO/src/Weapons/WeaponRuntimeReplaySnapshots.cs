/*
 * Interfaces for adding to a shadow attack replay and for capturing and restoring runtime state
 * under a snapshot key.
 */
using UnityEngine;

namespace DALROVO.Weapons
{
    public interface IShadowAttackReplayContributor
    {
        void ContributeShadowAttackReplay(ShadowAttackReplayBuilder builder);
    }

    public interface IWeaponRuntimeSnapshotProvider
    {
        string SnapshotKey { get; }
        object CaptureRuntimeSnapshot();
        void RestoreRuntimeSnapshot(object snapshot);
    }
}
