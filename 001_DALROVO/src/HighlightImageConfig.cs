/*
 * A serializable Image reference, a useConfigColor flag and two colors whose ColorUsage(true,
 * true) enables alpha and HDR pickers.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    [System.Serializable]
    public struct HighlightImageConfig
    {
        public Image image;
        public bool useConfigColor;
        [ColorUsage(true,true)]
        public Color defaultColor;
        [ColorUsage(true, true)]
        public Color selectedColor;
    }
}
