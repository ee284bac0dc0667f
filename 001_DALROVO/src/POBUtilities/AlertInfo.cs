/*
 * Serializable alert data: a localized text reference plus how long the alert shows, defaulting to
 * 2.
 */
using System;
using DALROVO.AbilitySystem.EffectComponents;
using TelnoLio.UI.Toast;

namespace DALROVO.POBUtilities
{
    [Serializable]
    public class AlertInfo
    {
        public LocalInfo LocalInfo;
        public int duration = 2;
        
    }
}
