/*
 * Spawns after-image copies of the owning entity while an attack is active, either every fixed
 * interval of weapon time or every fixed distance the core has moved. Each attack phase copies the
 * current attack's Enable flag and threshold into local fields. FixedUpdate then compares the time
 * or distance since the last placement against that threshold, and each placement records the new
 * position and time as the next baseline. Exiting the attack clears the flag, so no images spawn
 * until a later phase turns them on again.
 */
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Weapons
{
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AfterImage : AttackData
    {
        [field: SerializeField] public bool Enable { get; private set; } = false;
        [field: SerializeField] public AfterImageType AfterImageType { get; private set; } = AfterImageType.Time;
        /// <summary>
        /// One threshold serves both modes: it is read as seconds in Time mode and as world units
        /// in Distance mode.
        /// </summary>
        [field: SerializeField] public float TimePerAfterImage { get; private set; } = .1f;
    }

    public class WeaponAfterImage : WeaponComponent<AfterImageData, AfterImage>
    {
        private Vector2 lastAIPos;
        private float lastAITime;
        private bool enable;
        private float value;
        private float current;


        protected override void HandleEnable()
        {
            animationEventHandler.OnEnterAttackPhase += HandlePhase;
        }

        protected override void HandleDisable()
        {
            animationEventHandler.OnEnterAttackPhase -= HandlePhase;
        }

        protected override void HandleExit()
        {
            enable = false;
        }

        private void HandlePhase(AttackPhases phases)
        {
            enable = currentAttackData.Enable;
            value = currentAttackData.TimePerAfterImage;
        }

        private void FixedUpdate()
        {
            CheckIfShouldPlaceAfterImage();
        }


        public void CheckIfShouldPlaceAfterImage()
        {
            if (!isActive) return;
            if (!enable) return;

            switch (currentAttackData.AfterImageType)
            {
                case AfterImageType.Time:
                    current = weaponNow - lastAITime;
                    break;

                case AfterImageType.Distance:
                    current = Vector2.Distance(core.transform.position, lastAIPos);
                    break;
            }
            // Example: in Time mode with a threshold of 0.1, a last placement at weaponNow 2.0 and
            // a current weaponNow of 2.12 gives 0.12, so an image spawns and 2.12 becomes the new
            // baseline.
            if (current >= value)
            {
                PlaceAfterImage();
            }

        }

        private void PlaceAfterImage()
        {
            lastAIPos = core.transform.position;
            lastAITime = weaponNow;

            DALROVO.POBAssetsUtilities.SpawnEntityAfterImage(core, 0f);
        }
    }

    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AfterImageData : WeaponComponentData<AfterImage>
    {
        public override System.Type GetDependencyType() => typeof(WeaponAfterImage);
    }

}
