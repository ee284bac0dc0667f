/*
 * WarmupAsync returns a UniTask and takes a CancellationToken that can stop it early.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace DALROVO
{
    public interface IPanelWarmup
    {
        UniTask WarmupAsync(CancellationToken cancellationToken);
    }
}
