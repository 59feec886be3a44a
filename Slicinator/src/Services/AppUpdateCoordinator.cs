/*
 * Lets at most one update check run at a time: TryEnterAsync claims the single slot without
 * waiting, and Leave frees it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Slicinator.Services;

internal static class AppUpdateCoordinator
{
    private static readonly SemaphoreSlim UpdateGate = new(1, 1);

    public static Task<bool> TryEnterAsync()
    {
        return UpdateGate.WaitAsync(0);
    }

    public static void Leave()
    {
        UpdateGate.Release();
    }
}
