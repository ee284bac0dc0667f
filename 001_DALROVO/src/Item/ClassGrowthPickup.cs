/*
 * Acts as a one-shot pickup that opens a class-growth selection for one buff type. OnEnable clears
 * the type, so SetGrowthBuffType must be called after each enable, and interacting does nothing
 * until then. After that, the pickup is spent and disabled when nothing is pending or when the
 * selection opens. It stays active if opening fails.
 */
namespace DALROVO.Item
{
    public class ClassGrowthPickup : POBPickup
    {
        private BuffType growthBuffType;
        private bool hasGrowthBuffType;
        private bool hasCollected;

        protected override void OnEnable()
        {
            base.OnEnable();
            hasCollected = false;
            hasGrowthBuffType = false;
            SpawnLootParticle(ItemRarity.I);
        }

        public void SetGrowthBuffType(BuffType buffType)
        {
            growthBuffType = buffType;
            hasGrowthBuffType = true;
        }

        public override void HandleInteract(DALROVO.CoreSystem.Core core)
        {
            if (core == null || hasCollected || !hasGrowthBuffType)
            {
                return;
            }

            if (ClassGrowthSelectionService.GetPendingCount(core, growthBuffType) <= 0)
            {
                hasCollected = true;
                Disable();
                return;
            }

            // On failure hasCollected stays false and the pickup stays enabled, so the player can
            // interact again after the warning.
            if (!ClassGrowthSelectionService.TryOpenPickupSelection(core, growthBuffType))
            {
                POBAlert.WarningUITable("ClassGrowthConfigInvalid", 2f);
                return;
            }

            hasCollected = true;
            Disable();
        }
    }
}
