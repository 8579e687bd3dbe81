/// <summary>
/// Reports availability only when a gate exists and is active; WhenAvailable then awaits the gate's
/// release, otherwise returns SyncContextGate.CompletedTask immediately.
/// </summary>
internal sealed class AvailabilityGate
{
    private readonly SyncContextGate? _gate;

    public AvailabilityGate(SyncContextGate? gate)
    {
        _gate = gate;
    }

    public bool IsAvailable() => _gate != null && _gate.IsActive();

    public Task WhenAvailable()
    {
        if (!IsAvailable())
            return SyncContextGate.CompletedTask;

        return _gate!.WaitForReleaseAsync();
    }
}
