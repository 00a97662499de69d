using System.Runtime.CompilerServices;

namespace DicomEditor.Utility;

public static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Hands a plain sequence out as an async one; WithCancellation's token ends it between items.
    /// </summary>
    public static async IAsyncEnumerable<T> AsAsyncEnumerable<T>(this IEnumerable<T> source,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
        }

        await Task.CompletedTask;
    }
}
