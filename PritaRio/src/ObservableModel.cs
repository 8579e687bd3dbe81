/*
 * A bare ObservableObject subclass that adds no members of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

internal class ObservableModel : ObservableObject
{
}
