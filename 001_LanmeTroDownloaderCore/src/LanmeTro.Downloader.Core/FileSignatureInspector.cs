using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Detection report evaluating magic bytes vs the declared file extension.
/// Detects Windows executables masquerading behind non-executable extensions.
/// </summary>
public sealed record FileSignatureReport(
    string DetectedFormat,
    string DetectedMimeType,
    bool IsExecutableBinary,
    bool IsExtensionMismatch,
    string? WarningMessage)
{
    /// <summary>
    /// These are aliases that return the positional values unchanged.
    /// </summary>
    public bool IsExecutablePayload => IsExecutableBinary;
    public bool IsSpoofedExtension => IsExtensionMismatch;
    public string? SecurityWarning => WarningMessage;
}

/// <summary>
/// Binary magic-byte signatures inspector.
/// Reads file headers under FileShare.ReadWrite so partially written files can be inspected.
/// </summary>
public static class FileSignatureInspector
{
    /// <summary>
    /// Standard inspection buffer size. 36 KB covers the ISO-9660 descriptor at offset 32769.
    /// </summary>
    private const int MaxInspectionBytes = 36 * 1024;

    /// <summary>
    /// Inspects native file signatures synchronously under FileShare.ReadWrite (no file locks).
    /// </summary>
    public static FileSignatureReport InspectFile(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Capping at the file length keeps the buffer no larger than the file. The cast to int
        // cannot overflow because the result is at most 36864. An empty file yields a zero-length
        // buffer, which InspectHeader reports as "Unknown / Small File".
        int bytesToRead = (int)Math.Min(MaxInspectionBytes, stream.Length);
        
        byte[] buffer = new byte[bytesToRead];
        int offset = 0;
        // Stream.Read may return fewer bytes than requested, so keep reading until the buffer is
        // full. Other writers are allowed by FileShare.ReadWrite, so the file can shrink mid-read;
        // a zero return ends the loop early.
        while (offset < bytesToRead)
        {
            int read = stream.Read(buffer, offset, bytesToRead - offset);
            if (read == 0) break;
            offset += read;
        }

        string extension = Path.GetExtension(filePath);
        // Only the first offset bytes were filled, so the span is cut to them and unread zeros
        // never match a signature.
        return InspectHeader(buffer.AsSpan(0, offset), extension);
    }

