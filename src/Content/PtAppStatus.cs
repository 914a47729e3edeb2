/*
 * The outcomes of PtAppManifest.Check. The first three accept the list and differ only in how the
 * running build compares with appBuild and minBuild; the others reject it, and PtAppCheck then
 * carries no manifest.
 */
namespace FenvaDex.ClientKit.Content
{
    /// <summary>Kết quả xét danh sách ứng dụng.</summary>
    public enum PtAppStatus
    {
        /// <summary>Bản đang chạy không thấp hơn appBuild.</summary>
        UpToDate,
        /// <summary>Có bản mới, chưa bắt buộc.</summary>
        UpdateAvailable,
        /// <summary>Bản đang chạy thấp hơn minBuild.</summary>
        UpdateRequired,
        /// <summary>Danh sách rỗng, JSON hỏng hoặc trường sai.</summary>
        BadFormat,
        /// <summary>Tệp chữ ký không đọc được hoặc không khớp khoá tin cậy nào.</summary>
        BadSignature,
        /// <summary>formatVersion mới hơn kit đọc được.</summary>
        Unsupported,
        /// <summary>Danh sách của nền tảng khác.</summary>
        WrongPlatform
    }

    /// <summary>Nền tảng của danh sách ứng dụng; tên của nó ở <see cref="PtAppLayout.PlatformName"/>.</summary>
    public enum PtAppPlatform
    {
        Windows,
        Android,
        Ios
    }
}
