namespace Slicinator.Tests;

/// <summary>
/// Records reports as they are made; Progress&lt;T&gt; would post them later on the thread pool.
/// </summary>
public sealed class SyncProgress<T>(List<T> reports) : IProgress<T>
{
    public void Report(T value) => reports.Add(value);
}
