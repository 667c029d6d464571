namespace LanmeTro.Downloader.Core;

/// <summary>
/// Category resolution engine that maps file extensions
/// to category names and absolute destination paths.
/// </summary>
public static class CategoryRuleEngine
{
    private static readonly Dictionary<string, string> BuiltInExtensionCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["zip"] = "Compressed",
            ["7z"] = "Compressed",
            ["rar"] = "Compressed",
            ["tar"] = "Compressed",
            ["gz"] = "Compressed",
            ["bz2"] = "Compressed",
            ["xz"] = "Compressed",
            ["pdf"] = "Documents",
            ["doc"] = "Documents",
            ["docx"] = "Documents",
            ["xls"] = "Documents",
            ["xlsx"] = "Documents",
            ["ppt"] = "Documents",
            ["pptx"] = "Documents",
            ["txt"] = "Documents",
            ["csv"] = "Documents",
            ["epub"] = "Documents",
            ["odt"] = "Documents",
            ["mp3"] = "Music",
            ["flac"] = "Music",
            ["wav"] = "Music",
            ["aac"] = "Music",
            ["ogg"] = "Music",
            ["m4a"] = "Music",
            ["wma"] = "Music",
            ["mp4"] = "Video",
            ["mkv"] = "Video",
            ["webm"] = "Video",
            ["avi"] = "Video",
            ["mov"] = "Video",
            ["wmv"] = "Video",
            ["flv"] = "Video",
            ["m4v"] = "Video",
            ["exe"] = "Programs",
            ["msi"] = "Programs",
            ["iso"] = "Programs",
            ["dmg"] = "Programs",
            ["pkg"] = "Programs",
            ["deb"] = "Programs",
            ["rpm"] = "Programs",
            ["apk"] = "Programs"
        };
    /// <summary>
    /// Resolves the category name for a given file.
    /// </summary>
    /// <param name="fileName">Target filename (with or without extension).</param>
    /// <param name="customRules">Optional dictionary of custom extensions mapping to folder name or absolute path.</param>
    /// <returns>The resolved category folder name or absolute path.</returns>
    public static string ResolveCategory(
        string? fileName,
        IReadOnlyDictionary<string, string>? customRules = null)
    {
        var extension = Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToLowerInvariant();

        if (string.IsNullOrEmpty(extension))
        {
            return "Compressed"; // Default
        }

        if (customRules is not null &&
            customRules.TryGetValue(extension, out var customValue) &&
            !string.IsNullOrWhiteSpace(customValue))
        {
            return customValue.Trim();
        }

        return BuiltInExtensionCategories.TryGetValue(extension, out var cat) ? cat : "Compressed";
    }

    /// <summary>
    /// Resolves the absolute destination folder path for a file, combining category rules
    /// with downloader settings (custom category path, default downloads path, and subfolder organization).
    /// </summary>
    /// <param name="fileName">Target filename.</param>
    /// <param name="sourceUri">Source URL.</param>
    /// <param name="settings">Resolved downloader settings.</param>
    /// <returns>The absolute path of the destination folder.</returns>
    public static string ResolveFolderForFile(
        string? fileName,
        Uri? sourceUri,
        DownloaderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var category = ResolveCategory(fileName, settings.CategoryExtensionRules);
        string targetFolder;

        if (Path.IsPathRooted(category))
        {
            targetFolder = category;
        }
        else if (settings.CategoryPaths.TryGetValue(category, out var categoryPath) && !string.IsNullOrWhiteSpace(categoryPath))
        {
            targetFolder = categoryPath;
        }
        else
        {
            // fall back to default download directory + sanitized category name
            targetFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads",
                SecurityValidator.SanitizeFileName(category, "Downloads", 200));
        }

        if (sourceUri is null)
        {
            return Path.GetFullPath(targetFolder);
        }

        return SmartDuplicateDetector.ResolveOrganizedFolder(
            targetFolder,
            sourceUri,
            settings.SubfolderOrganization);
    }

    /// <summary>
    /// Parses category rules from a free-text string (Format: <c>ext1,ext2:Category; ext3,ext4:Category2</c>).
    /// </summary>
    /// <param name="rawText">Free-text representation of category rules.</param>
    /// <returns>Dictionary mapping lowercase extensions to target category names or absolute folder paths.</returns>
    public static Dictionary<string, string> ParseRulesText(string? rawText)
    {
        var rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return rules;
        }

        var segments = rawText.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            var idx = segment.IndexOf(':');
            if (idx <= 0 || idx >= segment.Length - 1)
            {
                continue;
            }

            var extensions = segment[..idx].Trim();
            var target = segment[(idx + 1)..].Trim();

            if (string.IsNullOrWhiteSpace(target))
            {
                continue;
            }

            foreach (var ext in extensions.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var key = ext.Trim().TrimStart('.').ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    rules[key] = target;
                }
            }
        }

        return rules;
    }

    /// <summary>
    /// Formats a category-rule dictionary back into a UI-friendly and config-friendly text string.
    /// </summary>
    public static string FormatRulesText(IReadOnlyDictionary<string, string>? rules)
    {
        if (rules is null || rules.Count == 0)
        {
            return "pdf,docx,xlsx:Documents; zip,7z,rar:Compressed; mp4,mkv:Video; mp3,flac:Music; exe,msi,iso:Programs";
        }

        var groups = rules.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var segments = groups.Select(g => string.Join(',', g.Select(x => x.Key.ToLowerInvariant())) + ":" + g.Key);
        return string.Join("; ", segments);
    }
}
