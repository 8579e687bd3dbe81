/*
 * Extension helpers that run an async selector only when a reference is non-null or a nullable
 * struct has a value; otherwise the selector is skipped and the call finishes at once.
 */
using System;
using System.Numerics;
using System.Buffers.Text;
using System.Threading.Tasks;

internal static class AsyncExtensions
{
    public static async System.Threading.Tasks.Task<TResult> InvokeIfNotNullAsync<T, TResult>(this T? value, System.Func<T, System.Threading.Tasks.Task<TResult>> selector) where T : class
    {
        if (value is not null)
        {
            return await selector(value);
        }

        // With null input the selector is never called, and the result is default(TResult), e.g.
        // null for string or 0 for int.
        return default(TResult)!;
    }

    public static System.Threading.Tasks.Task InvokeIfNotNullAsync<T>(this T? value, System.Func<T, System.Threading.Tasks.Task> selector) where T : class
    {
        if (value is not null)
        {
            // Returned without awaiting, so a synchronous throw inside selector escapes this call
            // directly; in the async overloads it is captured in the task instead.
            return selector(value);
        }

        return System.Threading.Tasks.Task.CompletedTask;
    }

    public static async System.Threading.Tasks.Task<TResult> InvokeIfHasValueAsync<T, TResult>(this T? value, System.Func<T, System.Threading.Tasks.Task<TResult>> selector) where T : struct
    {
        if (!value.HasValue)
        {
            return default(TResult)!;
        }

        return await selector(value.Value);
    }

    public static System.Threading.Tasks.Task InvokeIfHasValueAsync<T>(this T? value, System.Func<T, System.Threading.Tasks.Task> selector) where T : struct
    {
        if (!value.HasValue)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        return selector(value.Value);
    }
}
