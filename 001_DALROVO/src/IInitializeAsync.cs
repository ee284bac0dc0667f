/*
 * One member, InitAsync, which returns an awaitable UniTask.
 */
using Cysharp.Threading.Tasks;

namespace DALROVO
{
    public interface IInitializeAsync
    {
        UniTask InitAsync();
    }
}
