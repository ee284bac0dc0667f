/*
 * Spawns afterimages of the core's entity during physics updates, spaced by a time or distance
 * threshold from AfterImageData. Each physics step measures elapsed domain time or distance
 * travelled since the last afterimage and spawns a new one once that reaches the threshold.
 */
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    public class AfterImage : StateComponent<AfterImageData>
    {
        Vector2 lastAIPos;
        float lastAITime;
        public override void OnPhysicsUpdate()
        {
            CheckIfShouldPlaceAfterImage();
        }

        float current;
        public void CheckIfShouldPlaceAfterImage()
        {
            switch (data.AfterImageType)
            {
                case AfterImageType.Time:
                    current = core.DomainTime - lastAITime;
                    break;
                case AfterImageType.Distance:
                    current = Vector2.Distance(core.transform.position, lastAIPos);
                    break;
            }

            // Example with Time and Value 0.1: an afterimage placed at time 3.0 is followed by the
            // next at the first physics step at or after 3.1.
            if (current >= data.Value)
            {
                PlaceAfterImage();
            }
        }

        private void PlaceAfterImage()
        {
            lastAIPos = core.transform.position;
            lastAITime = core.DomainTime;
            POBAssetsUtilities.SpawnEntityAfterImage(core, 0f);
        }


    }
}
