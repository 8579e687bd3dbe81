// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
// Maps the SukiUI XAML namespace onto the stand-in's CLR namespaces.
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Controls")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Theme")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Dialogs")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Toasts")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.MessageBox")]
[assembly: XmlnsPrefix("https://github.com/kikipoulet/SukiUI", "suki")]
