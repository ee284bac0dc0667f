/*
 * Commit storage for each run: reads of head, manifests and replica bytes; writes of prepared and
 * complete manifests, replicas and head; plus Flush and deletion of a generation by run id and
 * long sequence.
 */
using System.Collections.Generic;

namespace DALROVO
{
    public interface IRunCommitStore
    {
        RunCommitHead ReadHead(string runId);
        IReadOnlyList<RunCommitManifest> ReadManifests(string runId);
        byte[] ReadReplica(string storageKey);
        void WritePrepared(RunCommitManifest manifest);
        void WriteReplica(string storageKey, byte[] payload);
        void WriteComplete(RunCommitManifest manifest);
        void WriteHead(RunCommitHead head);
        void Flush();
        void DeleteGeneration(string runId, long sequence);
    }
}
