using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Represents a set of export options.
/// </summary>
internal sealed class ExportOptions(string name, object? tag = default, bool isEnabled = true, TimeSpan? timeout = default, NotificationKind? level = default, List<DeferredEntry>? items = null) : IEquatable<ExportOptions>
{
	private string _Name = name;
	private bool _IsEnabled = isEnabled;
	private TimeSpan? _Timeout = timeout;
	private NotificationKind? _Level = level;

	/// <summary>
	/// Copies field values only. Items and Tag are passed as references, so a clone shares the same
	/// list and tag object with the original.
	/// </summary>
	protected ExportOptions(ExportOptions original)
		: this(original._Name, original.Tag, original._IsEnabled, original._Timeout, original._Level, original.Items) { }

	/// <summary>
	/// Gets the name of the options.
	/// </summary>
	public string GetName() => _Name;
	/// <summary>
	/// Sets the name of the options.
	/// </summary>
	public void SetName(string value) => _Name = value;
	/// <summary>
	/// Gets the value attached to the options.
	/// </summary>
	public object? Tag { get; init; } = tag;
	/// <summary>
	/// Gets a value indicating whether the options are enabled.
	/// </summary>
	public bool IsEnabled() => _IsEnabled;
	/// <summary>
	/// Sets a value indicating whether the options are enabled.
	/// </summary>
	public void SetEnabled(bool value) => _IsEnabled = value;
	/// <summary>
	/// Gets the timeout.
	/// </summary>
	public TimeSpan? GetTimeout() => _Timeout;
	/// <summary>
	/// Sets the timeout.
	/// </summary>
	public void SetTimeout(TimeSpan? value) => _Timeout = value;
	/// <summary>
	/// Gets the notification level.
	/// </summary>
	public NotificationKind? GetLevel() => _Level;
	/// <summary>
	/// Sets the notification level.
	/// </summary>
	public void SetLevel(NotificationKind? value) => _Level = value;
	/// <summary>
	/// Gets the entries of the options.
	/// </summary>
	public List<DeferredEntry>? Items { get; init; } = items;

	/// <inheritdoc/>
	protected Type EqualityContract => typeof(ExportOptions);

	public void Deconstruct(out string name, out object? tag, out bool isEnabled, out TimeSpan? timeout, out NotificationKind? level, out List<DeferredEntry>? items)
	{
		name = GetName();
		tag = Tag;
		isEnabled = IsEnabled();
		timeout = GetTimeout();
		level = GetLevel();
		items = Items;
	}

	/// <inheritdoc/>
	public override string ToString()
	{
		var builder = new StringBuilder("ExportOptions");

		builder.Append(" { ");

		if (AppendMembers(builder))
			builder.Append(' ');

		builder.Append('}');

		return builder.ToString();
	}

	/// <summary>
	/// Appends the members of this instance for the <see cref="ToString"/> method.
	/// </summary>
	/// <returns><see langword="true"/> if members were added; otherwise, <see langword="false"/>.</returns>
	protected bool AppendMembers(StringBuilder builder)
	{
		// Tag and Items are appended through their own ToString. This check throws instead of
		// overflowing the stack if that recursion runs too deep.
		RuntimeHelpers.EnsureSufficientExecutionStack();

		builder.Append("Name");
		builder.Append(" = ");
		builder.Append(GetName());
		builder.Append(", ");
		builder.Append(nameof(Tag));
		builder.Append(" = ");
		builder.Append(Tag);
		builder.Append(", ");
		builder.Append("IsEnabled");
		builder.Append(" = ");
		builder.Append(IsEnabled().ToString());
		builder.Append(", ");
		builder.Append("Timeout");
		builder.Append(" = ");
		builder.Append(GetTimeout().ToString());
		builder.Append(", ");
		builder.Append("Level");
		builder.Append(" = ");
		builder.Append(GetLevel().ToString());
		builder.Append(", ");
		builder.Append(nameof(Items));
		builder.Append(" = ");
		builder.Append(Items);

		return true;
	}

	public static bool operator !=(ExportOptions? left, ExportOptions? right) => !(left == right);
	/// <summary>
	/// Reference equality short-circuits the check, and two nulls compare equal.
	/// </summary>
	public static bool operator ==(ExportOptions? left, ExportOptions? right) => (object?)left == right || (left is not null && left.Equals(right));

	/// <inheritdoc/>
	public override int GetHashCode()
	{
		// Must combine the same members that Equals compares. Items and Tag use their default
		// comparers, which are reference-based for List, so two lists with equal contents hash
		// differently.
		var hashCode = (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_Name)) * -1521134295 + EqualityComparer<object?>.Default.GetHashCode(Tag);
		hashCode = ((hashCode * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_IsEnabled)) * -1521134295 + EqualityComparer<TimeSpan?>.Default.GetHashCode(_Timeout)) * -1521134295 + EqualityComparer<NotificationKind?>.Default.GetHashCode(_Level);
		hashCode = hashCode * -1521134295 + EqualityComparer<List<DeferredEntry>?>.Default.GetHashCode(Items);

		return hashCode;
	}

	/// <inheritdoc/>
	public override bool Equals(object? obj) => Equals(obj as ExportOptions);

	/// <inheritdoc/>
	public bool Equals(ExportOptions? other) => (object)this == other || (other is not null && EqualityContract == other.EqualityContract
		&& EqualityComparer<string>.Default.Equals(_Name, other._Name) && EqualityComparer<object?>.Default.Equals(Tag, other.Tag) && EqualityComparer<bool>.Default.Equals(_IsEnabled, other._IsEnabled)
		&& EqualityComparer<TimeSpan?>.Default.Equals(_Timeout, other._Timeout) && EqualityComparer<NotificationKind?>.Default.Equals(_Level, other._Level) && EqualityComparer<List<DeferredEntry>?>.Default.Equals(Items, other.Items));

	/// <summary>
	/// A shallow copy. Changing the clone's Items list also changes the original's.
	/// </summary>
	public ExportOptions Clone() => new(this);
}
