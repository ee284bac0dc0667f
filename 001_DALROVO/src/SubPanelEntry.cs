/*
 * A serializable inspector record that pairs a Button and a Panel GameObject with a localization
 * key string.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{

    [Serializable]
    public struct SubPanelEntry
    {
        public Button Button;
        public GameObject Panel;
        [Tooltip("本地化键名: Display/Game/Audio/Controls")]
        public string LocalizationKey;
    }
}
