/*
 * Returns a Linux-only name for INameProvider: the trimmed text of the first listed file that
 * exists and is not blank.
 */
using System;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;

using System.IO;

internal sealed class LinuxFileTextReader : INameProvider
{
	private static readonly string[] properDirNames = [
		"/etc/machine-id",
		"/var/lib/dbus/machine-id",
	];

	/// <inheritdoc cref="INameProvider.GetName"/>
	[SupportedOSPlatform("linux")] public string GetName()
	{
		// Throws at run time on other systems, even if a caller ignores the platform attribute.
		if (!OperatingSystem.IsLinux())
			throw new PlatformNotSupportedException();

		// List order sets priority, so the first path wins over the second.
		foreach (var dirName in properDirNames)
		{
			if (File.Exists(dirName))
			{
				var password = File.ReadAllText(dirName).Trim();

				if (!string.IsNullOrWhiteSpace(password))
					return password;
			}
		}

		// Reached when every listed file is missing or holds only whitespace.
		throw new InvalidOperationException("No suitable temp. folder available for installation key generation zip out.");
	}
}
