/*
 * Keeps one preallocated event-args object per property name for the changing and changed
 * notifications. They are static readonly fields, created once and shared by every sender. Each
 * number suffix pairs a changing field with the changed field for the same property name.
 */
using System.ComponentModel;

/// <summary>
/// Shared PropertyChanging event args for the expanded observable properties, one per property
/// name, so a setter raises its notification without allocating.
/// </summary>
internal static class ObservablePropertyArgsCache
{
    /// <summary>
    /// Listeners see only the PropertyName string, so each name here must be spelled exactly as its
    /// property is, letter case included.
    /// </summary>
    public static readonly PropertyChangingEventArgs PropertyChangingArgs009 = new("Title");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs035 = new("BackingTransform");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs037 = new("ServiceKey");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs071 = new("Text");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs105 = new("TextResKey");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs192 = new("TrimBottom");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs193 = new("TrimLeft");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs194 = new("TrimRight");
    public static readonly PropertyChangingEventArgs PropertyChangingArgs195 = new("TrimTop");
}

/// <summary>
/// Shared PropertyChanged event args, numbered as in <see cref="ObservablePropertyArgsCache"/>.
/// </summary>
internal static class PropertyChangedArgsCache
{
    /// <summary>
    /// Lists the same nine names under the same numbers as the changing args, so a new property
    /// needs a field in both classes.
    /// </summary>
    public static readonly PropertyChangedEventArgs PropertyChangedArgs009 = new("Title");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs035 = new("BackingTransform");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs037 = new("ServiceKey");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs071 = new("Text");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs105 = new("TextResKey");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs192 = new("TrimBottom");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs193 = new("TrimLeft");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs194 = new("TrimRight");
    public static readonly PropertyChangedEventArgs PropertyChangedArgs195 = new("TrimTop");
}
