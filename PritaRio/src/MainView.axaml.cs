/*
 * Declares the main panel control, with its header keys and icon kinds held as static fields, and
 * a constructor that loads the control's markup and then adds a style class to PanelExpander.
 */
using Avalonia.Controls;
using Material.Icons;

/// <summary>
/// Main panel view.
/// </summary>
internal sealed partial class MainView : UserControl
{
    /// <summary>
    /// Static readonly initializers run once, when the type is initialized, so each Lookup call
    /// runs a single time and all instances share the results.
    /// </summary>
    public static readonly string SetAsSourceHeaderKey = EmbeddedStrings.Lookup(-628523447);
    public static readonly string SetAsSource1HeaderKey = EmbeddedStrings.Lookup(-628524976);
    public static readonly string SetAsSource2HeaderKey = EmbeddedStrings.Lookup(-628524981);
    public static readonly string RefreshHeaderKey = EmbeddedStrings.Lookup(-628537302);
    public static readonly string ClearSourceHeaderKey = EmbeddedStrings.Lookup(-628548067);
    public static readonly string PropertiesTabHeaderKey = EmbeddedStrings.Lookup(-628524542);
    public static readonly string TransformsTabHeaderKey = EmbeddedStrings.Lookup(-628537275);

    /// <summary>
    /// C# does not check an integer cast to an enum against its defined members, so these values
    /// compile whatever they are.
    /// </summary>
    public static readonly MaterialIconKind? SetAsSourceIcon = (MaterialIconKind)3377;
    public static readonly MaterialIconKind? SetAsSource1Icon = (MaterialIconKind)4918;
    public static readonly MaterialIconKind? SetAsSource2Icon = (MaterialIconKind)4932;
    public static readonly MaterialIconKind? RefreshIcon = (MaterialIconKind)5632;
    public static readonly MaterialIconKind? ClearSourceIcon = (MaterialIconKind)712;

    public MainView()
    {
        InitializeComponent();
        // This must come after InitializeComponent, which assigns PanelExpander from the loaded
        // markup.
        PanelExpander.Classes.Add(EmbeddedStrings.Lookup(-628551780));
    }
}
