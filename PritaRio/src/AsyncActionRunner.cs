/*
 * Wraps an asynchronous delegate together with a stored value. InvokeAsync awaits the delegate
 * with the given argument, but does not pass the stored value, and does nothing when the delegate
 * is null.
 */
using System;
using System.Threading.Tasks;

internal sealed class AsyncActionRunner
{
    private Func<object?, Task>? action;
    private object? value;

    public AsyncActionRunner(Func<object?, Task> action)
    {
        this.action = action;
    }

    public object? GetValue()
    {
        return value;
    }

    public void SetValue(object? value)
    {
        this.value = value;
    }

    public async Task InvokeAsync(object? argument)
    {
        if (action != null)
        {
            await action(argument);
        }
    }
}
