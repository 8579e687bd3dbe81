/*
 * Implements ILogWriter by wrapping each call's arguments in an ExportOptions message and sending
 * it through the default WeakReferenceMessenger to whatever recipients are registered for that
 * type.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;

internal sealed class MessagePublisher : ILogWriter
{
    public MessagePublisher()
    {
    }

    public void WriteLog(
        string message,
        object? argument = null,
        bool notify = true,
        TimeSpan? duration = null,
        NotificationKind kind = default,
        List<DeferredEntry>? entries = null)
    {
        WeakReferenceMessenger.Default.Send<ExportOptions>(new ExportOptions(message, argument, notify, duration, kind, entries));
    }
}
