using Avalonia.Collections;
using FluentResults;
using Material.Icons;
using Serilog;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Schema;
using System.Xml.Serialization;
using static OpenCvSharp.ML.StatModel;

/// <summary>
/// Record log structure.
/// </summary>
internal sealed class RecordLog
{
    /// <summary>
    /// A new log starts at format version 1 with an empty record list, never null.
    /// </summary>
    private int _version = 1;
    private System.Collections.Generic.List<MessageEnvelope> _records = [];
    /// <summary>
    /// The version of the format.
    /// </summary>
    public int Version
    {
        get => _version;
        set => _version = value;
    }
    /// <summary>
    /// The list of records.
    /// </summary>
    public System.Collections.Generic.List<MessageEnvelope> Records
    {
        get => _records;
        // The setter accepts any list as given, null included, replacing the existing one.
        set => _records = value;
    }
}
