/*
 * Declares a pickup with no behaviour beyond what POBPickup provides.
 */
using DALROVO.AssetsSystem;

namespace DALROVO.Item
{
    public class FishTankPickup : POBPickup
    {
    }
}
