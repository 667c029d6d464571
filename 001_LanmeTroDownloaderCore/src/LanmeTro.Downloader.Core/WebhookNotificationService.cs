// <summary>
// سرویس ارسال/تریگر خودکار وب‌هوک n8n پس از تکمیل موفق هر دانلود.
// </summary>

using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// پکت داده‌ای حاوی تمام جزئیات فنی یک فایل دانلودشده موفق.
/// </summary>
/// <param name="EventType">نوع رویداد (مثلاً Completion).</param>
/// <param name="Application">نام کاربردی برنامه.</param>
/// <param name="Version">نسخه برنامه.</param>
/// <param name="FileName">نام نهایی فایل روی دیسک.</param>
/// <param name="SavePath">مسیر کامل استقرار فایل.</param>
/// <param name="SizeBytes">حجم نهایی فایل بر حسب بایت.</param>
/// <param name="Category">دسته‌بندی (Category) دانلود.</param>
/// <param name="Sha256Hex">هش SHA-256 فایل.</param>
/// <param name="CompletedAtUtc">زمان پایان دانلود بر حسب UTC.</param>
/// <param name="SourceUrl">آدرس مبدأ دانلود.</param>
/// <param name="SizeText">حجم فایل به صورت خوانا (مثلاً 1.5 MB).</param>
public sealed record WebhookCompletionPayload(
    string EventType,
    string Application,
    string Version,
    string FileName,
    string SavePath,
    long SizeBytes,
    string Category,
    string? Sha256Hex,
    DateTimeOffset CompletedAtUtc,
    string? SourceUrl = null,
    string? SizeText = null);

/// <summary>
/// سرویس ارسال و تریگر هوشمند وب‌هوک n8n.
/// </summary>
public static class WebhookNotificationService
{
    // کلاینت مشترک با مهلت زمانی ۱۰ ثانیه.
    private static readonly HttpClient SharedClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// ارسال وب‌هوک تکمیل دانلود به صورت کاملاً ایمن و با فرمت JSON به سمت n8n (یا سرور مورد نظر).
    /// </summary>
    /// <param name="webhookUrl">آدرس امن HTTP/HTTPS وب‌هوک.</param>
    /// <param name="payload">داده‌ها و جزئیات فایل دانلودشده موفق.</param>
    /// <param name="customClient">کلاینت HTTP اختصاصی (اختیاری).</param>
    /// <param name="cancellationToken">توکن لغو عملیات ارسال/نشست.</param>
    /// <returns>آیا ارسال موفقیت آمیز (کدهای 2xx) بود؟</returns>
    public static async Task<bool> SendCompletionWebhookAsync(
        string webhookUrl,
        WebhookCompletionPayload payload,
        HttpClient? customClient = null,
        CancellationToken cancellationToken = default)
    {
        if (!SecurityValidator.IsSafeHttpUri(webhookUrl, out Uri? safeUri))
        {
            return false;
        }

        HttpClient client = customClient ?? SharedClient;

        string jsonString = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });
        using var content = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

        try
        {
            using var response = await client.PostAsync(safeUri, content, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return false;
        }
    }
}
