/*
 * Exposes a wrapped Core as a TCE actor, whose liveness comes from Core's implicit bool
 * conversion.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.TCE;

namespace DALROVO.TCE
{
    /// <summary>TCE actor adapter for POB domain roles.</summary>
    public readonly struct PobTceActor : ITceActor
    {
        private readonly Core core;

        public PobTceActor(Core core) { this.core = core; }

        public bool IsAlive => core;
        /// <summary>
        /// Reports 0 instead of reading DomainTime from a dead core.
        /// </summary>
        public float DomainTime => core ? core.DomainTime : 0f;
        public object NativeObject => core;
        public Core Core => core;
    }
}
