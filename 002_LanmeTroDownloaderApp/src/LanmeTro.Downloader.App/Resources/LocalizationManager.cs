using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace LanmeTro.Downloader.App.Resources;

/// <summary>
/// The UI texts in English and Arabic. <c>Instance["Key"]</c> gives the text in the current
/// language (the key itself when none is known); changing the language raises
/// <see cref="Language"/>, <see cref="FlowDirection"/> and the indexer ("Item[]").
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    public static LocalizationManager Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>"en" or "ar".</summary>
    public string Language { get; private set; } = "en";

    public FlowDirection FlowDirection => Language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public string this[string key] =>
        key is not null && Texts.TryGetValue(key, out var text) ? (Language == "ar" ? text.Ar : text.En) : key ?? "";

    public void SetLanguage(string? language)
    {
        var value = string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase) ? "ar" : "en";
        // Core picks the Arabic or English policy messages from the UI culture.
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(value);
        if (value == Language) return;
        Language = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    private static readonly Dictionary<string, (string En, string Ar)> Texts = new(StringComparer.Ordinal)
    {
        ["AppTitle"] = ("LanmeTro Downloader", "LanmeTro Downloader"),
        ["Ready"] = ("Ready", "جاهز"),
        ["Yes"] = ("Yes", "نعم"),
        ["No"] = ("No", "لا"),
        ["Unknown"] = ("Unknown", "غير معروف"),
        ["Info"] = ("Info", "معلومات"),
        ["ItemCount"] = ("{0} download(s)", "{0} تحميل"),

        // Download states
        ["Queued"] = ("Queued", "في الانتظار"),
        ["Preparing"] = ("Preparing", "جارٍ التحضير"),
        ["Connecting"] = ("Connecting…", "جارٍ الاتصال…"),
        ["Downloading"] = ("Downloading", "جارٍ التنزيل"),
        ["ReceivingData"] = ("Receiving data…", "جارٍ استقبال البيانات…"),
        ["Assembling"] = ("Assembling the file…", "جارٍ تجميع الملف…"),
        ["Paused"] = ("Paused", "متوقف مؤقتاً"),
        ["Completed"] = ("Completed", "مكتمل"),
        ["Cancelled"] = ("Cancelled", "ملغى"),
        ["Error"] = ("Error", "خطأ"),
        ["Pause"] = ("Pause", "إيقاف مؤقت"),
        ["Resume"] = ("Resume", "استئناف"),
        ["ResumeCapability"] = ("Resume capability", "إمكانية الاستئناف"),
        ["ShowDetails"] = ("Show details >>", "إظهار التفاصيل >>"),
        ["HideDetails"] = ("<< Hide details", "<< إخفاء التفاصيل"),
        ["SegmentNumber"] = ("Segment", "الجزء"),
        ["StartPositions"] = ("Start position", "موضع البداية"),
        ["Downloaded"] = ("Downloaded", "تم تنزيله"),

        // Category tree
        ["AllDownloads"] = ("All downloads", "كل التحميلات"),
        ["Unfinished"] = ("Unfinished", "غير المكتملة"),
        ["Finished"] = ("Finished", "المكتملة"),
        ["GrabberProjects"] = ("Grabber projects", "مشاريع الالتقاط"),
        ["Queues"] = ("Queues", "قوائم الانتظار"),
        ["MainQueue"] = ("Main queue", "قائمة الانتظار الرئيسية"),
        ["Synchronization"] = ("Synchronization", "المزامنة"),

        // Dialog titles
        ["AddTorrentOrMagnet"] = ("Add a torrent file", "إضافة ملف تورنت"),
        ["MagnetizeTorrentFile"] = ("Make a magnet link from a torrent file", "إنشاء رابط مغناطيسي من ملف تورنت"),
        ["PickFolder"] = ("Choose a folder", "اختر مجلداً"),
        ["ChangeLocation"] = ("Change the save location", "تغيير مكان الحفظ"),
        ["Import"] = ("Import downloads", "استيراد التحميلات"),
        ["Export"] = ("Export downloads", "تصدير التحميلات"),
        ["ExportDiagnosticReport"] = ("Export a diagnostic report", "تصدير تقرير تشخيصي"),
        ["VerifyChecksumFile"] = ("Verify a checksum file", "التحقق من ملف بصمات"),
        ["VaultMasterPasswordTitle"] = ("Credential vault", "خزنة بيانات الدخول"),
        ["VaultMasterPasswordPrompt"] = ("Enter the master password of the credential vault kept with this portable copy.", "أدخل كلمة المرور الرئيسية لخزنة بيانات الدخول المحفوظة مع هذه النسخة المحمولة."),
        ["VaultMasterPasswordRequired"] = ("Enter the master password.", "أدخل كلمة المرور الرئيسية."),
        ["InvalidVaultPassword"] = ("The master password is not correct.", "كلمة المرور الرئيسية غير صحيحة."),

        // Messages
        ["SelectDownload"] = ("Select a download first.", "اختر تحميلاً أولاً."),
        ["ConfirmDelete"] = ("Remove the selected download from the list?", "هل تريد إزالة التحميل المحدد من القائمة؟"),
        ["NoData"] = ("There are no downloads to export.", "لا توجد تحميلات للتصدير."),
        ["NotATorrentItem"] = ("The selected download is not a torrent.", "التحميل المحدد ليس تورنت."),
        ["AddressUpdated"] = ("The download address was updated.", "تم تحديث عنوان التحميل."),
        ["LocationUpdatedSuccess"] = ("The file will be saved to:\n{0}", "سيُحفظ الملف في:\n{0}"),
        ["MagnetCopiedSuccess"] = ("The magnet link was copied to the clipboard:\n{0}", "تم نسخ الرابط المغناطيسي إلى الحافظة:\n{0}"),
        ["MagnetizeStartPrompt"] = ("The magnet link was copied to the clipboard:\n{0}\n\nDownload it now?", "تم نسخ الرابط المغناطيسي إلى الحافظة:\n{0}\n\nهل تريد تنزيله الآن؟"),
        ["FileNotFoundOnDisk"] = ("The file was not found on disk:\n{0}", "لم يُعثر على الملف على القرص:\n{0}"),
        ["ComputingSecurityChecksums"] = ("Computing the file checksums…", "جارٍ حساب بصمات الملف…"),
        ["VerifyingChecksumManifest"] = ("Verifying the checksum file…", "جارٍ التحقق من ملف البصمات…"),
        ["DuplicateDownloadPrompt"] = ("This file was downloaded before:\n{0}\n\nDownload it again? (No opens the existing file.)", "تم تنزيل هذا الملف من قبل:\n{0}\n\nهل تريد تنزيله مرة أخرى؟ (لا: يفتح الملف الموجود)"),
        ["ExecutableLaunchWarningMessage"] = ("\"{0}\" is a program or a script. Open it only if you trust where it came from. Open it now?", "«{0}» برنامج أو نص برمجي. لا تفتحه إلا إذا كنت تثق بمصدره. هل تريد فتحه الآن؟"),
        ["BatchLinksSkippedPolicy"] = ("{0} link(s) were skipped by the download policy.", "تم تخطي {0} رابط بسبب سياسة التحميل."),
        ["BackupExportSuccess"] = ("The backup was saved to:\n{0}", "تم حفظ النسخة الاحتياطية في:\n{0}"),
        ["BackupRestoreSuccess"] = ("The backup was restored; {0} new download(s) were added.", "تمت استعادة النسخة الاحتياطية وأُضيف {0} تحميل جديد."),
        ["DiagnosticReportExportSuccess"] = ("The diagnostic report was saved to:\n{0}", "تم حفظ التقرير التشخيصي في:\n{0}"),
        ["NoOrphanedTempFilesFound"] = ("No leftover temporary files were found.", "لم يُعثر على ملفات مؤقتة متروكة."),
        ["ConfirmCleanOrphanedTemp"] = ("{0} leftover temporary item(s) use {1}. Delete them?", "توجد {0} ملفات مؤقتة متروكة تشغل {1}. هل تريد حذفها؟"),
        ["OrphanedTempCleanedSummary"] = ("{0} leftover temporary item(s) deleted, {1} freed.", "تم حذف {0} ملفات مؤقتة متروكة وتحرير {1}."),
        ["PowerActionCancelled"] = ("The power action was cancelled.", "تم إلغاء إجراء الطاقة."),
        ["InsufficientDiskSpaceWarning"] = ("Not enough disk space for \"{0}\": {1} needed, {2} free.", "لا توجد مساحة كافية على القرص لـ «{0}»: المطلوب {1} والمتاح {2}."),
        ["InsufficientDiskSpaceQueueWarning"] = ("Not enough disk space to start the queue \"{0}\": {1} needed, {2} free.", "لا توجد مساحة كافية على القرص لبدء قائمة الانتظار «{0}»: المطلوب {1} والمتاح {2}."),
        ["LowBatteryWarningPrompt"] = ("The battery is at {0}%, below {1}%. Start the download anyway?", "البطارية عند {0}% وهي أقل من {1}%. هل تريد بدء التحميل رغم ذلك؟"),
        ["MeteredNetworkWarningPrompt"] = ("The connection \"{0}\" looks metered or like a mobile hotspot. Download \"{1}\" anyway?", "يبدو أن الاتصال «{0}» محدود البيانات أو نقطة اتصال جوال. هل تريد تنزيل «{1}» رغم ذلك؟"),

        // ZIP extraction
        ["ZipExtractionSuccess"] = ("Extracted from the ZIP archive.", "تم استخراج محتويات أرشيف ZIP."),
        ["ZipExtracted"] = ("ZIP extracted", "تم فك ZIP"),
        ["ZipExtractionCancelled"] = ("ZIP extraction was cancelled.", "تم إلغاء فك أرشيف ZIP."),
        ["ZipExtractionCancelledLimits"] = ("ZIP extraction was stopped: the archive goes past the safety limits.", "تم إيقاف فك أرشيف ZIP: الأرشيف يتجاوز حدود الأمان."),
        ["ZipExtractionFailed"] = ("ZIP extraction failed: {0}", "فشل فك أرشيف ZIP: {0}"),
        ["ZipPrompt_Line1"] = ("This archive goes past a safety limit for automatic extraction.", "هذا الأرشيف يتجاوز أحد حدود الأمان للفك التلقائي."),
        ["ZipPrompt_Line2"] = ("Very large or very highly compressed archives can fill the disk (\"zip bombs\").", "الأرشيفات الضخمة جداً أو شديدة الضغط قد تملأ القرص («قنابل ZIP»)."),
        ["ZipPrompt_Line3"] = ("Extract it only if you trust its source.", "لا تفكه إلا إذا كنت تثق بمصدره."),
        ["ZipPrompt_Line4"] = ("Extract it anyway?", "هل تريد فكه رغم ذلك؟"),
        ["ZipPrompt_EntryCountExceeded"] = ("The archive holds {0} entries; the limit is {1}.", "يحتوي الأرشيف على {0} عنصر والحد المسموح {1}."),
        ["ZipPrompt_TotalSizeExceeded"] = ("The archive unpacks to {0} MB; the limit is {1} MB.", "حجم الأرشيف بعد الفك {0} ميجابايت والحد المسموح {1} ميجابايت."),
        ["ZipPrompt_CompressionRatioExceeded"] = ("\"{1}\" is compressed {0:F1}x; the limit is {2:F0}x.", "نسبة ضغط «{1}» هي {0:F1}x والحد المسموح {2:F0}x."),

        // Scheduler
        ["SchedulerOneTime"] = ("Once", "مرة واحدة"),
        ["SchedulerDaily"] = ("Daily", "يومياً"),
        ["SchedulerActionNone"] = ("Do nothing", "لا شيء"),
        ["SchedulerActionExit"] = ("Exit the program", "إغلاق البرنامج"),
        ["SchedulerActionShutdown"] = ("Shut down the computer", "إيقاف تشغيل الكمبيوتر"),
        ["SchedulerActionSleep"] = ("Put the computer to sleep", "وضع السكون"),
        ["SchedulerActionHibernate"] = ("Hibernate the computer", "وضع الإسبات"),
        ["SchedulerMonday"] = ("Monday", "الاثنين"),
        ["SchedulerTuesday"] = ("Tuesday", "الثلاثاء"),
        ["SchedulerWednesday"] = ("Wednesday", "الأربعاء"),
        ["SchedulerThursday"] = ("Thursday", "الخميس"),
        ["SchedulerFriday"] = ("Friday", "الجمعة"),
        ["SchedulerSaturday"] = ("Saturday", "السبت"),
        ["SchedulerSunday"] = ("Sunday", "الأحد"),
        ["SchedulerConcurrencyRange"] = ("Simultaneous downloads must be between 1 and 32.", "يجب أن يكون عدد التحميلات المتزامنة بين 1 و32."),
        ["SchedulerTimeFormat"] = ("Enter the times as HH:mm, for example 09:00.", "أدخل الأوقات بالصيغة HH:mm، مثل 09:00."),
        ["SchedulerValuesRange"] = ("Repeat every 1 to 24 hours, with 0 to 99 retries.", "التكرار كل 1 إلى 24 ساعة، وعدد المحاولات من 0 إلى 99."),
        ["SchedulerChooseDays"] = ("Choose at least one day.", "اختر يوماً واحداً على الأقل."),
        ["SchedulerSaved"] = ("The schedule was saved.", "تم حفظ الجدول."),

        // Errors shown through ExceptionTranslator
        ["ErrorInvalidUrl"] = ("The address is not a valid HTTP or HTTPS link.", "العنوان ليس رابط HTTP أو HTTPS صالحاً."),
        ["ErrorUnsupportedProtocol"] = ("This kind of link is not supported.", "هذا النوع من الروابط غير مدعوم."),
        ["ErrorPolicyBlocked"] = ("This address is blocked by the download policy.", "هذا العنوان محظور بموجب سياسة التحميل."),
        ["ErrorPolicyAlternative"] = ("Official source: {0}", "المصدر الرسمي: {0}"),
        ["ErrorInsufficientDiskSpace"] = ("There is not enough free disk space.", "لا توجد مساحة كافية على القرص."),
        ["ErrorZipPathTraversal"] = ("The archive tries to write outside its folder and was not extracted.", "يحاول الأرشيف الكتابة خارج مجلده ولم يُفك."),
        ["ErrorTransferIntegrity"] = ("The server sent data that does not fit the file: {0}", "أرسل الخادم بيانات لا تطابق الملف: {0}"),
        ["ErrorNetwork"] = ("The server could not be reached: {0}", "تعذر الوصول إلى الخادم: {0}"),
        ["ErrorAccessDenied"] = ("Access was denied: {0}", "تم رفض الوصول: {0}"),
        ["ErrorFile"] = ("A file could not be read or written: {0}", "تعذرت قراءة ملف أو كتابته: {0}"),
    };
}
