/*
 * Serializable color whose inspector picker shows alpha and allows HDR values.
 */
using System;
using UnityEngine;

[Serializable]
public struct DamageColorInfo
{
    [ColorUsage(true, true)] public Color ColorValue;
}
