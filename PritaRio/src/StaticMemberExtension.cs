/*
 * Markup extension that turns a Type.Member path into the value of a public static field or
 * property. ProvideValue splits the path at its first dot and resolves the type part through the
 * IXamlTypeResolver from the service provider. It then looks the member up on that type and its
 * base types. A null value is returned as an empty string, and every failure throws
 * ArgumentException.
 */
using System.Reflection;
using Avalonia.Markup.Xaml;

internal sealed class StaticMemberExtension : MarkupExtension
{
    private string? _path;

    public StaticMemberExtension()
    {
    }

    public StaticMemberExtension(string path)
    {
        SetPath(path);
    }

    public string? GetPath() => _path;

    public void SetPath(string? path) => _path = path;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var path = GetPath();
        if (path == null)
            throw new ArgumentException(EmbeddedStrings.Lookup(-628534314));

        // Only the first dot splits the path: a path a.b.c gives type a and member b.c.
        var dotIndex = path.IndexOf('.');
        if (dotIndex < 0)
            throw new ArgumentException(EmbeddedStrings.Lookup(-628534322));

        var typeName = path.Substring(0, dotIndex);
        if (string.IsNullOrEmpty(typeName))
            throw new ArgumentException(EmbeddedStrings.Lookup(-628534322));

        if (serviceProvider.GetService(typeof(IXamlTypeResolver)) is not IXamlTypeResolver typeResolver)
            throw new ArgumentException(EmbeddedStrings.Lookup(-628534298));

        var type = typeResolver.Resolve(typeName);
        var memberName = path.Substring(dotIndex + 1);
        if (string.IsNullOrEmpty(memberName))
            throw new ArgumentException(EmbeddedStrings.Lookup(-628534322));

        if (TryGetStaticValue(type, memberName, out var value))
            return value ?? string.Empty;

        throw new ArgumentException(EmbeddedStrings.Lookup(-628534322));
    }

    private static bool TryGetStaticValue(Type type, string memberName, out object? value)
    {
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public;

        // Base types are walked explicitly, and every level is searched for a field before any
        // property is tried, so a field anywhere in the chain wins over a same-named property.
        for (var current = type; current != null; current = current.BaseType)
        {
            var field = current.GetField(memberName, flags);
            if (field != null)
            {
                value = field.GetValue(null);
                return true;
            }
        }

        for (var current = type; current != null; current = current.BaseType)
        {
            var property = current.GetProperty(memberName, flags);
            if (property != null)
            {
                value = property.GetValue(null, null);
                return true;
            }
        }

        value = null;
        return false;
    }
}
