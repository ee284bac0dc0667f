/*
 * A serializable pair of float timers, battle and total.
 */
using System;
namespace DALROVO
{
    [Serializable]
    public struct GameTimerSaveData
    {
        public float BattleTimer;
        public float TotalTimer;
    }
}
