using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Metadata;

/// <summary>
/// The XML namespace prefixes a hand-built XAML document declares, with the CLR namespaces each
/// one maps to, handed to markup extensions through the service provider.
/// </summary>
internal sealed class CoreXmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
{
    public const string AvaloniaNamespace = "https://github.com/avaloniaui";

    /// <summary>
    /// The declarations of the resource documents: the Avalonia namespace as default and the
    /// program's own types as "local".
    /// </summary>
    public static CoreXmlNamespaceProvider Instance { get; } =
        new CoreXmlNamespaceProvider(("", AvaloniaNamespace), ("local", "using:"));

    private readonly (string Prefix, string Namespace)[] _declarations;
    private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> _xmlNamespaces;

    public CoreXmlNamespaceProvider(params (string Prefix, string Namespace)[] declarations)
    {
        _declarations = declarations;
    }

    public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces =>
        _xmlNamespaces ??= _declarations.ToDictionary(d => d.Prefix, d => Resolve(d.Namespace));

    /// <summary>
    /// A "using:" namespace names one CLR namespace of this assembly; any other is looked up in
    /// the XmlnsDefinition attributes of the loaded assemblies.
    /// </summary>
    private static IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo> Resolve(string xmlNamespace)
    {
        if (xmlNamespace.StartsWith("using:", StringComparison.Ordinal))
        {
            return new[]
            {
                new AvaloniaXamlIlXmlNamespaceInfo
                {
                    ClrNamespace = xmlNamespace.Substring("using:".Length),
                    ClrAssemblyName = typeof(CoreXmlNamespaceProvider).Assembly.GetName().Name
                }
            };
        }

        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly => assembly.GetCustomAttributes(typeof(XmlnsDefinitionAttribute), false)
                .Cast<XmlnsDefinitionAttribute>()
                .Where(definition => definition.XmlNamespace == xmlNamespace)
                .Select(definition => new AvaloniaXamlIlXmlNamespaceInfo
                {
                    ClrNamespace = definition.ClrNamespace,
                    ClrAssemblyName = assembly.GetName().Name
                }))
            .ToList();
    }
}
