/*
 * Immutable records describe icon packages: catalog entries, a versioned manifest listing its
 * assignments, and import items that pair an assignment with a resolved icon path and target.
 */
using System;
using System.Collections.Generic;

namespace IconChanger2026;

internal sealed record PackageCatalogEntry(string Id, string Kind, string Name, string Locator, string IconPath, string? TargetPath = null, string? AppUserModelId = null);
internal sealed record PackageManifest(int FormatVersion, string Product, string Edition, int EditionRank, string Name, string Description, DateTime CreatedUtc, List<PackageEntry> Assignments);
internal sealed record PackageEntry(string Id, string Kind, string Name, string Locator, string IconFile, string Sha256, string? TargetPath = null, string? AppUserModelId = null);
/// <summary>
/// ShortcutPath is nullable, so an item may carry no shortcut.
/// </summary>
internal sealed record PackageImportItem(PackageEntry Entry, string IconPath, IconTarget Target, string? ShortcutPath);
