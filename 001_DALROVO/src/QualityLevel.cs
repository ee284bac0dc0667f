using UnityEngine;
using Lofelt.NiceVibrations;

namespace DALROVO
{
    /// <summary>
    /// VeryLow is 0, so a higher value means higher quality.
    /// </summary>
    public enum QualityLevel
    {
        VeryLow,   // 超低
        Low,     // 低
        Medium,  // 中
        High,    // 高
        VeryHigh, // 超高
        Ultra,
    }
}
