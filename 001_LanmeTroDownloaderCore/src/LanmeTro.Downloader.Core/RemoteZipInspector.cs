/*
 * Lists the entries of a remote ZIP archive by reading only the end of the file over HTTP Range
 * requests, and extracts local ZIP files under entry-count, total-size, compression-ratio and
 * path-containment limits. The remote path first learns the file length: it uses the caller's
 * value, then a HEAD request, then a one-byte range probe. It then fetches the last 128 KB,
 * locates the end-of-central-directory record and any ZIP64 record, and parses the central
 * directory headers from that tail or from a second range fetch. The static span parsers reuse the
 * same header-walking code without network calls. Extraction runs on a worker thread, checking
 * declared sizes first and real bytes while writing, and asks the caller's confirmation callback
 * when a declared limit is exceeded.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Provides byte-perfect remote ZIP central directory parsing via standard HTTP Range queries.
/// Allows listing remote file manifests and extracting content within ArchiveExtractionOptions constraints.
/// </summary>
public sealed class RemoteZipInspector : IDisposable
{
    /// <summary>
    /// The tail window must hold the 22-byte EOCD record plus its comment, which can be up to
    /// 65,535 bytes, so 128 KB always covers a maximal comment; the central directory itself may or
    /// may not fall inside it.
    /// </summary>
    private const int TailFetchBytes = 131072; // 128 KB tail range probing window
    /// <summary>
    /// Upper bound on central directory size accepted for preview; larger directories are rejected
    /// before any extra range request is made.
    /// </summary>
    private const int MaxCentralDirectoryFetchBytes = 16 * 1024 * 1024; // 16 MB ceiling for Central Directory window
    private const uint EocdSignature = 0x06054b50;
    private const uint Zip64EocdLocatorSignature = 0x07064b50;
    private const uint Zip64EocdSignature = 0x06064b50;
    private const uint CentralDirHeaderSignature = 0x02014b50;

    /// <summary>
    /// Either the caller's client or one built here; _disposeClient records which, so Dispose only
    /// releases a client this instance created.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly bool _disposeClient;

    public RemoteZipInspector(HttpClient? httpClient = null)
    {
        if (httpClient is not null)
        {
            _httpClient = httpClient;
            _disposeClient = false;
        }
        else
        {
            // Automatic decompression stays off because a Content-Encoding such as gzip would
            // change the byte offsets that Range requests and the ZIP structure offsets depend on.
            _httpClient = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.None // ZIP requires raw byte access
            })
            {
                Timeout = TimeSpan.FromSeconds(25)
            };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LanmeTroDownloader/1.0 (+https://downloader.example)");
            _disposeClient = true;
        }
    }

    /// <summary>
    /// Determines if a target URL represents a compressed ZIP archive based on its path extension.
    /// </summary>
    public static bool IsZipUri(Uri uri)
    {
        return uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Probes the remote archive's Central Directory via HTTP Range queries,
    /// parsing file attributes and locations without reading the archive body.
    /// </summary>
    public Task<IReadOnlyList<RemoteZipEntryInfo>> InspectRemoteZipAsync(
        Uri zipUri,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
    {
        return InspectRemoteZipCoreAsync(zipUri, null, headers, cancellationToken);
    }

    /// <summary>
    /// Overload for callers that already know the archive length, which lets the core skip the HEAD
    /// and probe requests when the value exceeds 22 bytes.
    /// </summary>
    public Task<IReadOnlyList<RemoteZipEntryInfo>> InspectRemoteZipAsync(
        Uri zipUri,
        long? knownTotalLength,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken = default)
    {
        return InspectRemoteZipCoreAsync(zipUri, knownTotalLength, headers, cancellationToken);
    }

    private async Task<IReadOnlyList<RemoteZipEntryInfo>> InspectRemoteZipCoreAsync(
        Uri zipUri,
        long? knownTotalLength,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(zipUri);

        // The URI is checked before any request is sent; a missing reason falls back to the
        // default message.
        if (!SecurityValidator.IsEthicalAndAuthorizedUri(zipUri, out var blockedReason))
        {
            throw new InvalidOperationException(blockedReason ?? "This URL is blocked by ethical/authorized download policy.");
        }

        // 1. Retrieve total length using HEAD request as the preferred remote range indicator
        long totalLength = knownTotalLength is long knownTotal && knownTotal > 22 ? knownTotal : -1;

        // 22 bytes is the size of an EOCD record with no comment, so any length below that cannot
        // be a valid ZIP and triggers discovery.
        if (totalLength < 22)
        {
            using var headReq = new HttpRequestMessage(HttpMethod.Head, zipUri);
            ApplyHeaders(headReq, headers);

            using var headResp = await _httpClient.SendAsync(
                headReq,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            // A failed or disallowed HEAD does not throw; the length stays unknown and the range
            // probe below takes over.
            if (headResp.IsSuccessStatusCode)
            {
                if (headResp.Content.Headers.ContentLength is long cl && cl > 0)
                {
                    totalLength = cl;
                }
            }
        }

        // 2. Fallback: Parse Content-Range header from 1-byte request if HEAD is blocked or lacks Content-Length
        if (totalLength < 22)
        {
            using var rangeProbeReq = new HttpRequestMessage(HttpMethod.Get, zipUri);
            ApplyHeaders(rangeProbeReq, headers);
            // Requesting bytes 0-0 makes a range-capable server answer 206 with a Content-Range
            // such as "bytes 0-0/12345", whose total (12345) becomes the length.
            rangeProbeReq.Headers.Range = new RangeHeaderValue(0, 0);

            using var rangeProbeResp = await _httpClient.SendAsync(
                rangeProbeReq,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            // A 200 reply means the server ignored the Range header, so no later partial fetch
            // could work either.
            if (rangeProbeResp.StatusCode != HttpStatusCode.PartialContent)
            {
                throw DownloadException.Create(
                    DownloadErrorCode.ZipRangeNotSupported,
                    "الخادم لا يدعم طلبات النطاق الجزئي (HTTP Range) اللازمة لمعاينة محتويات ملف ZIP عن بُعد دون تحميله بالكامل.\nThe server does not support HTTP Range requests required to preview a remote ZIP archive.");
            }

            // Content-Range may report an unknown total ("*"), leaving Length null and the length
            // still unset.
            if (rangeProbeResp.Content.Headers.ContentRange?.Length is long cr && cr > 0)
            {
                totalLength = cr;
            }
        }

        // Reached when neither HEAD nor the probe produced a usable size.
        if (totalLength < 22)
        {
            throw DownloadException.Create(
                DownloadErrorCode.ZipRangeNotSupported,
                "الخادم لا يدعم طلبات النطاق الجزئي (HTTP Range) أو لم يُرسِل حجم ملف ZIP.\nRemote server does not report total file size or HTTP Range support for ZIP inspection.");
        }

        // 3. Fetch tail buffer
        long tailStart = Math.Max(0, totalLength - TailFetchBytes);
        // Example: a 1,000,000-byte file gives tailStart 868,928 and requests bytes
        // 868,928-999,999; a 50,000-byte file gives tailStart 0 and fetches the whole file.
        byte[] tailBuffer = await FetchRangeBytesAsync(
            zipUri,
            tailStart,
            totalLength - 1,
            headers,
            cancellationToken).ConfigureAwait(false);

        // tailStart is passed along so absolute file offsets read from the records can be mapped
        // to indices in the tail buffer.
        return await ResolveAndParseCentralDirectoryAsync(
            zipUri,
            tailBuffer,
            tailStart,
            headers,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inclusive start and end offsets, as in the HTTP Range header; used for the tail, the ZIP64
    /// record and out-of-tail central directories.
    /// </summary>
    private async Task<byte[]> FetchRangeBytesAsync(
        Uri zipUri,
        long startByte,
        long endByte,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        using var rangeReq = new HttpRequestMessage(HttpMethod.Get, zipUri);
        ApplyHeaders(rangeReq, headers);
        rangeReq.Headers.Range = new RangeHeaderValue(startByte, endByte);

        using var rangeResp = await _httpClient.SendAsync(
            rangeReq,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // Any status other than 206, including 200 with the full body, is rejected so a whole
        // archive is never downloaded into memory here.
        if (rangeResp.StatusCode != HttpStatusCode.PartialContent)
        {
            throw DownloadException.Create(
                DownloadErrorCode.ZipRangeNotSupported,
                "الخادم لا يدعم طلبات النطاق الجزئي (HTTP Range) اللازمة لمعاينة محتويات ملف ZIP عن بُعد.\nThe server does not support HTTP Range requests required to preview a remote ZIP archive.");
        }

        // The body is read fully into memory, which is bounded by the sizes callers request: at
        // most 128 KB, 56 bytes, or 16 MB.
        return await rangeResp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<RemoteZipEntryInfo>> ResolveAndParseCentralDirectoryAsync(
        Uri zipUri,
        byte[] tailBuffer,
        long bufferFileOffset,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        // Locate End of Central Directory record signature (50 4B 05 06)
        int eocdPos = FindEndOfCentralDirectory(tailBuffer);
        // No signature in the last 128 KB usually means the file is not a ZIP or has a trailing
        // blob larger than the window.
        if (eocdPos < 0)
        {
            throw new InvalidDataException("End of Central Directory (EOCD) signature not found in ZIP tail.")
                .WithErrorCode(DownloadErrorCode.ZipEocdNotFound);
        }

        // Read EOCD structure fields (all little-endian)
        long cdSize = BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.AsSpan(eocdPos + 12, 4));
        // EOCD layout: central directory size at offset 12 and its start offset at offset 16, both
        // 32-bit; 0xFFFFFFFF in either means the real value lives in the ZIP64 record.
        long cdOffset = BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.AsSpan(eocdPos + 16, 4));

        // Check if ZIP64 conditions are met (values strictly mapped to 0xFFFFFFFF)
        bool requiresZip64 = (cdSize == 0xFFFFFFFF || cdOffset == 0xFFFFFFFF);

        // The ZIP64 locator is a fixed 20-byte record directly before the EOCD, so it can only be
        // present when at least 20 bytes precede it in the buffer.
        if (eocdPos >= 20)
        {
            uint locatorSig = BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.AsSpan(eocdPos - 20, 4));
            if (locatorSig == Zip64EocdLocatorSignature)
            {
                // Locator (20 bytes): Signature(4), DiskNum(4), ZIP64 EOCD Offset(8), TotalDisks(4)
                long zip64EocdOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(tailBuffer.AsSpan(eocdPos - 12, 8));

                byte[] zip64Eocd;
                int zip64Pos;
                // Reuse the tail when the whole 56-byte ZIP64 EOCD record lies within it;
                // otherwise fetch exactly those 56 bytes (offset to offset+55 inclusive).
                if (zip64EocdOffset >= bufferFileOffset && (zip64EocdOffset + 56) <= (bufferFileOffset + tailBuffer.Length))
                {
                    zip64Eocd = tailBuffer;
                    zip64Pos = (int)(zip64EocdOffset - bufferFileOffset);
                }
                else
                {
                    zip64Eocd = await FetchRangeBytesAsync(zipUri, zip64EocdOffset, zip64EocdOffset + 55, headers, cancellationToken).ConfigureAwait(false);
                    zip64Pos = 0;
                }

                // The length check guards the fetched case, where a short response would otherwise
                // cause an out-of-range read.
                if (zip64Eocd.Length >= zip64Pos + 56 &&
                    BinaryPrimitives.ReadUInt32LittleEndian(zip64Eocd.AsSpan(zip64Pos, 4)) == Zip64EocdSignature)
                {
                    // In the ZIP64 EOCD record the central directory size sits at offset 40 and
                    // its offset at 48, both 64-bit; these replace the 32-bit values.
                    cdSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(zip64Eocd.AsSpan(zip64Pos + 40, 8));
                    cdOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(zip64Eocd.AsSpan(zip64Pos + 48, 8));
                    requiresZip64 = false;
                }
            }
        }

        // Still true only when the 32-bit fields held sentinels and no valid ZIP64 record was
        // found to replace them.
        if (requiresZip64)
        {
            throw new InvalidDataException("ZIP64 archive requires a valid ZIP64 End of Central Directory record.");
        }

        // An empty archive has a zero-size central directory, so an empty list is returned without
        // further requests.
        if (cdSize == 0)
        {
            return [];
        }

        // Example: a 20,000,000-byte directory exceeds the 16,777,216-byte ceiling and is
        // rejected.
        if (cdSize < 0 || cdSize > MaxCentralDirectoryFetchBytes)
        {
            throw new InvalidDataException($"Remote ZIP Central Directory size ({cdSize} bytes) exceeds safe preview bounds.");
        }

        // Check if central directory is already contained in our fetched tail buffer
        if (cdOffset < bufferFileOffset || (cdOffset + cdSize) > (bufferFileOffset + tailBuffer.Length))
        {
            // Not contiguous with our tail range, perform secondary range fetch
            byte[] remoteCd = await FetchRangeBytesAsync(
                zipUri,
                cdOffset,
                cdOffset + cdSize - 1,
                headers,
                cancellationToken).ConfigureAwait(false);

            // The separately fetched buffer starts exactly at the central directory, so parsing
            // starts at index 0.
            return ParseCentralDirectoryBuffer(remoteCd, 0, remoteCd.Length);
        }

        // Central Directory is fully inside the tail buffer
        int localCdOffset = (int)(cdOffset - bufferFileOffset);
        // Converts the absolute offset to a tail index; example: cdOffset 900,000 with tailStart
        // 868,928 gives index 31,072. The end is clamped to the buffer length.
        int endPos = (int)Math.Min(tailBuffer.Length, localCdOffset + cdSize);

        return ParseCentralDirectoryBuffer(tailBuffer, localCdOffset, endPos);
    }

    /// <summary>
    /// Extraction primitive: locates ZIP64 EOCD when applicable, validates
    /// the Central Directory range, and parses entries from an already-fetched span without
    /// issuing HTTP Range requests.
    /// </summary>
    public static bool TryParseCentralDirectoryFromTail(
        ReadOnlySpan<byte> tailBuffer,
        long bufferFileOffset,
        out long cdOffset,
        out long cdSize,
        out IReadOnlyList<RemoteZipEntryInfo>? entries)
    {
        // Out values are cleared first so callers see zeros and null when false is returned.
        cdOffset = 0;
        cdSize = 0;
        entries = null;

        int eocdPos = FindEndOfCentralDirectory(tailBuffer);
        if (eocdPos < 0)
        {
            return false;
        }

        // Same EOCD and ZIP64 reads as the remote path, but a ZIP64 record outside the span is
        // never fetched; the 32-bit values are kept instead.
        cdSize = BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.Slice(eocdPos + 12, 4));
        cdOffset = BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.Slice(eocdPos + 16, 4));
        if (eocdPos >= 20 && BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.Slice(eocdPos - 20, 4)) == Zip64EocdLocatorSignature)
        {
            // The locator's absolute offset is turned into a span index; a negative index means
            // the record starts before the buffer.
            int zip64Pos = (int)((long)BinaryPrimitives.ReadUInt64LittleEndian(tailBuffer.Slice(eocdPos - 12, 8)) - bufferFileOffset);
            if (zip64Pos >= 0 &&
                zip64Pos + 56 <= tailBuffer.Length &&
                BinaryPrimitives.ReadUInt32LittleEndian(tailBuffer.Slice(zip64Pos, 4)) == Zip64EocdSignature)
            {
                cdSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(tailBuffer.Slice(zip64Pos + 40, 8));
                cdOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(tailBuffer.Slice(zip64Pos + 48, 8));
            }
        }

        // Fails when the central directory does not start inside the span; a directory that starts
        // inside but runs past the end is parsed only up to the span end.
        int cdStart = (int)(cdOffset - bufferFileOffset);
        if (cdStart < 0 || cdStart >= tailBuffer.Length)
        {
            return false;
        }

        int cdEnd = (int)Math.Min(tailBuffer.Length, cdStart + cdSize);
        entries = ParseCentralDirectorySpan(tailBuffer, cdStart, cdEnd);
        return true;
    }

    /// <summary>
    /// Pure parser exposed for unit tests and callers that already hold a tail buffer.
    /// </summary>
    public static IReadOnlyList<RemoteZipEntryInfo> ParseCentralDirectory(ReadOnlySpan<byte> tailBuffer, long bufferFileOffset)
    {
        // Turns the Try variant's false result into an exception for callers that expect entries
        // or an error.
        if (!TryParseCentralDirectoryFromTail(tailBuffer, bufferFileOffset, out _, out _, out var entries) || entries is null)
        {
            throw new InvalidDataException("Central Directory could not be parsed from the provided tail range.");
        }

        return entries;
    }

    /// <summary>
    /// Adapter so byte arrays from the remote path share the span-based parser.
    /// </summary>
    private static IReadOnlyList<RemoteZipEntryInfo> ParseCentralDirectoryBuffer(byte[] buffer, int startPos, int endPos)
    {
        return ParseCentralDirectorySpan(buffer, startPos, endPos);
    }

    /// <summary>
    /// Walks consecutive central directory file headers from pos up to endPos, producing one entry
    /// per header in archive order.
    /// </summary>
    private static IReadOnlyList<RemoteZipEntryInfo> ParseCentralDirectorySpan(ReadOnlySpan<byte> buffer, int pos, int endPos)
    {
        var entries = new List<RemoteZipEntryInfo>();

        // 46 bytes is the fixed part of a central directory header; a shorter remainder cannot
        // hold another entry.
        while (pos + 46 <= endPos)
        {
            uint sig = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(pos, 4));
            // The record after the last header is usually the EOCD or ZIP64 EOCD, whose different
            // signature ends the loop normally.
            if (sig != CentralDirHeaderSignature)
            {
                break; // Corrupt or end of valid entries block
            }

            // Fixed-header offsets: compressed size 20, uncompressed size 24, then name, extra
            // field and comment lengths at 28, 30 and 32.
            long compressedSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(pos + 20, 4));
            long uncompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(pos + 24, 4));
            ushort filenameLen = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(pos + 28, 2));
            ushort extraFieldLen = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(pos + 30, 2));
            ushort commentLen = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(pos + 32, 2));

            // Stops before slicing a name or extra field that would run past the buffer; the
            // comment is skipped and never read, so it is not checked here.
            if (pos + 46 + filenameLen + extraFieldLen > buffer.Length)
            {
                break;
            }

            var filenameSpan = buffer.Slice(pos + 46, filenameLen);
            // Names are decoded as UTF-8 and backslashes are changed to forward slashes, so
            // "dir\\file.txt" becomes "dir/file.txt" and a directory ends with "/".
            string filename = Encoding.UTF8.GetString(filenameSpan).Replace('\\', '/');
            bool isDir = filename.EndsWith('/');

            // Parse extra field for ZIP64 sizes if 32-bit sentinel tripped
            if (compressedSize == 0xFFFFFFFF || uncompressedSize == 0xFFFFFFFF)
            {
                // 4 bytes is the smallest extra block, a header ID plus a data size.
                if (extraFieldLen >= 4)
                {
                    ParseZip64ExtraField(buffer.Slice(pos + 46 + filenameLen, extraFieldLen), ref uncompressedSize, ref compressedSize);
                }
            }

            entries.Add(new RemoteZipEntryInfo(filename, compressedSize, uncompressedSize, isDir));

            // Advances past the whole variable-length header; example: a 10-byte name, 24-byte
            // extra field and no comment moves pos by 80.
            pos += 46 + filenameLen + extraFieldLen + commentLen;
        }

        return entries;
    }

    /// <summary>
    /// Replaces sentinel sizes with the 64-bit values from the ZIP64 extended information block,
    /// leaving non-sentinel sizes unchanged.
    /// </summary>
    private static void ParseZip64ExtraField(ReadOnlySpan<byte> extraField, ref long uncompressedSize, ref long compressedSize)
    {
        int pos = 0;
        // Each extra block is a 2-byte header ID, a 2-byte data size, then that many data bytes.
        while (pos + 4 <= extraField.Length)
        {
            ushort headerId = BinaryPrimitives.ReadUInt16LittleEndian(extraField.Slice(pos, 2));
            ushort dataSize = BinaryPrimitives.ReadUInt16LittleEndian(extraField.Slice(pos + 2, 2));
            pos += 4;

            // A block whose declared data overruns the extra field ends the scan and leaves the
            // sizes as they were.
            if (pos + dataSize > extraField.Length)
            {
                break;
            }

            if (headerId == 0x0001) // ZIP64 Extended Information (0x0001)
            {
                int subPos = pos;
                // The block stores only the fields that were 0xFFFFFFFF, uncompressed size first,
                // so when only the compressed size is a sentinel its value is read from the block
                // start.
                if (uncompressedSize == 0xFFFFFFFF && subPos + 8 <= pos + dataSize)
                {
                    uncompressedSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(extraField.Slice(subPos, 8));
                    subPos += 8;
                }

                if (compressedSize == 0xFFFFFFFF && subPos + 8 <= pos + dataSize)
                {
                    compressedSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(extraField.Slice(subPos, 8));
                }
                // Only the first ZIP64 block is used; scanning stops even if more blocks follow.
                break;
            }
            pos += dataSize;
        }
    }

    /// <summary>
    /// Extracts standard ZIP archives safeguarded against Zip-Slip, absolute path escapes, and symlinks.
    /// Evaluates total bytes, count of items, and logical extraction ratios before writing files.
    /// </summary>
    public static async Task<string> ExtractZipSafelyAsync(
        string zipFilePath,
        string? destinationFolder = null,
        ArchiveExtractionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only or null paths throw before any directory is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(zipFilePath);

        var fullZipPath = Path.GetFullPath(zipFilePath);
        // Without a destination, output goes to a folder named after the archive beside it;
        // example: /dl/pack.zip extracts into /dl/pack.
        string targetRoot = string.IsNullOrWhiteSpace(destinationFolder)
            ? Path.Combine(Path.GetDirectoryName(fullZipPath)!, Path.GetFileNameWithoutExtension(fullZipPath))
            : destinationFolder;
        // Defaults used when the caller passes no options; the prompt formatter and confirmation
        // callback are both null, so any exceeded limit stops extraction.
        var opts = options ?? new ArchiveExtractionOptions(2000, 2147483648L, 100.0, true, null, null);

        var fullRoot = Path.GetFullPath(targetRoot);
        Directory.CreateDirectory(fullRoot);

        // The trailing separator keeps the containment check from accepting siblings; example:
        // root "/out" must not match "/output/x".
        string rootPrefix = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;

        // ZipFile and the stream copies below are synchronous, so the work runs on the thread
        // pool; the token cancels a pending start and is also checked per entry and per chunk.
        return await Task.Run(() =>
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(fullZipPath);

            // Enforce entry limits
            if (archive.Entries.Count > opts.MaxEntries)
            {
                // A caller formatter receives the violation type and its values; when it is absent
                // or returns null, the built-in bilingual prompt is used.
                var overridePrompt = opts.FormatOverridePrompt?.Invoke(
                    ZipLimitViolationType.EntryCountExceeded,
                    new object[] { archive.Entries.Count, opts.MaxEntries })
                    ?? $"عدد الملفات داخل الأرشيف ({archive.Entries.Count}) يتجاوز الحد المسموح به ({opts.MaxEntries}). هل ترغب في المتابعة على أية حال؟\n" +
                    $"Archive entry count ({archive.Entries.Count}) exceeds maximum limit ({opts.MaxEntries}). Do you wish to proceed anyway?";

                // Comparing with true also treats a missing callback as a refusal.
                if (opts.ConfirmLimitOverride?.Invoke(overridePrompt) != true)
                {
                    throw DownloadException.Create(
                        DownloadErrorCode.ZipExtractionCancelledLimits,
                        $"تم إيقاف فك الضغط: عدد الملفات داخل الأرشيف ({archive.Entries.Count}) يتجاوز الحد الأقصى المسموح ({opts.MaxEntries}).\n" +
                        $"Archive extraction stopped: entry count ({archive.Entries.Count}) exceeds maximum allowed ({opts.MaxEntries}).");
                }
            }

            // Enforce declared total uncompressed bytes
            long declaredTotalBytes = 0;
            // Ensures the size prompt is raised at most once, even though the sum keeps growing
            // after the user agrees.
            bool totalSizeOverrideShown = false;
            foreach (var entry in archive.Entries)
            {
                // Sums the declared uncompressed lengths from the central directory; negative
                // values count as zero. The sum, raised to at least 1 MB, is also the space
                // required by the disk check that follows.
                declaredTotalBytes += Math.Max(0, entry.Length);
                if (declaredTotalBytes > opts.MaxTotalUncompressedBytes && !totalSizeOverrideShown)
                {
                    // Integer division to whole MiB for the message; example: 3,221,225,472 bytes
                    // shows as 3072.
                    long limitMb = opts.MaxTotalUncompressedBytes / (1024 * 1024);
                    long actualMb = declaredTotalBytes / (1024 * 1024);

                    var overridePrompt = opts.FormatOverridePrompt?.Invoke(
                        ZipLimitViolationType.TotalSizeExceeded,
                        new object[] { actualMb, limitMb })
                        ?? $"الحجم الإجمالي بعد الفك يتجاوز الحد المسموح به ({limitMb} ميجابايت). هل ترغب في المتابعة على أية حال؟\n" +
                        $"Total uncompressed size exceeds limit ({limitMb} MB). Do you wish to proceed anyway?";

                    if (opts.ConfirmLimitOverride?.Invoke(overridePrompt) != true)
                    {
                        throw DownloadException.Create(
                            DownloadErrorCode.ZipExtractionCancelledLimits,
                            $"تم إيقاف فك الضغط: الحجم الإجمالي بعد الفك يتجاوز الحد الأقصى المسموح ({limitMb} ميجابايت).\n" +
                            $"Archive extraction stopped: total uncompressed size exceeds maximum limit ({opts.MaxTotalUncompressedBytes} bytes).");
                    }
                    totalSizeOverrideShown = true;
                }
            }

            // Guard target drive/partition headroom
            DiskSpaceValidator.EnsureSufficientDiskSpace(
                fullRoot,
                Math.Max(declaredTotalBytes, 1024 * 1024), // at least 1 MB
                DiskSpaceValidator.DefaultSafetyMarginBytes);

            int extractedCount = 0;
            long writtenBytes = 0;
            // One 80 KB buffer is shared by every entry's copy loop and sets the FileStream buffer
            // size.
            var buffer = new byte[81920];

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Entries recognized as symbolic links are skipped before any path work, so no
                // link or file is created for them.
                if (IsSymbolicLinkEntry(entry))
                {
                    continue; // Completely skip symlinks
                }

                // Both separator styles are normalized so a name written on either platform splits
                // the same way.
                string rawPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                
                // Remove leading separators
                while (rawPath.StartsWith(Path.DirectorySeparatorChar))
                {
                    // Absolute names lose their leading separators and are placed under the root;
                    // example: "/etc/x" becomes "etc/x".
                    rawPath = rawPath[1..];
                }

                // An entry that was only separators, such as "/", has nothing left to extract.
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                    continue;
                }

                // Enforce Zip-Slip path containment structural rules
                var parts = rawPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                // A "." or ".." segment anywhere aborts the whole extraction instead of skipping
                // the entry; empty segments from "a//b" were already dropped by the split.
                if (parts.Any(s => s == "." || s == ".."))
                {
                    throw DownloadException.Create(
                        DownloadErrorCode.ZipExtractionPathTraversal,
                        $"Blocked Zip-Slip path traversal attempt for entry: '{entry.FullName}'.");
                }

                // Each segment is sanitized separately, with "item" as the fallback name and 200
                // as the length argument, before the parts are rejoined with the platform
                // separator.
                string sanitizedRel = Path.Combine(parts.Select(seg => SecurityValidator.SanitizeFileName(seg, "item", 200)).ToArray());
                // GetFullPath resolves the combined path, so the following prefix test compares
                // the final location.
                var targetPath = Path.GetFullPath(Path.Combine(fullRoot, sanitizedRel));

                // Double-check containment relative to validated destination root
                if (!targetPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw DownloadException.Create(
                        DownloadErrorCode.ZipExtractionPathTraversal,
                        $"Blocked Zip-Slip path traversal attempt for entry: '{entry.FullName}'.");
                }

                // Directory entries are recognized by an empty Name or a trailing separator; they
                // are created after the containment check, so they are bounded by the root as
                // well.
                if (string.IsNullOrEmpty(entry.Name) || entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    // Directory Entry
                    Directory.CreateDirectory(targetPath);
                    continue;
                }

                // Files Entry
                if (entry.Length > 65536 && entry.CompressedLength > 0)
                {
                    // The upfront check only applies to entries over 64 KiB with a nonzero
                    // compressed size, so small compressible files and division by zero are
                    // avoided. Example: 10,000,000 bytes from 50,000 compressed gives a ratio of
                    // 200.
                    double ratio = (double)entry.Length / entry.CompressedLength;
                    if (ratio > opts.MaxCompressionRatio)
                    {
                        var overridePrompt = opts.FormatOverridePrompt?.Invoke(
                            ZipLimitViolationType.CompressionRatioExceeded,
                            new object[] { ratio, entry.Name, opts.MaxCompressionRatio })
                            ?? $"نسبة ضغط الملف «{entry.Name}» ({ratio:F1}x) تتجاوز الحد المسموح به ({opts.MaxCompressionRatio:F0}x). هل ترغب في المتابعة على أية حال؟\n" +
                            $"Compression ratio ({ratio:F1}x) for '{entry.Name}' exceeds limit ({opts.MaxCompressionRatio:F0}x). Do you wish to proceed anyway?";

                        // Declining stops the whole extraction; agreeing lets this entry proceed
                        // to the live checks during copying.
                        if (opts.ConfirmLimitOverride?.Invoke(overridePrompt) != true)
                        {
                            throw DownloadException.Create(
                                DownloadErrorCode.ZipExtractionRatioExceeded,
                                $"تم إيقاف فك الضغط: نسبة ضغط الملف «{entry.Name}» ({ratio:F1}x) تتجاوز الحد الآمن ({opts.MaxCompressionRatio:F0}x).\n" +
                                $"Archive extraction stopped: compression ratio ({ratio:F1}x) for '{entry.Name}' exceeds maximum limit ({opts.MaxCompressionRatio:F0}x).");
                        }
                    }
                }

                // The parent folder is created because file entries can appear without preceding
                // directory entries.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                // The path is adjusted to avoid existing files, and FileMode.CreateNew then fails
                // rather than overwrite if a file still appears at that path.
                var uniqueTargetPath = SecurityValidator.GetUniqueNonCollidingPath(targetPath);

                // Per-entry byte count for the live ratio check, kept apart from the archive-wide
                // writtenBytes.
                long entryWritten = 0;

                try
                {
                    using var entryStream = entry.Open();
                    using var fileWriteStream = new FileStream(
                        uniqueTargetPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: buffer.Length);

                    int read;
                    // Reads until the entry stream returns 0; each chunk passes the checks below
                    // before being written.
                    while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        entryWritten += read;
                        writtenBytes += read;

                        // Counts bytes actually produced, so an entry whose declared Length
                        // understates its content is still bounded by the total limit.
                        if (writtenBytes > opts.MaxTotalUncompressedBytes)
                        {
                            throw new InvalidOperationException(
                                $"تم إيقاف فك الضغط: الحجم الفعلي المفكوك تجاوز الحد الأقصى المسموح ({opts.MaxTotalUncompressedBytes / (1024 * 1024)} ميجابايت).\n" +
                                $"Archive extraction stopped: actual extracted bytes exceeded limit ({opts.MaxTotalUncompressedBytes} bytes).");
                        }

                        // Real-time compression ratio check to tame zip-bomb mid-extraction
                        if (entryWritten > 65536 && entry.CompressedLength > 0)
                        {
                            // The live ratio uses bytes produced so far; example: 6,000,000 bytes
                            // from a 50,000-byte compressed entry is 120, which exceeds a limit of
                            // 100.
                            if ((double)entryWritten / entry.CompressedLength > opts.MaxCompressionRatio)
                            {
                                throw new InvalidOperationException(
                                    $"تم إيقاف فك الضغط: نسبة ضغط الملف «{entry.Name}» تجاوزت الحد الآمن ({opts.MaxCompressionRatio:F0}x).\n" +
                                    $"Archive extraction stopped: live compression ratio for '{entry.Name}' exceeded limit ({opts.MaxCompressionRatio:F0}x).");
                            }
                        }

                        // The write happens only after both checks pass, so the chunk that breaks
                        // a limit never reaches the disk.
                        fileWriteStream.Write(buffer, 0, read);
                    }
                }
                catch
                {
                    // Any failure, including cancellation and the limit exceptions, removes the
                    // partial file; a failed delete is ignored so the original exception is
                    // rethrown.
                    try { if (File.Exists(uniqueTargetPath)) File.Delete(uniqueTargetPath); } catch { /* best effort */ }
                    throw;
                }

                // Runs once per extracted file after the file is closed, passing the archive path
                // as the source and the option that controls propagation.
                MarkOfTheWebService.TryPropagateMarkOfTheWeb(
                    fullZipPath,
                    uniqueTargetPath,
                    opts.PropagateMarkOfTheWeb);

                extractedCount++;
            }

            // Returns the absolute root, even when the caller passed a relative destination.
            return fullRoot;
        }, cancellationToken);
    }

    /// <summary>
    /// Unix archivers keep st_mode in the upper 16 bits of the external attributes; masking with
    /// 0xF000 keeps the file-type bits, and 0xA000 is the symbolic-link type.
    /// </summary>
    private static bool IsSymbolicLinkEntry(System.IO.Compression.ZipArchiveEntry entry)
    {
        // Unix symlink mode check
        var unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
        if (unixMode == 0xA000)
        {
            return true;
        }

        // DOS reparse point check
        var dosFlags = entry.ExternalAttributes & 0xFFFF;
        // The low 16 bits hold DOS/Windows attributes, where 0x0400 is the reparse-point flag used
        // for links.
        return (dosFlags & 0x0400) != 0;
    }

    /// <summary>
    /// Scans backward from the last position where a 22-byte record could fit, so the match closest
    /// to the end is returned; buffers under 22 bytes yield -1 without reading.
    /// </summary>
    private static int FindEndOfCentralDirectory(ReadOnlySpan<byte> buffer)
    {
        // EOCD record signature 0x06054b50 requires 22 bytes minimum. Search backward.
        for (int i = buffer.Length - 22; i >= 0; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(i, 4)) == EocdSignature)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Caller headers such as cookies or authorization are added without validation;
    /// TryAddWithoutValidation returns false for names the request headers refuse, and those
    /// headers are dropped.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage request, IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is null)
        {
            return;
        }

        foreach (var header in headers)
        {
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    /// <summary>
    /// A caller-supplied HttpClient is left open for the caller to dispose.
    /// </summary>
    public void Dispose()
    {
        if (_disposeClient)
        {
            _httpClient.Dispose();
        }
    }
}
