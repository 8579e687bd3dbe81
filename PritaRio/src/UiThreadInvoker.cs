using Avalonia.Threading;
using System;
using System.Threading.Tasks;

/// <summary>
/// Queues the handler on Avalonia's UI thread and returns a task that is already complete, so
/// awaiting it does not wait for the handler to run.
/// </summary>
sealed class UiThreadInvoker : IDelegateInvoker
{
    public Task InvokeAsync(Delegate handler, params object[] arguments)
    {
        Dispatcher.UIThread.Post(() => handler.DynamicInvoke(arguments), DispatcherPriority.Normal);
        return Task.CompletedTask;
    }
}
