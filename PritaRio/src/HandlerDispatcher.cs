/// <summary>
/// Each method casts target to a fixed view model type and calls one method on it.
/// </summary>
internal sealed class HandlerDispatcher {
    public static void RunFirstHandler(object target, object args) {
        ((ComparisonViewModel2)target).SwapSourcesAsync();
    }

    public static void RunSecondHandler(object target, object args) {
        ((SearchViewModel)target).ToggleShowUnmatched();
    }
}
