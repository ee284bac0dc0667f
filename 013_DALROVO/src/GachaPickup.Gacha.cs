using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public partial class GachaPickup
    {
        /// <summary>
        /// One paid roll: draws among the entries still in stock by Weight (GachaRng), takes one
        /// from that entry's count, waits GachaWaitDuration while the machine plays, then pops the
        /// prize or plays the fail path when nothing was in stock or the load failed.
        /// </summary>
        private IEnumerator Gacha(CoreSystem.Core core)
        {
            SFXEvent.Trigger(pickupConfig.GachaInsertCoinAudio);
            anim?.SetTrigger(GachaTrigger);

            var inStock = Enumerable.Range(0, gachaItems.Count)
                .Where(i => currentItemQuantities.GetValueOrDefault(i) > 0)
                .ToList();
            var resolved = ResolvedGachaItem.Missing;
            if (inStock.Count > 0)
            {
                int index = RandomHelper.SelectRandom(inStock, i => gachaItems[i].Weight, RngUtility.GachaRng);
                currentItemQuantities[index]--;
                yield return ResolveSelectedItem(gachaItems[index], result => resolved = result);
            }

            yield return new WaitForSeconds(pickupConfig.GachaWaitDuration);

            anim?.SetTrigger(resolved.Success ? Success : Fail);
            if (resolved.Success)
            {
                SFXEvent.Trigger(pickupConfig.GachaPopAudio);
                SpawnResolvedItem(resolved);
            }

            gachaCoroutine = null;
            UpdateRemainingPrizesText();
        }
    }
}
