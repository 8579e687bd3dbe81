/*
 * Handles the action bar's buttons and builds its tool menu. Import and export move annotations
 * between the Annotations collection and a JSON file through StreamSerializer, using the storage
 * provider of the window hosting this control. Copy saves either the annotated rendering or the
 * source image, Clear empties the editor's annotations, and Fullscreen shows the image box's image
 * in a new window. CreateToolContextMenu binds menu items to ToolDescriptors and SelectToolCommand
 * on the enclosing ActionBar.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using DryIoc;
using SukiUI.Controls;
using UVtools.AvaloniaControls;

#pragma warning disable CA1416

internal sealed partial class ActionBar : UserControl
{
    #region Methods

    private async void Import_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // File pickers come from the hosting window, so a control not yet attached to a visual
        // tree does nothing here.
        if (topLevel?.StorageProvider is null) return;

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = LocalizationManager.GetDefaultInstance().Translate("ImportAnnotationFile"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("JSON file")
                {
                    Patterns = ["*.json"]
                }
            ]
        });
        // A cancelled picker gives null or an empty list, and nothing is imported.
        if (result is null || result.Count == 0) return;

        await using var stream = await result[0].OpenReadAsync();
        foreach (var annotation in StreamSerializer.LoadFromStream(stream))
        {
            // Annotations that compare equal to one already present are skipped, so importing the
            // same file twice adds nothing the second time.
            if (Annotations is not null && !Annotations.Contains(annotation))
            {
                Annotations.Add(annotation);
            }
        }
        // Redraws once after all additions rather than once per annotation.
        InvalidateAnnotations();
    }

    private async void Export_OnClick(object? sender, RoutedEventArgs e)
    {
        if (Annotations is null) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null) return;

        var result = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions()
        {
            Title = LocalizationManager.GetDefaultInstance().Translate("ExportAnnotationFile"),
            SuggestedFileName = "difference-lab.annotations",
            FileTypeChoices =
            [
                new FilePickerFileType("JSON file")
                {
                    Patterns = ["*.json"]
                }
            ]
        });
        if (result is null) return;

        using var memoryStream = StreamSerializer.SaveToStream(Annotations);
        await using var stream = await result.OpenWriteAsync();
        {
            // The serializer leaves the position at the end of what it wrote; without rewinding,
            // CopyToAsync would copy zero bytes and leave the file empty.
            memoryStream.Position = 0;
            await memoryStream.CopyToAsync(stream);
        }
    }

    private async void Copy_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var bitmap = (Bitmap?)null;
            // ShowAnnotations picks between a rendering that includes the annotations and the
            // plain source image.
            if (ShowAnnotations)
            {
                bitmap = RenderWithAnnotations();
            }
            else
            {
                bitmap = GetSourceImage();
            }

            // With no image to save, no save dialog is shown.
            if (bitmap is null) return;

            await ImageFormats.SaveBitmapWithPickerAsync(bitmap);
        }
        catch (Exception)
        {
            /* ignored */
        }
    }

    private async void Clear_OnClick(object? sender, RoutedEventArgs e)
    {
        AnnotationEditor.Annotations?.Clear();
        AnnotationEditor?.InvalidateVisual();
    }


    private async void Fullscreen_OnClick(object? sender, RoutedEventArgs e)
    {
        var imageBox = this.FindControl<AdvancedImageBox>(EmbeddedStrings.Lookup(-628548636));
        if (imageBox?.Image is null) return;
        // The view model comes from the application's DryIoc container and is given the same image
        // object the image box shows.
        var editor = ShellApplication.GetContainer().Resolve<ImageItemViewModel2>();
        if (editor is null) return;

        editor.Image = imageBox.Image;
        // Each click opens a separate window, with the view model as both its content and its data
        // context.
        var w = new SukiWindow()
        {
            CanFullScreen = true,
            CanPin = true
        };
        w.Content = editor;
        w.DataContext = editor;
        w.Title = "Editor";
        w.Show();
    }

    #endregion

    #region Layout

    private ContextMenu CreateToolContextMenu()
    {
        // Menu items take each tool descriptor as their data context, so bindings that need the
        // ActionBar itself must find it as an ancestor.
        var ancestor = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ActionBar)
        };

        var contextMenu = new ContextMenu();
        contextMenu.Bind(ItemsControl.ItemsSourceProperty, new Binding("ToolDescriptors")
        {
            RelativeSource = ancestor
        });

        // Based on the current MenuItem theme so items keep the default look; the setters below
        // apply to every generated item.
        var itemTheme = new ControlTheme(typeof(MenuItem))
        {
            BasedOn = this.FindResource(typeof(MenuItem)) as ControlTheme
        };
        itemTheme.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding(SelectToolCommandProperty.Name)
        {
            RelativeSource = ancestor
        }));
        // The descriptor's ToolCategory is what the select-tool command receives when an item is
        // clicked.
        itemTheme.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding("ToolCategory")));
        // A template rather than a single control, so every item gets its own icon instance.
        itemTheme.Setters.Add(new Setter(HeaderedSelectingItemsControl.HeaderProperty, new FuncTemplate<Control>(BuildToolIcon)));
        itemTheme.Setters.Add(new Setter(ToolTip.TipProperty, new Binding("ToolName")
        {
            Converter = this.FindResource(EmbeddedStrings.Lookup(-628548259)) as IValueConverter
        }));

        contextMenu.ItemContainerTheme = itemTheme;
        return contextMenu;
    }

    private Control BuildToolIcon() => (Control)ActionBarFactory.BuildIcon(CreateMarkupContext());

    #endregion
}
