// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Internal;

/// <summary>The one projection operator the stand-in needs, without a Reactive Extensions dependency.</summary>
internal static class ObservableExtensions
{
    public static IObservable<TResult> Select<TSource, TResult>(this IObservable<TSource> source, Func<TSource, TResult> selector)
        => new SelectObservable<TSource, TResult>(source, selector);

    private sealed class SelectObservable<TSource, TResult>(IObservable<TSource> source, Func<TSource, TResult> selector) : IObservable<TResult>
    {
        public IDisposable Subscribe(IObserver<TResult> observer) => source.Subscribe(new Relay(observer, selector));

        private sealed class Relay(IObserver<TResult> target, Func<TSource, TResult> selector) : IObserver<TSource>
        {
            public void OnCompleted() => target.OnCompleted();
            public void OnError(Exception error) => target.OnError(error);
            public void OnNext(TSource value) => target.OnNext(selector(value));
        }
    }
}
