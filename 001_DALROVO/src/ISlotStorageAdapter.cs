/*
 * A slot storage contract covering candidate creation from a live file, persisting files and
 * directories, and verified rollback creation and restore against an expected SHA-256. It also
 * covers live replacement, hashing, readback streams, quarantine, listing transaction artifacts,
 * and file existence checks and deletion.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace DALROVO
{
    public interface ISlotStorageAdapter
    {
        SlotStorageCapabilities Capabilities { get; }
        void CreateCandidateFromLive(string livePath, string candidatePath);
        SlotStorageOperationResult PersistFile(string path);
        SlotStorageOperationResult PersistDirectoryIfSupported(string directoryPath);
        string CreateVerifiedRollback(string livePath, string rollbackPath);
        // 必须是单一可见提交原语；失败时 live 和已验证 rollback 都不能被当作提交结果。
        void ReplaceLiveWithBackup(string candidatePath, string livePath, string rollbackPath);
        bool RestoreVerifiedRollback(
            string rollbackPath,
            string livePath,
            string expectedSha256);
        string ComputeSha256(string path);
        /// <summary>
        /// Stream is IDisposable, so wrap the returned value in a using statement.
        /// </summary>
        Stream OpenReadback(string path);
        string Quarantine(string path, string reason);
        IReadOnlyList<string> EnumerateTransactionArtifacts(string livePath);
        bool FileExists(string path);
        void DeleteFile(string path);
    }
}
