/*
 * Holds one command with its parameter, a tag and a header text, set and read through paired
 * methods. The read-only properties expose the same fields, with Text returning the header; the
 * tag has no property.
 */
using System.Windows.Input;

internal sealed class CommandEntry
{
    private ICommand? command;
    private object? parameter;
    private object? tag;
    private string? header;

    public ICommand? GetCommand()
    {
        return command;
    }

    public void SetCommand(ICommand? value)
    {
        command = value;
    }

    public object? GetParameter()
    {
        return parameter;
    }

    public void SetParameter(object? value)
    {
        parameter = value;
    }

    public object? GetTag()
    {
        return tag;
    }

    public void SetTag(object? value)
    {
        tag = value;
    }

    public string? GetHeader()
    {
        return header;
    }

    public void SetHeader(string? value)
    {
        header = value;
    }

    // Read by the dialog's button template, which binds to properties.
    public ICommand? Command => command;

    public object? Parameter => parameter;

    /// <summary>
    /// Same value as GetHeader.
    /// </summary>
    public string? Text => header;
}
