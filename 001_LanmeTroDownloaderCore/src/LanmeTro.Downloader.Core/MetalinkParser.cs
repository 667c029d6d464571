/*
 * Turns a Metalink XML string into one entry per file element, each with a sanitized name, an
 * optional size, description and checksum, and a mirror list ordered by priority. Element names
 * are matched by local name, ignoring case and namespace, so Metalink 3.0 and 4.0 layouts go
 * through the same code. Mirror URLs are kept only if they pass the safe-URI check, and a file
 * with no such URL produces no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Parses Metalink 3.0 and Metalink 4.0 documents into <see cref="MetalinkFileEntry" /> collections.
/// All URL resources are validated for SSRF safety via <see cref="SecurityValidator.IsSafeHttpUri" />.
/// </summary>
public static class MetalinkParser
{
    /// <summary>
    /// Parses an XML document string and extracts file entries with prioritized mirror links.
    /// </summary>
    /// <param name="xmlContent">The Metalink XML document to parse.</param>
    /// <returns>Read-only list of validated file entries. Invalid URLs are silently skipped.</returns>
    public static IReadOnlyList<MetalinkFileEntry> Parse(string xmlContent)
    {
        // Empty or whitespace input yields an empty list rather than a parse error.
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            return Array.Empty<MetalinkFileEntry>();
        }

        // Malformed XML is not caught here, so the exception from XDocument.Parse reaches the
        // caller.
        var doc = XDocument.Parse(xmlContent, LoadOptions.None);
        var results = new List<MetalinkFileEntry>();

        // Crawl all <file> nodes
        var fileNodes = doc.Descendants().Where(e => e.Name.LocalName.Equals("file", StringComparison.OrdinalIgnoreCase));
        foreach (var fileNode in fileNodes)
        {
            var fileName = SecurityValidator.SanitizeFileName(fileNode.Attribute("name")?.Value, "metalink_download.bin", 200);
            long? fileSize = null;
            
            var sizeNode = fileNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("size", StringComparison.OrdinalIgnoreCase));
            // A size that is missing, non-numeric, zero or negative leaves the size null.
            if (sizeNode != null && long.TryParse(sizeNode.Value.Trim(), out var parsedSize) && parsedSize > 0)
            {
                fileSize = parsedSize;
            }

            var descNode = fileNode.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("description", StringComparison.OrdinalIgnoreCase));
            var metalinkDescription = descNode?.Value?.Trim();

            // Parse and sort URLs by priority or preference (lowest priority value first)
            var prioritizedUrls = new List<(int priority, Uri uri)>();
            // Descendants rather than Elements also finds urls nested under a resources element,
            // at any depth.
            var urlNodes = fileNode.Descendants().Where(e => e.Name.LocalName.Equals("url", StringComparison.OrdinalIgnoreCase));
            foreach (var urlNode in urlNodes)
            {
                if (!SecurityValidator.IsSafeHttpUri(urlNode.Value.Trim(), out var validUri))
                {
                    continue;
                }

                var priorityStr = urlNode.Attribute("priority")?.Value ?? urlNode.Attribute("preference")?.Value;
                // A missing or non-integer priority or preference becomes 100, so such mirrors
                // sort after most explicitly ranked ones.
                var priority = int.TryParse(priorityStr, out var pVal) ? pVal : 100;
                prioritizedUrls.Add((priority, validUri));
            }

            if (prioritizedUrls.Count == 0)
            {
                continue;
            }

            // Extract checksum: SHA-256 is preferred, otherwise the first SHA-512, SHA-384 or MD5 found
            string? hashHex = null;
            string? hashAlg = null;
            var hashNodes = fileNode.Descendants().Where(e => e.Name.LocalName.Equals("hash", StringComparison.OrdinalIgnoreCase));
            foreach (var hNode in hashNodes)
            {
                var type = (hNode.Attribute("type")?.Value ?? string.Empty).Trim().ToLowerInvariant();
                var value = hNode.Value.Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // SHA-256 wins outright and ends the loop; otherwise the first SHA-512, SHA-384 or
                // MD5 in document order is kept. For example, md5 followed by sha-512 keeps the
                // MD5 value. A hash element with no type attribute matches nothing and is skipped.
                if (type == "sha-256" || type == "sha256")
                {
                    hashHex = value;
                    hashAlg = "SHA-256";
                    break;
                }

                if ((type == "sha-512" || type == "sha512") && hashHex == null)
                {
                    hashHex = value;
                    hashAlg = "SHA-512";
                    continue;
                }

                if ((type == "sha-384" || type == "sha384") && hashHex == null)
                {
                    hashHex = value;
                    hashAlg = "SHA-384";
                    continue;
                }

                if (type == "md5" && hashHex == null)
                {
                    hashHex = value;
                    hashAlg = "MD5";
                }
            }

            // OrderBy is stable and Distinct keeps first occurrences, so equal priorities keep
            // document order. For example, A with priority 2, B with none and A with priority 1
            // give the order A, B.
            var sortedMirrors = prioritizedUrls
                .OrderBy(m => m.priority)
                .Select(m => m.uri)
                .Distinct()
                .ToList();

            results.Add(new MetalinkFileEntry(
                fileName,
                fileSize,
                sortedMirrors,
                hashHex,
                hashAlg,
                metalinkDescription));
        }

        return results;
    }
}
