using System.Threading.Tasks;

/// <summary>
/// A gate that is active until it is released; waiters complete on release.
/// </summary>
internal sealed class SyncContextGate
{
    public static readonly Task CompletedTask = Task.CompletedTask;

    private readonly TaskCompletionSource released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsActive() => !released.Task.IsCompleted;

    public Task WaitForReleaseAsync() => released.Task;

    public void Release() => released.TrySetResult();
}
