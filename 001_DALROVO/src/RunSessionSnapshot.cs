using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Sirenix.Serialization;
using DALROVO.Utilities;

namespace DALROVO
{
    /// <summary>
    ///     BP2: Serializable checkpoint of the run-owned Session projection.
    /// </summary>
    [Serializable]
    public sealed class RunSessionSnapshot
    {
        /// <summary>
        /// Rehydration accepts only schema version 1.
        /// </summary>
        public int SchemaVersion = 1;
        public string RunId;
        public long CommitSequence;
        public List<RunSessionSnapshotEntry> Entries = new List<RunSessionSnapshotEntry>();
    }
}
