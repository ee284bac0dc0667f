/*
 * Numbers kinds of console identifier, with fixed explicit values from 0 for ArchiveArgument to 10
 * for CardConfiguration.
 */
using UnityEngine;

namespace DALROVO
{
    public enum POBConsoleIdKind
    {
        ArchiveArgument = 0,
        Drone = 1,
        DroneTier = 2,
        DroneTalent = 3,
        DroneManufacturingSlot = 4,
        ExtractionArgument = 5,
        Config = 6,
        ClassPreviewProfile = 7,
        ClassGrowthOption = 8,
        TransitionRoomSpecialEntry = 9,
        CardConfiguration = 10
    }
}
