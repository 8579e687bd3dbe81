/// <summary>
/// Exposes a title that only subclasses can set, empty by default.
/// </summary>
internal class TitledViewModel : ObservableModel, ITitled
{
    private string _title = string.Empty;

    public string Title
    {
        get => _title;
        protected set => _title = value;
    }
}
