/*
 * Serializable pair of a PixelCrushers TextTable and a string key, both public fields, editable in
 * the Inspector or set through the constructor.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    public struct LocalInfo
    {
        public PixelCrushers.TextTable textTable;
        public string key;
        public LocalInfo(PixelCrushers.TextTable textTable, string key)
        {
            this.textTable = textTable;
            this.key = key;
        }
    }
}
