using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.TCE;

namespace DALROVO.TCE
{
    /// <summary>Domain clock bridge. Projects Core DomainTime but never owns time.</summary>
    public sealed class PobTceClock : ITceClock
    {
        private readonly Core core;

        public PobTceClock(Core core) { this.core = core; }

        /// <summary>
        /// Returns zero when the core is null or destroyed, so callers always get a value.
        /// </summary>
        public float Now => core ? core.DomainTime : 0f;
    }
}
