/*
 * Describes a download category that can be nested under another category through ParentId and the
 * matching Parent reference.
 */
namespace LanmeTro.Downloader.Data;

using System;

public sealed class CategoryEntity
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public Guid? ParentId { get; set; }

    public string Extensions { get; set; } = "";

    public string? DefaultFolder { get; set; }
    public string? Icon { get; set; }

    public CategoryEntity? Parent { get; set; }
}
