/*
 * Inspector-serialized settings for AfterImage: whether spacing is measured by time or distance,
 * and its threshold (default 0.1).
 */
using System;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    [Serializable]
    public class AfterImageData : StateComponentData<AfterImage>
    {
        [field: SerializeField] public AfterImageType AfterImageType { get; private set; }
        [field: SerializeField] public float Value { get; private set; } = 0.1f;
        public AfterImageData()
        {
        }
    }
}