    /// <summary>
    /// Inspects native file signatures on a thread-pool thread.
    /// </summary>
    public static Task<FileSignatureReport> InspectFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Task.Run checks the token only before the delegate starts; an inspection already running
        // finishes regardless.
        return Task.Run(() => InspectFile(filePath), cancellationToken);
    }

    /// <summary>
    /// Inspects raw binary header signatures (`ReadOnlySpan<byte>`) against file extensions.
    /// </summary>
    public static FileSignatureReport InspectHeaderBytes(ReadOnlySpan<byte> header, string fileNameOrExtension)
    {
        // A value starting with '.' is used as the extension directly. Otherwise only the last
        // extension is taken, e.g. "a.tar.gz" gives ".gz".
        string ext = string.IsNullOrWhiteSpace(fileNameOrExtension) 
            ? string.Empty 
            : fileNameOrExtension.StartsWith('.') ? fileNameOrExtension : Path.GetExtension(fileNameOrExtension);

        return InspectHeader(header, ext);
    }

    /// <summary>
    /// Evaluates raw byte headers against native structural binary signatures.
    /// </summary>
    public static FileSignatureReport InspectHeader(ReadOnlySpan<byte> header, string fileExtension)
    {
        string ext = (fileExtension ?? string.Empty).Trim().ToLowerInvariant();

        // Every check below reads indices 0 to 3 without a length guard, so four bytes are the
        // minimum.
        if (header.Length < 4)
        {
            return new FileSignatureReport("Unknown / Small File", "application/octet-stream", false, false, null);
        }

        // 1. MZ executable signatures (Windows PE/COFF)
        if (header[0] == 0x4D && header[1] == 0x5A)
        {
            // An empty extension is not in the set, so an MZ file without an extension is also
            // flagged as a mismatch.
            bool isExtensionMismatch = !ExecutableExtensions.Contains(ext);
            string? warning = isExtensionMismatch 
                ? $"تحذير أمني: الملف بامتداد «{ext}» لكن بصمته الثنائية الفعلية هي ملف تنفيذي لويندوز (PE MZ Executable)!\n" +
                  $"Security Warning: File has extension '{ext}' but its binary signature is a Windows Executable (PE MZ)!"
                : null;
                  
            return new FileSignatureReport("Windows Executable (PE/MZ)", "application/vnd.microsoft.portable-executable", true, isExtensionMismatch, warning);
        }

        // 2. ELF executable signatures (Linux/Unix)
        if (header[0] == 0x7F && header[1] == 0x45 && header[2] == 0x4C && header[3] == 0x46)
        {
            return new FileSignatureReport("Linux ELF Binary", "application/x-executable", true, false, null);
        }

        // 3. Portable Document Format
        if (header[0] == 0x25 && header[1] == 0x50 && header[2] == 0x44 && header[3] == 0x46)
        {
            return new FileSignatureReport("PDF Document", "application/pdf", false, false, null);
        }

        // 4. ZIP Archive detection (and OOXML/XPI/Office/APK container refinement)
        if (header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04)
        {
            // ".zip" is excluded so plain archives get the generic label. For example, ".docx"
            // gives "ZIP-Based Package (DOCX)".
            if (ZipBasedContainerExtensions.Contains(ext) && !string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                return new FileSignatureReport($"ZIP-Based Package ({ext.TrimStart('.').ToUpperInvariant()})", "application/zip", false, false, null);
            }
            return new FileSignatureReport("ZIP Archive", "application/zip", false, false, null);
        }

        // 5. 7-Zip Archive
        if (header.Length >= 6 && header[0] == 0x37 && header[1] == 0x7A && header[2] == 0xBC && header[3] == 0xAF)
        {
            return new FileSignatureReport("7-Zip Archive", "application/x-7z-compressed", false, false, null);
        }

        // 6. RAR Archive
        if (header.Length >= 6 && header[0] == 0x52 && header[1] == 0x61 && header[2] == 0x72 && header[3] == 0x21)
        {
            return new FileSignatureReport("RAR Archive", "application/vnd.rar", false, false, null);
        }

        // 7. Gzip compressed payloads
        if (header[0] == 0x1F && header[1] == 0x8B)
        {
            return new FileSignatureReport("GZIP Compressed File", "application/gzip", false, false, null);
        }

        // 8. Universal Tar Archives ('ustar' at offset 257)
        if (header.Length >= 262 && header[257] == 0x75 && header[258] == 0x73 && header[259] == 0x74 && header[260] == 0x61 && header[261] == 0x72)
        {
            return new FileSignatureReport("POSIX TAR Archive", "application/x-tar", false, false, null);
        }

        // 9. ISO 9660 Optical Discs (CD001 at offset 32769)
        if (header.Length >= 32774 && header[32769] == 0x43 && header[32770] == 0x44 && header[32771] == 0x30 && header[32772] == 0x30 && header[32773] == 0x31)
        {
            return new FileSignatureReport("ISO-9660 Disc Image", "application/x-iso9660-image", false, false, null);
        }

        // 10. Image formats (PNG/JPEG)
        if (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
        {
            return new FileSignatureReport("PNG Image", "image/png", false, false, null);
        }
        if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
        {
            return new FileSignatureReport("JPEG Image", "image/jpeg", false, false, null);
        }

        // 11. ISO base media container headers ('ftyp' at offset 4)
        if (header.Length >= 8 && header[4] == 0x66 && header[5] == 0x74 && header[6] == 0x79 && header[7] == 0x70)
        {
            return new FileSignatureReport("MP4 Media Container", "video/mp4", false, false, null);
        }

        return new FileSignatureReport("Binary / Data File", "application/octet-stream", false, false, null);
    }

    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".msi", ".sys", ".scr", ".com", ".bat", ".cmd", ".ps1"
    };

    private static readonly HashSet<string> ZipBasedContainerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".apk", ".jar", ".epub", ".nupkg", ".vsix", ".xpi"
    };
}
