namespace Galvilia.App.Services;

/// <summary>Lets at most a set number of tasks run at once; the rest wait their turn in order of arrival.</summary>
public sealed class ConcurrencyGate(int maxConcurrent)
{
    readonly SemaphoreSlim slots = new(maxConcurrent, maxConcurrent);

    public async Task<T> RunAsync<T>(Func<Task<T>> work)
    {
        await slots.WaitAsync().ConfigureAwait(false);
        try { return await work().ConfigureAwait(false); }
        finally { slots.Release(); }
    }
}
