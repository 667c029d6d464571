/*
 * Gives any exception a user-facing message by delegating to ExceptionTranslator.
 */
using LanmeTro.Downloader.App.Helpers;

namespace LanmeTro.Downloader.App.Services;

public static class ExceptionLocalizationExtensions
{
    public static string ToUserMessage(this Exception ex) => ExceptionTranslator.GetUserFriendlyMessage(ex);
}
