/*
 * Validates a signed ptm-app update list and decides what the running build should do. Check first
 * parses the signature file and tries the trusted keys in order until one verifies the raw JSON
 * bytes; only then does it call Parse. Parse reads the same bytes in three passes: format and
 * formatVersion first, then the shared header fields, then only the block named after the
 * platform. Each pass throws PtAppFormatException on bad input. Check turns that exception, or a
 * platform mismatch, into a PtAppCheck status, then compares appBuild and minBuild with the
 * running build. PtAppLayout derives the storage paths for lists, their signatures and hash-named
 * files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FenvaDex.ClientKit.Data;

namespace FenvaDex.ClientKit.Content
{
    /// <summary>Một tệp của danh sách ứng dụng.</summary>
    public sealed class PtAppFile
    {
        /// <summary>
        /// The constructor is internal; here every instance comes from ReadFile, which has already
        /// checked the name, the byte range and the hash, and lowercased the hash.
        /// </summary>
        internal PtAppFile(string path, long bytes, string sha256) { Path = path; Bytes = bytes; Sha256 = sha256; }

        /// <summary>Đường dẫn tương đối (windows.files) hoặc tên tệp (installer); rỗng với apk.</summary>
        public string Path { get; }

        public long Bytes { get; }

        /// <summary>Tóm tắt SHA-256 chữ thường, 64 ký tự.</summary>
        public string Sha256 { get; }

        public override string ToString()
        {
            // Shows at most the first 12 hash characters; Math.Min keeps Substring in range, so a
            // 64-character hash shows 12.
            return string.Format("{0} ({1} B, {2})", Path, Bytes, Sha256.Substring(0, Math.Min(12, Sha256.Length)));
        }
    }

    /// <summary>Kết quả xét một danh sách đã trải qua chữ ký.</summary>
    public sealed class PtAppCheck
    {
        /// <summary>
        /// Check builds every instance. keyIndex is -1 only for signature failures; it keeps the
        /// first verifying key's index even when the list is later rejected for format or platform.
        /// </summary>
        internal PtAppCheck(PtAppStatus status, PtAppManifest manifest, int keyIndex, string detail)
        {
            Status = status;
            Manifest = manifest;
            KeyIndex = keyIndex;
            Detail = detail;
        }

        public PtAppStatus Status { get; }

        /// <summary>Nội dung danh sách; <b>null nếu chữ ký không qua, không đọc được hoặc sai nền tảng</b>.</summary>
        public PtAppManifest Manifest { get; }

        /// <summary>Chỉ mục khoá trong danh sách đã truyền vào khi kiểm tra; -1 nếu chữ ký không qua.</summary>
        public int KeyIndex { get; }

        /// <summary>Chi tiết kết quả.</summary>
        public string Detail { get; }

        /// <summary>Danh sách dùng được: đã mới nhất, hoặc có bản mới.</summary>
        public bool Accepted { get { return Status == PtAppStatus.UpToDate || Status == PtAppStatus.UpdateAvailable || Status == PtAppStatus.UpdateRequired; } }

        /// <summary>Bắt buộc cập nhật.</summary>
        public bool MustUpdate { get { return Status == PtAppStatus.UpdateRequired; } }

        /// <summary>Có bản mới để cập nhật.</summary>
        public bool CanUpdate { get { return Status == PtAppStatus.UpdateAvailable || Status == PtAppStatus.UpdateRequired; } }

        public override string ToString()
        {
            // Detail is read for Length, so it must not be null; every Check path passes a string,
            // and UpToDate passes an empty one so no dash suffix appears.
            return string.Format("{0}{1}{2}", Status,
                Manifest != null ? " bản " + Manifest.AppBuild.ToString(CultureInfo.InvariantCulture) + " (" + Manifest.Version + ")" : "",
                Detail.Length > 0 ? " — " + Detail : "");
        }
    }

    /// <summary>
    /// Danh sách ứng dụng <c>ptm-app</c> v1.
    ///
    /// <c>windows.exe</c> và mọi <c>files[].path</c> đều là đường dẫn tương đối, tối đa 200 ký tự, phân cách bằng <c>/</c>, không có đoạn
    /// rỗng, <c>.</c>/<c>..</c>, không dùng ký tự Windows cấm (<c>\ : * ? " &lt; &gt; |</c> và ký tự điều khiển),
    /// đoạn không kết thúc bằng dấu chấm/khoảng trắng, không phải tên thiết bị Windows (<c>CON</c>, <c>PRN</c>, <c>AUX</c>, <c>NUL</c>, <c>CONIN$</c>,
    /// <c>CONOUT$</c>, <c>COM0</c>–<c>COM9</c>, <c>LPT0</c>–<c>LPT9</c> và chữ số mũ ¹²³), đoạn đầu không phải
    /// <c>OnlineContent</c>/<c>PakData</c>/<c>AppUpdate</c>, cả đường dẫn không phải <c>Uninstall.exe</c>/<c>install-info.ini</c>; không hai đường dẫn nào trùng
    /// (không phân biệt hoa thường), không đường dẫn nào là thư mục cấp trên đường dẫn khác, và <c>windows.exe</c> phải là một trong <c>files</c>.
    /// Tóm tắt SHA-256 là 64 ký tự hex.</summary>
    public sealed class PtAppManifest
    {
        /// <summary>
        /// Compared ordinally with the format field, so case and spacing must match exactly.
        /// </summary>
        public const string FormatName = "ptm-app";

        /// <summary>
        /// A formatVersion above this makes Parse throw with Unsupported set, which Check reports
        /// as Unsupported rather than BadFormat. That separates a newer list from a broken one.
        /// </summary>
        public const int MaxFormatVersion = 1;

        /// <summary>
        /// appBuild must be 1 through this value, and minBuild 0 through appBuild.
        /// </summary>
        public const int MaxAppBuild = 2000000000;
        /// <summary>
        /// Version and notes lengths are counted in UTF-16 chars; their content is not checked.
        /// </summary>
        public const int MaxVersionLength = 32;
        public const int MaxNotesLength = 2000;
        /// <summary>
        /// Applies to the whole URL of every link and of ios.url, through TryHttpsHost.
        /// </summary>
        public const int MaxLinkLength = 300;
        /// <summary>
        /// Applies to whole relative paths, separators included, and to single installer names.
        /// </summary>
        public const int MaxPathLength = 200;
        public const int MaxFiles = 5000;
        /// <summary>
        /// ReadFile accepts bytes from 0 through this value; a negative or larger value throws.
        /// </summary>
        public const long MaxFileBytes = 4294967295L;

        /// <summary>Khoá của các liên kết sản phẩm.</summary>
        public const string LinkHome = "home";
        public const string LinkRegister = "register";
        public const string LinkChangePassword = "changePassword";
        public const string LinkSupport = "support";
        public const string LinkDownload = "download";

        // Tên dành riêng của bản cài ở gốc thư mục.
        public const string ReservedContentDir = "OnlineContent";
        /// <summary>
        /// These three directory names are matched only against the first segment, ignoring case:
        /// pakdata/x.bin is rejected, but data/PakData/x.bin passes.
        /// </summary>
        public const string ReservedPakDir = "PakData";
        public const string ReservedUpdateDir = "AppUpdate";
        /// <summary>
        /// These two names are matched against the whole path, so only a copy at the root is
        /// blocked; a/Uninstall.exe passes.
        /// </summary>
        public const string ReservedUninstaller = "Uninstall.exe";
        public const string ReservedInstallInfo = "install-info.ini";

        /// <summary>
        /// ReadFile uses the kind to choose the key. KindPath reads "path" and checks it with
        /// IsSafeAppPath. KindName reads "name" and checks it with IsSafeFileName. KindBare reads
        /// no name and stores an empty Path; the APK uses this kind.
        /// </summary>
        const int KindPath = 0;
        const int KindName = 1;
        const int KindBare = 2;

        /// <summary>
        /// ReadLinks accepts only these five keys, compared case-sensitively; any other key under
        /// links is skipped rather than rejected.
        /// </summary>
        static readonly string[] KnownLinks = { LinkHome, LinkRegister, LinkChangePassword, LinkSupport, LinkDownload };

        /// <summary>
        /// Filled only by ReadLinks. A repeated known key throws before Add is reached.
        /// </summary>
        readonly Dictionary<string, string> _links = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Liên kết của ứng dụng theo khoá (home, register, changePassword, support, download); chỉ chứa các khoá danh sách có khai.</summary>
        public IReadOnlyDictionary<string, string> Links { get { return _links; } }

        /// <summary>
        /// Kept in JSON order. ReadWindows appends to it and then checks the whole list; Changed
        /// and StaleWindowsFiles read it afterwards. It stays empty for Android and iOS lists.
        /// </summary>
        readonly List<PtAppFile> _windowsFiles = new List<PtAppFile>();

        /// <summary>
        /// Instances come only from Parse, which returns one only after every check has passed.
        /// </summary>
        private PtAppManifest() { }

        public string Format { get; private set; } = "";
        public int FormatVersion { get; private set; }
        public PtAppPlatform Platform { get; private set; }
        public int AppBuild { get; private set; }
        public string Version { get; private set; } = "";
        /// <summary>
        /// Stored as given; null becomes empty, and no date format is checked.
        /// </summary>
        public string CreatedUtc { get; private set; } = "";
        /// <summary>
        /// Parse keeps this between 0 and AppBuild; Check forces an update only when the running
        /// build is below it.
        /// </summary>
        public int MinBuild { get; private set; }
        public string Notes { get; private set; } = "";

        /// <summary>Tệp chạy chính, nằm trong <see cref="WindowsFiles"/>. Chỉ trên Windows, ngược lại rỗng.</summary>
        public string WindowsExe { get; private set; } = "";

        public IReadOnlyList<PtAppFile> WindowsFiles { get { return _windowsFiles; } }

        /// <summary>Trình cài Windows, null nếu danh sách không khai.</summary>
        public PtAppFile WindowsInstaller { get; private set; }

        /// <summary>Định danh gói Android. Chỉ trên Android, ngược lại rỗng.</summary>
        public string AndroidPackage { get; private set; } = "";

        /// <summary>SHA-256 chứng chỉ ký APK, 64 ký tự hex chữ thường. Chỉ trên Android, ngược lại rỗng.</summary>
        public string AndroidCertSha256 { get; private set; } = "";

        /// <summary>Tệp APK; chỉ trên Android, ngược lại null.</summary>
        public PtAppFile AndroidApk { get; private set; }

        /// <summary>Liên kết https tới testflight.apple.com / apps.apple.com trên iOS. Rỗng ngược lại.</summary>
        public string IosUrl { get; private set; } = "";

        /// <summary>Liên kết theo khoá, hoặc null nếu danh sách không khai.</summary>
        public string Link(string key)
        {
            string value;
            // A null key returns null instead of reaching TryGetValue, which throws on a null key.
            return key != null && _links.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Kiểm tra chữ ký của văn bản danh sách: khoá tin cậy đầu tiên ký được thì lấy. Sau đó mới đọc nội dung, xét nền tảng và số hiệu.
        /// </summary>
        public static PtAppCheck Check(byte[] manifestJson, byte[] signatureFile, IReadOnlyList<byte[]> trustedKeys,
                                          PtAppPlatform platform, int runningBuild)
        {
            // An empty or null list is rejected before any signature work, so keyIndex is -1.
            if (manifestJson == null || manifestJson.Length == 0) { return new PtAppCheck(PtAppStatus.BadFormat, null, -1, "danh sách rỗng"); }
            byte[] signature = PtContentManifest.ParseSignature(signatureFile);
            if (signature == null) { return new PtAppCheck(PtAppStatus.BadSignature, null, -1, "tệp chữ ký không đọc được"); }
            int keyIndex = -1;
            if (trustedKeys != null)
            {
                // The signature covers the exact JSON bytes before any parsing. The loop stops at
                // the first key that verifies, so key order decides KeyIndex; null entries are
                // passed over, and a null key list matches nothing.
                for (int i = 0; i < trustedKeys.Count && keyIndex < 0; i++)
                {
                    if (trustedKeys[i] != null && PtEd25519.Verify(signature, manifestJson, trustedKeys[i])) { keyIndex = i; }
                }
            }
            if (keyIndex < 0) { return new PtAppCheck(PtAppStatus.BadSignature, null, -1, "chữ ký không khớp khoá tin cậy nào"); }

            PtAppManifest m;
            // From here on KeyIndex is kept even when parsing fails, so the caller still sees
            // which key signed a broken list.
            try { m = Parse(manifestJson); }
            catch (PtAppFormatException e)
            {
                // Unsupported is set only for a formatVersion above MaxFormatVersion.
                return new PtAppCheck(e.Unsupported ? PtAppStatus.Unsupported : PtAppStatus.BadFormat, null, keyIndex, e.Message);
            }
            // JSON hỏng hoặc tràn trường số cũng là danh sách xấu, không phải sập app.
            catch (Exception ex) when (ex is PtJsonException || ex is PtDataException || ex is FormatException
                || ex is OverflowException || ex is InvalidOperationException)
            {
                // Only the listed exception types are mapped to BadFormat; exceptions of any other
                // type leave Check.
                return new PtAppCheck(PtAppStatus.BadFormat, null, keyIndex, ex.Message);
            }
            // A list signed for another platform is withheld, with Manifest null, even though its
            // signature passed.
            if (m.Platform != platform)
            {
                // PlatformName throws for a platform value outside the three known ones, and here
                // it is called with the caller's value.
                return new PtAppCheck(PtAppStatus.WrongPlatform, null, keyIndex,
                    "danh sách của " + PtAppLayout.PlatformName(m.Platform) + ", app là " + PtAppLayout.PlatformName(platform));
            }
            // The order matters: a build at or above appBuild counts as up to date before minBuild
            // is looked at. For example, with appBuild 120 and minBuild 100, running 120 or 130
            // gives UpToDate, 110 gives UpdateAvailable, and 90 gives UpdateRequired.
            if (m.AppBuild <= runningBuild) { return new PtAppCheck(PtAppStatus.UpToDate, m, keyIndex, ""); }
            // Parse keeps MinBuild at or below AppBuild, so reaching here already means
            // runningBuild is below AppBuild.
            if (runningBuild < m.MinBuild)
            {
                return new PtAppCheck(PtAppStatus.UpdateRequired, m, keyIndex,
                    string.Format("bản đang chạy {0} < mức bắt buộc {1}", runningBuild, m.MinBuild));
            }
            return new PtAppCheck(PtAppStatus.UpdateAvailable, m, keyIndex,
                string.Format("bản đang chạy {0} < bản mới {1}", runningBuild, m.AppBuild));
        }

        /// <summary>Đọc nội dung danh sách. Ném <see cref="PtAppFormatException"/> với cờ <c>Unsupported</c> khi formatVersion mới hơn trần.</summary>
        public static PtAppManifest Parse(byte[] json)
        {
            // Check never reaches this, because it rejects a null list first.
            if (json == null) { throw new ArgumentNullException("json"); }
            PtAppManifest m = new PtAppManifest();

            // Đọc `format` và `formatVersion` trước, mọi trường khác ở lượt sau.
            int seen = 0; bool hasVersion = false;
            // The first pass reads only format and formatVersion and skips everything else. This
            // lets the version ceiling be checked before any version-1 field rule can reject a
            // newer list.
            using (PtJsonReader r = new PtJsonReader(json))
            {
                r.ReadStartObject();
                while (r.NextProperty())
                {
                    switch (r.PropertyName)
                    {
                        case "format": Once(ref seen, 1 << 0, "format"); m.Format = r.ReadString(); break;
                        // hasVersion tells a missing formatVersion apart from an explicit 0; both
                        // are rejected.
                        case "formatVersion": Once(ref seen, 1 << 1, "formatVersion"); m.FormatVersion = r.ReadInt(); hasVersion = true; break;
                        default: r.Skip(); break;
                    }
                }
                r.ReadEnd();
            }
            // A missing format leaves the initial empty string, which also fails this comparison.
            if (m.Format != FormatName) { throw new PtAppFormatException("format \"" + m.Format + "\" ≠ \"" + FormatName + "\"", false); }
            if (!hasVersion || m.FormatVersion < 1) { throw new PtAppFormatException("formatVersion phải ≥ 1", false); }
            if (m.FormatVersion > MaxFormatVersion)
            {
                throw new PtAppFormatException(string.Format("formatVersion {0} (kit đọc tới {1})", m.FormatVersion, MaxFormatVersion), true);
            }

            string platform = null, version = null;
            // These start values are chosen to fail: a missing appBuild stays 0 and fails the 1 …
            // MaxAppBuild check, and a missing minBuild stays -1 and fails the 0 … appBuild check.
            int build = 0, minBuild = -1;
            // The mask is reset because this pass reuses the same bit positions for its own
            // fields.
            seen = 0;
            // The second pass reads the common fields. The platform blocks are skipped here and
            // read in the third pass, once the platform is known.
            using (PtJsonReader r = new PtJsonReader(json))
            {
                r.ReadStartObject();
                while (r.NextProperty())
                {
                    switch (r.PropertyName)
                    {
                        case "platform": Once(ref seen, 1 << 0, "platform"); platform = r.ReadString(); break;
                        case "appBuild": Once(ref seen, 1 << 1, "appBuild"); build = r.ReadInt(); break;
                        case "version": Once(ref seen, 1 << 2, "version"); version = r.ReadString(); break;
                        case "minBuild": Once(ref seen, 1 << 3, "minBuild"); minBuild = r.ReadInt(); break;
                        case "createdUtc": Once(ref seen, 1 << 4, "createdUtc"); m.CreatedUtc = r.ReadStringOrNull() ?? ""; break;
                        case "notes": Once(ref seen, 1 << 5, "notes"); m.Notes = r.ReadStringOrNull() ?? ""; break;
                        case "links":
                            Once(ref seen, 1 << 6, "links");
                            // A null links value leaves Links empty; an object goes to ReadLinks.
                            if (r.TryReadNull()) { break; }
                            m.ReadLinks(r);
                            break;
                        default: r.Skip(); break;
                    }
                }
                r.ReadEnd();
            }
            PtAppPlatform plat;
            // platform must be exactly windows, android or ios in lowercase; a missing value shows
            // as empty quotes in the message.
            if (platform == null || !PtAppLayout.TryParsePlatform(platform, out plat))
            {
                throw new PtAppFormatException("platform \"" + platform + "\" không phải windows / android / ios", false);
            }
            m.Platform = plat;
            if (build < 1 || build > MaxAppBuild) { throw new PtAppFormatException("appBuild phải trong 1 … " + MaxAppBuild, false); }
            m.AppBuild = build;
            if (version == null || version.Length < 1 || version.Length > MaxVersionLength)
            {
                throw new PtAppFormatException("version phải 1 … " + MaxVersionLength + " ký tự", false);
            }
            m.Version = version;
            // For example, with appBuild 120, minBuild 121 throws and minBuild 0 passes.
            if (minBuild < 0 || minBuild > build) { throw new PtAppFormatException("minBuild phải trong 0 … appBuild", false); }
            m.MinBuild = minBuild;
            if (m.Notes.Length > MaxNotesLength) { throw new PtAppFormatException("notes dài quá " + MaxNotesLength + " ký tự", false); }

            // The third pass reads only the property named after the platform, such as "android"
            // for an Android list; the windows or ios blocks in that list are skipped unchecked.
            string section = PtAppLayout.PlatformName(plat);
            bool foundSection = false;
            using (PtJsonReader r = new PtJsonReader(json))
            {
                r.ReadStartObject();
                while (r.NextProperty())
                {
                    if (r.PropertyName != section) { r.Skip(); continue; }
                    // A repeated section throws; without this, a second ReadWindows would append
                    // another set of files to _windowsFiles.
                    if (foundSection) { throw new PtAppFormatException("trường lặp: " + section, false); }
                    foundSection = true;
                    if (plat == PtAppPlatform.Windows) { m.ReadWindows(r); }
                    else if (plat == PtAppPlatform.Android) { m.ReadAndroid(r); }
                    else { m.ReadIos(r); }
                }
                r.ReadEnd();
            }
            if (!foundSection) { throw new PtAppFormatException("thiếu khối " + section, false); }
            return m;
        }

        /// <summary>
        /// Each field owns one bit in a mask local to one JSON object. For example, after format
        /// the mask is 1; a second format finds bit 1 &lt;&lt; 0 already set and throws.
        /// </summary>
        static void Once(ref int seen, int bit, string name)
        {
            if ((seen & bit) != 0) { throw new PtAppFormatException("trường lặp: " + name, false); }
            seen |= bit;
        }

        void ReadLinks(PtJsonReader r)
        {
            r.ReadStartObject();
            while (r.NextProperty())
            {
                string key = null;
                // A linear lookup maps the property name onto one of the five constants; an
                // unknown name is skipped.
                foreach (string name in KnownLinks)
                {
                    if (name == r.PropertyName) { key = name; break; }
                }
                if (key == null) { r.Skip(); continue; }
                // Once cannot cover links because their keys vary, so duplicates are caught
                // through the dictionary instead.
                if (_links.ContainsKey(key)) { throw new PtAppFormatException("trường lặp: links." + key, false); }
                string url = r.ReadString();
                // The URL must be absolute https with a valid host and at most 300 characters; see
                // TryHttpsHost.
                if (!IsHttpsUrl(url))
                {
                    throw new PtAppFormatException("links." + key + ": phải là URL https:// tuyệt đối, ≤ " + MaxLinkLength + " ký tự", false);
                }
                _links.Add(key, url);
            }
        }

        void ReadWindows(PtJsonReader r)
        {
            string exe = null;
            int seen = 0;
            r.ReadStartObject();
            while (r.NextProperty())
            {
                switch (r.PropertyName)
                {
                    case "exe": Once(ref seen, 1 << 0, "windows.exe"); exe = r.ReadString(); break;
                    case "files":
                        Once(ref seen, 1 << 1, "windows.files");
                        r.ReadStartArray();
                        while (r.NextItem())
                        {
                            // The count is checked before each append, so 5000 entries pass and
                            // the 5001st throws.
                            if (_windowsFiles.Count >= MaxFiles) { throw new PtAppFormatException("windows.files quá " + MaxFiles + " mục", false); }
                            _windowsFiles.Add(ReadFile(r, KindPath, "windows.files"));
                        }
                        break;
                    case "installer":
                        Once(ref seen, 1 << 2, "windows.installer");
                        // An explicit null leaves WindowsInstaller null, the same as an absent
                        // key.
                        if (r.TryReadNull()) { break; }
                        WindowsInstaller = ReadFile(r, KindName, "windows.installer");
                        break;
                    default: r.Skip(); break;
                }
            }
            // At least one file is required, which also covers a missing files key.
            if (_windowsFiles.Count == 0) { throw new PtAppFormatException("windows.files phải có 1 … " + MaxFiles + " mục", false); }
            // Both sets ignore case, so paths that differ only in case count as the same path.
            HashSet<string> seenPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool foundExe = false;
            foreach (PtAppFile file in _windowsFiles)
            {
                // For example, Bin/a.dll and bin/A.dll are one path and throw here.
                if (!seenPath.Add(file.Path)) { throw new PtAppFormatException("windows.files: trùng đường dẫn \"" + file.Path + "\"", false); }
                int idx = file.Path.IndexOf('/');
                // Adds every parent prefix: for a/b/c.txt it adds a and a/b.
                while (idx >= 0) { dirs.Add(file.Path.Substring(0, idx)); idx = file.Path.IndexOf('/', idx + 1); }
                // exe must match a file path exactly, case included, while duplicates and
                // directories are compared without case.
                if (exe != null && string.Equals(file.Path, exe, StringComparison.Ordinal)) { foundExe = true; }
            }
            // Một đường dẫn không được vừa là tệp vừa là thư mục của tệp khác.
            foreach (PtAppFile file in _windowsFiles)
            {
                // This is a separate pass because a file can come before the entry that makes it a
                // directory. For example, files x and x/y.dll are accepted by the first loop,
                // which records x as a directory, and then this check throws.
                if (dirs.Contains(file.Path)) { throw new PtAppFormatException("windows.files: \"" + file.Path + "\" vừa là tệp vừa là thư mục", false); }
            }
            if (exe == null) { throw new PtAppFormatException("thiếu windows.exe", false); }
            if (!foundExe) { throw new PtAppFormatException("windows.exe \"" + exe + "\" không có trong windows.files", false); }
            WindowsExe = exe;
        }

        void ReadAndroid(PtJsonReader r)
        {
            string package = null, cert = null;
            int seen = 0;
            r.ReadStartObject();
            while (r.NextProperty())
            {
                switch (r.PropertyName)
                {
                    // With KindBare the APK's Path is empty.
                    case "apk": Once(ref seen, 1 << 0, "android.apk"); AndroidApk = ReadFile(r, KindBare, "android.apk"); break;
                    case "package": Once(ref seen, 1 << 1, "android.package"); package = r.ReadString(); break;
                    case "certSha256": Once(ref seen, 1 << 2, "android.certSha256"); cert = r.ReadString(); break;
                    default: r.Skip(); break;
                }
            }
            if (AndroidApk == null) { throw new PtAppFormatException("thiếu android.apk", false); }
            // See IsPackageName for the accepted shape.
            if (package == null || !IsPackageName(package)) { throw new PtAppFormatException("android.package thiếu / sai dạng", false); }
            if (cert == null || !IsSha256(cert)) { throw new PtAppFormatException("android.certSha256 phải là 64 ký tự hex", false); }
            AndroidPackage = package;
            // The hash is accepted in either case and stored in lowercase.
            AndroidCertSha256 = cert.ToLowerInvariant();
        }

        void ReadIos(PtJsonReader r)
        {
            string url = null;
            int seen = 0;
            r.ReadStartObject();
            while (r.NextProperty())
            {
                if (r.PropertyName == "url") { Once(ref seen, 1 << 0, "ios.url"); url = r.ReadString(); }
                else { r.Skip(); }
            }
            // The URL must have no port, and the lowercased host must be exactly
            // testflight.apple.com or apps.apple.com.
            if (url == null || !IsIosStoreUrl(url))
            {
                throw new PtAppFormatException("ios.url phải là https:// tới testflight.apple.com hoặc apps.apple.com", false);
            }
            IosUrl = url;
        }

        static PtAppFile ReadFile(PtJsonReader r, int kind, string what)
        {
            string path = null, sha = null;
            // Starting at -1 makes a missing bytes field fail the range check below.
            long bytes = -1;
            int seen = 0;
            string pathKey = kind == KindPath ? "path" : "name";
            r.ReadStartObject();
            while (r.NextProperty())
            {
                string name = r.PropertyName;
                // bytes is read as a long, so it can be compared with MaxFileBytes.
                if (name == "bytes") { Once(ref seen, 1 << 0, what + ".bytes"); bytes = r.ReadLong(); }
                else if (name == "sha256") { Once(ref seen, 1 << 1, what + ".sha256"); sha = r.ReadString(); }
                else if (kind != KindBare && name == pathKey) { Once(ref seen, 1 << 2, what + "." + pathKey); path = r.ReadString(); }
                else { r.Skip(); }
            }
            if (kind == KindPath && (path == null || !IsSafeAppPath(path))) { throw new PtAppFormatException(what + ": đường dẫn không an toàn: \"" + path + "\"", false); }
            if (kind == KindName && (path == null || !IsSafeFileName(path))) { throw new PtAppFormatException(what + ": tên tệp không an toàn: \"" + path + "\"", false); }
            if (bytes < 0 || bytes > MaxFileBytes)
            {
                throw new PtAppFormatException(string.Format("{0} {1}: bytes phải trong 0 … {2}", what, path, MaxFileBytes), false);
            }
            if (sha == null || !IsSha256(sha)) { throw new PtAppFormatException(what + " " + path + ": sha256 phải là 64 ký tự hex", false); }
            // path ?? "" gives KindBare files an empty Path. The lowercased hash lets
            // DownloadBytes compare hashes ordinally.
            return new PtAppFile(path ?? "", bytes, sha.ToLowerInvariant());
        }

        /// <summary>Đường dẫn tương đối an toàn: tối đa 200 ký tự, mọi đoạn đều qua <see cref="IsSafeSegment"/>, đoạn đầu không phải thư mục dành riêng của bản cài (<c>OnlineContent</c>/<c>PakData</c>/<c>AppUpdate</c>), cả đường dẫn không phải tên cấm ở gốc (<c>Uninstall.exe</c>/<c>install-info.ini</c>).</summary>
        public static bool IsSafeAppPath(string path)
        {
            // The 200-character limit counts the whole path, separators included.
            if (string.IsNullOrEmpty(path) || path.Length > MaxPathLength) { return false; }
            // Split keeps empty pieces, so "a//b", "/a" and "a/" each yield an empty segment,
            // which IsSafeSegment rejects.
            string[] segments = path.Split('/');
            foreach (string s in segments)
            {
                if (!IsSafeSegment(s)) { return false; }
            }
            string root = segments[0];
            if (SameName(root, ReservedContentDir) || SameName(root, ReservedPakDir) || SameName(root, ReservedUpdateDir)) { return false; }
            // Tên cấm ở gốc: so với cả đường dẫn.
            if (SameName(path, ReservedUninstaller) || SameName(path, ReservedInstallInfo)) { return false; }
            return true;
        }

        /// <summary>Tên tệp một đoạn, không có <c>/</c>, tối đa 200 ký tự.</summary>
        public static bool IsSafeFileName(string name)
        {
            // This runs the same checks as each path segment but not the reserved-name checks, so
            // an installer name is not tested against Uninstall.exe or install-info.ini.
            return !string.IsNullOrEmpty(name) && name.Length <= MaxPathLength && name.IndexOf('/') < 0 && IsSafeSegment(name);
        }

        static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsSafeSegment(string s)
        {
            // Rejecting "." and ".." stops a path from stepping into the current or parent
            // directory.
            if (s.Length == 0 || s == "." || s == "..") { return false; }
            char last = s[s.Length - 1];
            // Windows drops a trailing dot or space from names, so "a." or "a " would end up as
            // "a".
            if (last == '.' || last == ' ') { return false; }
            foreach (char c in s)
            {
                // char.IsControl covers the C0 and C1 control ranges and DEL.
                if (char.IsControl(c) || c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                { return false; }
            }
            return !IsWindowsDeviceName(s);
        }

        /// <summary>Đoạn có phần trước dấu chấm đầu tiên là tên thiết bị Windows (<c>CON</c>, <c>PRN</c>, <c>AUX</c>, <c>NUL</c>, <c>CONIN$</c>, <c>CONOUT$</c>, <c>COM0-9</c>, <c>LPT0-9</c> và chữ số mũ ¹²³, không phân biệt hoa thường): <c>CON</c>, <c>CON.txt</c>, <c>AUX.anything.txt</c> đều bị chặn.</summary>
        static bool IsWindowsDeviceName(string segment)
        {
            int dot = segment.IndexOf('.');
            // The stem is the text before the first dot, with trailing spaces removed, in
            // uppercase. For example, "Aux .txt" gives AUX and is blocked, "COM¹.log" gives COM¹
            // and is blocked, and COM10 has length 5 and passes.
            string stem = (dot >= 0 ? segment.Substring(0, dot) : segment).TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CONIN$" || stem == "CONOUT$") { return true; }
            if (stem.Length != 4 || (!stem.StartsWith("COM", StringComparison.Ordinal) && !stem.StartsWith("LPT", StringComparison.Ordinal))) { return false; }
            char n = stem[3];
            return (n >= '0' && n <= '9') || n == '\u00b9' || n == '\u00b2' || n == '\u00b3';
        }

        static bool IsSha256(string s)
        {
            if (s == null || s.Length != 64) { return false; }
            foreach (char c in s)
            {
                // Accepts 0-9, a-f and A-F; callers lowercase the hash after this check.
                if (c < '0' || c > '9') { if (c < 'a' || c > 'f') { if (c < 'A' || c > 'F') { return false; } } }
            }
            return true;
        }

        static bool IsPackageName(string s)
        {
            // The name must be 1 to 255 chars with at least one dot and no dot at the start or
            // end. For example, a.b passes, while ab, .a and a.b. fail.
            if (s.Length < 1 || s.Length > 255 || s[0] == '.' || s[s.Length - 1] == '.' || s.IndexOf('.') < 0) { return false; }
            char prev = '\0';
            foreach (char c in s)
            {
                // Only ASCII letters, digits, underscore and dot are allowed, and a dot right
                // after another dot fails, so a..b is rejected.
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_' && c != '.') { return false; }
                if (c == '.' && prev == '.') { return false; }
                prev = c;
            }
            return true;
        }

        /// <summary>URL https:// tuyệt đối, tối đa 300 ký tự, có host hợp lệ, cổng (nếu có) là 1 … 5 chữ số, phần sau host chỉ gồm ký tự ASCII hiển thị.</summary>
        public static bool IsHttpsUrl(string url)
        {
            string host; bool hasPort;
            return TryHttpsHost(url, out host, out hasPort);
        }

        static bool IsIosStoreUrl(string url)
        {
            string host; bool hasPort;
            return TryHttpsHost(url, out host, out hasPort) && !hasPort && (host == "testflight.apple.com" || host == "apps.apple.com");
        }

        /// <summary>Kiểm URL https và trả host viết thường cùng cờ có cổng.</summary>
        static bool TryHttpsHost(string url, out string host, out bool hasPort)
        {
            host = ""; hasPort = false;
            if (url == null || url.Length > MaxLinkLength || !url.StartsWith("https://", StringComparison.Ordinal)) { return false; }
            int start = "https://".Length, end = start;
            // The authority ends at the first /, ? or #, or at the end of the string.
            while (end < url.Length && url[end] != '/' && url[end] != '?' && url[end] != '#') { end++; }
            string authority = url.Substring(start, end - start);
            int colon = authority.IndexOf(':');
            string h = colon < 0 ? authority : authority.Substring(0, colon);
            if (colon >= 0)
            {
                hasPort = true;
                string port = authority.Substring(colon + 1);
                // The port must be 1 to 5 ASCII digits; an empty port after a colon fails.
                if (port.Length < 1 || port.Length > 5) { return false; }
                foreach (char c in port) { if (c < '0' || c > '9') { return false; } }
            }
            // Characters such as @ in the authority are not allowed by IsHostName, so a URL
            // carrying user info fails.
            if (!IsHostName(h)) { return false; }
            // After the authority, only printable ASCII other than \ " < > is allowed; spaces and
            // non-ASCII characters fail.
            for (int i = end; i < url.Length; i++)
            {
                char c = url[i];
                if (c <= ' ' || c >= 127 || c == '\\' || c == '"' || c == '<' || c == '>') { return false; }
            }
            // The host is lowercased so IsIosStoreUrl can compare it ordinally.
            host = h.ToLowerInvariant();
            return true;
        }

        static bool IsHostName(string h)
        {
            // Length 3 to 253 counts the whole host with its dots.
            if (h.Length < 3 || h.Length > 253) { return false; }
            int start = 0;
            bool dot = false;
            // The loop runs one step past the end, so the last label is closed by the same code as
            // labels that end at a dot.
            for (int i = 0; i <= h.Length; i++)
            {
                if (i < h.Length && h[i] != '.')
                {
                    char c = h[i];
                    if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '-') { return false; }
                    continue;
                }
                int len = i - start;
                // Each label must be 1 to 63 chars and must not start or end with a hyphen; an
                // empty label from ".a" or "a..b" fails here.
                if (len < 1 || len > 63 || h[start] == '-' || h[i - 1] == '-') { return false; }
                if (i < h.Length) { dot = true; }
                else
                {
                    char tld = h[start];
                    if ((tld < 'a' || tld > 'z') && (tld < 'A' || tld > 'Z')) { return false; }
                }
                start = i + 1;
            }
            // At least one dot is required, so a single label such as localhost fails.
            return dot;
        }

        /// <summary>Các tệp Windows mà <paramref name="have"/> báo là chưa có.</summary>
        public List<PtAppFile> Changed(Func<PtAppFile, bool> have)
        {
            // Keeps the list order and calls have once per file; since only Windows lists fill
            // _windowsFiles, the result is empty for other platforms.
            if (have == null) { throw new ArgumentNullException("have"); }
            List<PtAppFile> changed = new List<PtAppFile>();
            foreach (PtAppFile f in _windowsFiles)
            {
                if (!have(f)) { changed.Add(f); }
            }
            return changed;
        }

        /// <summary>Tổng byte của các tệp.</summary>
        public static long TotalBytes(IEnumerable<PtAppFile> files)
        {
            long total = 0;
            // Each size is at most MaxFileBytes and there are at most 5000 Windows files, so a
            // full list sums to at most 21,474,836,475,000, well inside long.
            foreach (PtAppFile f in files) { total += f.Bytes; }
            return total;
        }

        /// <summary>Byte phải tải: các tệp cùng sha256 chỉ tính một lần.</summary>
        public static long DownloadBytes(IEnumerable<PtAppFile> files)
        {
            long total = 0;
            HashSet<string> shas = new HashSet<string>(StringComparer.Ordinal);
            foreach (PtAppFile f in files)
            {
                // For example, three files of 10, 10 and 20 bytes, where the first two share a
                // hash, give 30. Hashes from ReadFile are lowercase, so ordinal comparison
                // suffices.
                if (shas.Add(f.Sha256)) { total += f.Bytes; }
            }
            return total;
        }

        /// <summary>Đường dẫn an toàn có trong bản <b>trước</b> nhưng <b>không có</b> trong windows.files của bản này (không trùng lặp). Chỉ Windows.</summary>
        public IReadOnlyList<string> StaleWindowsFiles(IEnumerable<string> previousPaths)
        {
            // Only a Windows list carries files, so other platforms are refused rather than
            // reporting every previous path as stale.
            if (Platform != PtAppPlatform.Windows) { throw new InvalidOperationException("StaleWindowsFiles chỉ dùng trên danh sách windows"); }
            if (previousPaths == null) { throw new ArgumentNullException("previousPaths"); }
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Current paths are compared without case, like the duplicate check in ReadWindows.
            foreach (PtAppFile f in _windowsFiles) { keep.Add(f.Path); }
            List<string> stale = new List<string>();
            foreach (string path in previousPaths)
            {
                // Null or unsafe previous paths are dropped, so every returned path has passed
                // IsSafeAppPath.
                if (path == null || !IsSafeAppPath(path)) { continue; }
                // Add also removes repeats: a path already kept, or already listed as stale in any
                // case, is skipped. For example, with current a.dll and previous A.DLL, b.dll,
                // B.dll, the result is only b.dll.
                if (keep.Add(path)) { stale.Add(path); }
            }
            return stale;
        }

        public override string ToString()
        {
            return string.Format("ptm-app {0} bản {1} ({2}), minBuild {3}",
                PtAppLayout.PlatformName(Platform), AppBuild, Version, MinBuild);
        }
    }

    /// <summary>Danh sách không đọc được: thiếu trường, trùng trường, sai kiểu hoặc giá trị ngoài giới hạn.</summary>
    public sealed class PtAppFormatException : Exception
    {
        public PtAppFormatException(string message, bool unsupported) : base(message) { Unsupported = unsupported; }

        /// <summary>true khi formatVersion mới hơn <see cref="PtAppManifest.MaxFormatVersion"/>.</summary>
        public bool Unsupported { get; }
    }

    /// <summary>Quy ước tên nền tảng và đường dẫn lưu trữ của danh sách và tệp cập nhật.</summary>
    public static class PtAppLayout
    {
        /// <summary>
        /// Channel accepts any string; these are two channel names for it.
        /// </summary>
        public const string ChannelLive = "live";
        public const string ChannelQa = "qa";

        public static string PlatformName(PtAppPlatform platform)
        {
            switch (platform)
            {
                case PtAppPlatform.Windows: return "windows";
                case PtAppPlatform.Android: return "android";
                case PtAppPlatform.Ios: return "ios";
                // An undefined enum value throws instead of producing a path segment.
                default: throw new ArgumentOutOfRangeException("platform");
            }
        }

        public static bool TryParsePlatform(string name, out PtAppPlatform platform)
        {
            switch (name)
            {
                case "windows": platform = PtAppPlatform.Windows; return true;
                case "android": platform = PtAppPlatform.Android; return true;
                case "ios": platform = PtAppPlatform.Ios; return true;
                // Matching is ordinal and case-sensitive. On failure platform is set to Windows
                // only because an out value must be assigned, and Parse ignores it.
                default: platform = PtAppPlatform.Windows; return false;
            }
        }

        /// <summary>Đường dẫn của tệp theo sha256: `files/{sha256}`.</summary>
        public static string File(string sha256)
        {
            // Lowercasing makes files with the same hash share one path, in line with
            // DownloadBytes counting each hash once.
            return "files/" + sha256.ToLowerInvariant();
        }

        /// <summary>Danh sách của một bản: `manifests/{platform}/{build}.json`.</summary>
        public static string Manifest(PtAppPlatform platform, int build)
        {
            // For example, Android build 120 gives manifests/android/120.json; InvariantCulture
            // keeps the digits and sign independent of the current culture.
            return "manifests/" + PlatformName(platform) + "/" + build.ToString(CultureInfo.InvariantCulture) + ".json";
        }

        public static string ManifestSignature(PtAppPlatform platform, int build)
        {
            // The signature sits beside its list, for example manifests/android/120.json.sig.
            return Manifest(platform, build) + ".sig";
        }

        /// <summary>Danh sách của một kênh: `channels/{channel}/{platform}.json`.</summary>
        public static string Channel(string channel, PtAppPlatform platform)
        {
            // The channel is inserted unchecked; live on Windows gives channels/live/windows.json.
            return "channels/" + channel + "/" + PlatformName(platform) + ".json";
        }

        public static string ChannelSignature(string channel, PtAppPlatform platform)
        {
            return Channel(channel, platform) + ".sig";
        }
    }
}
