/*
 * Makes each listed light pulse endlessly between its current intensity and minIntensity while the
 * component is enabled. OnEnable starts one yoyo tween per light and stores it; OnDisable kills
 * them all and empties the list, so re-enabling starts fresh tweens instead of stacking new ones
 * onto old ones.
 */
using DG.Tweening;
using UnityEngine;
using System.Collections.Generic;

namespace DALROVO
{
    public class POBLightController : MonoBehaviour
    {
        private readonly List<Tween> tweens = new();

        [SerializeField] private List<Light> lights;
        [SerializeField] private float minIntensity;  // 亮度下限
        [SerializeField] private float duration;          // 每次过渡用时（秒）

        private void OnEnable()
        {
            // 为每个光源创建独立的持续动画
            foreach (var light in lights)
            {
                var tween = light.DOIntensity(minIntensity, duration)
                    .SetLoops(-1, LoopType.Yoyo)                 // -1 表示无限循环
                    .SetAutoKill(false);                         // 禁止自动销毁
                tweens.Add(tween);
            }
        }

        private void OnDisable()
        {
            // 停止所有正在运行的动画
            if (tweens.Count <= 0)
                return;

            foreach (var tween in tweens)
            {
                if (tween == null)
                    continue;

                tween.Kill();
            }

            tweens.Clear();

        }
    }
}
