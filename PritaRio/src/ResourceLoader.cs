using System;
using System.IO;
using System.Reflection;
using System.Text;
using Selnemex.Bradelix.Serialization;

internal sealed class ResourceLoader
{
    private string? _resourceAssembly;

    /// <summary>
    /// One shared instance; SetInstance replaces it for every later GetInstance caller, and passing
    /// null makes GetInstance return null.
    /// </summary>
    private static ResourceLoader _current = new ResourceLoader();

    // Characters considered unsafe / disallowed for filenames.
    private static readonly char[] InvalidFileNameChars = new[]
    {
        ' ','\u00A0', // spaces and NBSP
        ',',';','|','~','@','#','%','^','&','*','+','-','/','\\','<','>','?','[',']','(',')','{','}','"','\'',':','!',
    };

    /// <summary>
    /// Gets the loader's current instance.
    /// </summary>
    public static ResourceLoader GetInstance() => _current;

    /// <summary>
    /// Sets the current loader instance.
    /// </summary>
    public static void SetInstance(ResourceLoader? service)
        => _current = service!;

    /// <summary>
    /// Gets or sets the resources assembly to read resources from.
    /// </summary>
    public string? ResourceAssemblyName
    {
        get => _resourceAssembly;
        set => _resourceAssembly = value;
    }

    /// <summary>
    /// Converts a resource path for use in .NET IL assemblies, where:
    /// - Slashes become dots
    /// - Invalid characters become underscores
    /// </summary>
    public string ToResourceName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path!;

        // Normalize both slash types to dots first
        var normalized = path.Replace('/', '.').Replace('\\', '.');

        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            sb.Append(InvalidFileNameChars.Contains(c) ? '_' : c);

        return sb.ToString();
    }

    /// <summary>
    /// Like ToResourceName but slashes are kept out of the dot step, so "a/b" becomes "a_b".
    /// </summary>
    public string SanitizeName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path!;

        var sb = new StringBuilder(path.Length);
        foreach (var c in path)
            sb.Append(InvalidFileNameChars.Contains(c) ? '_' : c);

        return sb.ToString();
    }

    /// <summary>
    /// Gets a stream to a resource file embedded into the application executable.
    /// </summary>
    /// <param name="path">Path to the wanted resource.</param>
    /// <param name="currentAssembly">Assembly reference to look at.</param>
    /// <returns>Stream instance; null if not found.</returns>
    public Stream? GetEmbeddedResourceStream(string path, string resourceName, bool safeResourceName, Assembly? currentAssembly)
    {
        // A set ResourceAssemblyName overrides the assembly's own name as prefix, but the stream
        // is still read from currentAssembly or the executing assembly.
        var internalAssemblyName = string.IsNullOrEmpty(_resourceAssembly) ?
            (currentAssembly ?? Assembly.GetExecutingAssembly())?.GetName()?.Name :
            _resourceAssembly;
        if (string.IsNullOrEmpty(internalAssemblyName)) return null;

        var adjustedResource = safeResourceName ? ToResourceName(path) : path;
        return (currentAssembly ?? Assembly.GetExecutingAssembly()).GetManifestResourceStream($"{internalAssemblyName}.{adjustedResource}.{resourceName}");
    }

    /// <summary>
    /// Whether the embedded resource exists.
    /// </summary>
    public bool Exists(string path, string resourceName, bool safeResourceName, Assembly? currentAssembly)
    {
        using var stream = GetEmbeddedResourceStream(path, resourceName, safeResourceName, currentAssembly);
        return stream != null;
    }

    /// <summary>
    /// Reads an embedded resource as text, UTF-8 unless an encoding is given.
    /// </summary>
    /// <returns>The text; null if not found.</returns>
    public string? Load(string path, string resourceName, bool safeResourceName, Assembly? currentAssembly, Encoding? encoding)
    {
        using var stream = GetEmbeddedResourceStream(path, resourceName, safeResourceName, currentAssembly);
        if (stream == null) return null;

        using var reader = new StreamReader(stream, encoding ?? Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Reads an embedded image into an ImageBinary of the given MIME type, size and compression hint.
    /// </summary>
    /// <returns>The image; null if not found or not decodable.</returns>
    public ImageBinary? LoadImage(string resourceName, string path, string mimeType, int compressionHint, int width, int height, Assembly? currentAssembly)
    {
        using var stream = GetEmbeddedResourceStream(path, resourceName, true, currentAssembly);
        if (stream == null) return null;

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ImageHelper.FromBytes(ms.ToArray(), mimeType, compressionHint, width, height, true);
    }
}
