/*
 * Contract for a loader holding a Result and a close callback; LoadAsync completes immediately
 * unless implemented.
 */
using System.Threading.Tasks;
using System.Threading;
using System;

internal interface IAsyncLoader
{
    Func<object, Task> CloseCallbackAsync { get; set; }

    object? Result { get; set; }

    Task LoadAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
