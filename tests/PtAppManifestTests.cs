/*
 * Tests for the app-list checker and its helpers. Signed lists are built from inline JSON
 * templates and signed with Ed25519 keys drawn at random for each run, and the tests assert the
 * status, key index and manifest that PtAppManifest.Check returns. Other tests change one
 * substring of a valid template to show which fields Parse refuses. The rest cover the update-plan
 * helpers, the path, name and URL validators, and the PtAppLayout storage paths.
 */
using System;
using System.Linq;
using System.Text;
using FenvaDex.ClientKit.Content;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using Xunit;

namespace FenvaDex.ClientKit.Tests
{
    public class PtAppManifestTests
    {
        /// <summary>
        /// ShaA is upper-case hex, and Parse is expected to give it back in lower case. Both data
        /// files share ShaB, so DownloadBytes on the full list counts that content once: 10 + 20 =
        /// 30, against a total of 50.
        /// </summary>
        static readonly string ShaA = new string('A', 64), ShaB = new string('b', 64), ShaC = new string('c', 64);

        /// <summary>
        /// The $$$ raw string makes {{{…}}} an interpolation while single braces stay literal JSON.
        /// The iOS block of this Windows list holds no URL, and Parse still accepts the list, with
        /// IosUrl left as "".
        /// </summary>
        static readonly string Windows = $$$"""
            {"format":"ptm-app","formatVersion":1,"platform":"windows","appBuild":120,"version":"1.2.0","minBuild":100,
             "createdUtc":null,"notes":"n","links":{"home":"https://example.com/","other":"x"},
             "windows":{"exe":"App.exe","files":[{"path":"App.exe","bytes":10,"sha256":"{{{ShaA}}}"},
               {"path":"data/a.bin","bytes":20,"sha256":"{{{ShaB}}}"},{"path":"data/b.bin","bytes":20,"sha256":"{{{ShaB}}}"}],
               "installer":{"name":"setup.exe","bytes":5,"sha256":"{{{ShaC}}}"}},
             "ios":{"url":"not checked"}}
            """;

        /// <summary>
        /// The apk entry has name "x", yet the Parse test expects AndroidApk.Path to be "".
        /// </summary>
        static readonly string Android = $$$"""
            {"format":"ptm-app","formatVersion":1,"platform":"android","appBuild":7,"version":"7","minBuild":0,
             "android":{"apk":{"name":"x","bytes":1,"sha256":"{{{ShaB}}}"},"package":"com.example.app","certSha256":"{{{ShaA}}}"}}
            """;

        /// <summary>
        /// The host is mixed case, and IosUrl is expected to keep it exactly as written.
        /// </summary>
        static readonly string Ios = """
            {"format":"ptm-app","formatVersion":1,"platform":"ios","appBuild":7,"version":"7","minBuild":0,"ios":{"url":"https://Apps.Apple.com/app/id1"}}
            """;

        /// <summary>
        /// Fresh keys on each run; OtherSecret supplies a valid key that does not match Secret's
        /// signatures.
        /// </summary>
        static readonly byte[] Secret = NewSecret(), OtherSecret = NewSecret();

        static byte[] NewSecret()
        {
            byte[] secret = new byte[Ed25519.SecretKeySize];
            new SecureRandom().NextBytes(secret);
            return secret;
        }

        static byte[] PublicKey(byte[] secret)
        {
            byte[] key = new byte[Ed25519.PublicKeySize];
            Ed25519.GeneratePublicKey(secret, 0, key, 0);
            return key;
        }

        static byte[] Sign(byte[] secret, byte[] message)
        {
            byte[] signature = new byte[Ed25519.SignatureSize];
            Ed25519.Sign(secret, 0, message, 0, message.Length, signature, 0);
            return signature;
        }

        /// <summary>
        /// Signs the exact UTF-8 bytes with Secret and trusts only Secret's public key, so the
        /// signature always verifies and KeyIndex is 0; only the format, version and platform rules
        /// decide the status.
        /// </summary>
        static PtAppCheck CheckSigned(string json, PtAppPlatform platform, int runningBuild)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            return PtAppManifest.Check(bytes, Sign(Secret, bytes), new[] { PublicKey(Secret) }, platform, runningBuild);
        }

        [Fact]
        public void Check_GivesStatusByRunningBuild_WithIndexOfSigningKey()
        {
            byte[] json = Encoding.UTF8.GetBytes(Windows);
            byte[] signature = Sign(Secret, json);
            // The non-matching key comes first, so the accepting key's index is 1, not 0.
            byte[][] keys = { PublicKey(OtherSecret), PublicKey(Secret) };

            // With appBuild 120 and minBuild 100, build 120 is UpToDate, 110 is UpdateAvailable
            // without MustUpdate, and 90 (below 100) is UpdateRequired.
            Assert.Equal(PtAppStatus.UpToDate, PtAppManifest.Check(json, signature, keys, PtAppPlatform.Windows, 120).Status);
            PtAppCheck available = PtAppManifest.Check(json, signature, keys, PtAppPlatform.Windows, 110);
            Assert.Equal(PtAppStatus.UpdateAvailable, available.Status);
            Assert.False(available.MustUpdate);
            PtAppCheck required = PtAppManifest.Check(json, signature, keys, PtAppPlatform.Windows, 90);
            Assert.Equal(PtAppStatus.UpdateRequired, required.Status);
            Assert.Equal(1, required.KeyIndex);
            Assert.Equal(120, required.Manifest.AppBuild);
        }

        [Fact]
        public void Check_AcceptsBase64SignatureFile()
        {
            byte[] json = Encoding.UTF8.GetBytes(Windows);
            // The signature file may be Base64 text with surrounding whitespace, here a leading
            // space and CRLF.
            byte[] file = Encoding.ASCII.GetBytes(" " + Convert.ToBase64String(Sign(Secret, json)) + "\r\n");

            Assert.Equal(PtAppStatus.UpToDate, PtAppManifest.Check(json, file, new[] { PublicKey(Secret) }, PtAppPlatform.Windows, 120).Status);
        }

        [Theory]
        [InlineData("changed byte")]
        [InlineData("unreadable file")]
        [InlineData("other key")]
        public void Check_RejectsBadSignature(string fault)
        {
            byte[] json = Encoding.UTF8.GetBytes(Windows);
            byte[] signature = Sign(fault == "other key" ? OtherSecret : Secret, json);
            // Flipping the low bit of the second-to-last byte changes the signed message. A
            // 63-byte signature cannot be read at all.
            if (fault == "changed byte") { json[json.Length - 2] ^= 1; }
            if (fault == "unreadable file") { Array.Resize(ref signature, 63); }

            // The key list starts with null, which must give a non-match rather than an exception.
            // On BadSignature, KeyIndex is -1 and there is no manifest.
            PtAppCheck check = PtAppManifest.Check(json, signature, new[] { null, PublicKey(Secret) }, PtAppPlatform.Windows, 1);

            Assert.Equal(PtAppStatus.BadSignature, check.Status);
            Assert.Equal(-1, check.KeyIndex);
            Assert.Null(check.Manifest);
        }

        [Theory]
        [InlineData("\"minBuild\":100,", "\"minBuild\":100,,", PtAppPlatform.Windows, PtAppStatus.BadFormat)]
        [InlineData("\"appBuild\":120", "\"appBuild\":0", PtAppPlatform.Windows, PtAppStatus.BadFormat)]
        [InlineData("\"formatVersion\":1,\"platform\":\"windows\"", "\"formatVersion\":2,\"platform\":\"mac\"", PtAppPlatform.Windows, PtAppStatus.Unsupported)]
        [InlineData(null, null, PtAppPlatform.Android, PtAppStatus.WrongPlatform)]
        public void Check_RejectsUnusableList_KeepingKeyIndex(string from, string to, PtAppPlatform platform, PtAppStatus expected)
        {
            // The signature verifies, so KeyIndex stays 0 even when the list is rejected. A
            // formatVersion of 2 gives Unsupported even though the platform "mac" is also unknown.
            PtAppCheck check = CheckSigned(from == null ? Windows : Windows.Replace(from, to), platform, 1);

            Assert.Equal(expected, check.Status);
            Assert.Equal(0, check.KeyIndex);
            Assert.Null(check.Manifest);
        }

        [Fact]
        public void Parse_FillsTheBlockOfEachPlatform()
        {
            PtAppManifest windows = PtAppManifest.Parse(Encoding.UTF8.GetBytes(Windows));
            Assert.Equal(PtAppPlatform.Windows, windows.Platform);
            // A null createdUtc is read as "".
            Assert.Equal(("1.2.0", 100, "", "n"), (windows.Version, windows.MinBuild, windows.CreatedUtc, windows.Notes));
            Assert.Equal("App.exe", windows.WindowsExe);
            Assert.Equal(new[] { "App.exe", "data/a.bin", "data/b.bin" }, windows.WindowsFiles.Select(f => f.Path));
            Assert.Equal(ShaA.ToLowerInvariant(), windows.WindowsFiles[0].Sha256);
            Assert.Equal("setup.exe", windows.WindowsInstaller.Path);
            Assert.Equal("https://example.com/", windows.Link(PtAppManifest.LinkHome));
            // Link returns null for a name it does not keep, here "other" with a non-https value.
            Assert.Null(windows.Link("other"));
            Assert.Equal("", windows.IosUrl);

            PtAppManifest android = PtAppManifest.Parse(Encoding.UTF8.GetBytes(Android));
            Assert.Equal(("com.example.app", ShaA.ToLowerInvariant()), (android.AndroidPackage, android.AndroidCertSha256));
            Assert.Equal(("", 1L), (android.AndroidApk.Path, android.AndroidApk.Bytes));
            Assert.Empty(android.WindowsFiles);

            Assert.Equal("https://Apps.Apple.com/app/id1", PtAppManifest.Parse(Encoding.UTF8.GetBytes(Ios)).IosUrl);
        }

        [Theory]
        [InlineData("windows", "\"appBuild\":120", "\"appBuild\":120,\"appBuild\":120")]
        [InlineData("windows", "\"minBuild\":100", "\"minBuild\":121")]
        [InlineData("windows", "\"platform\":\"windows\"", "\"platform\":\"Windows\"")]
        [InlineData("windows", "\"version\":\"1.2.0\"", "\"version\":\"\"")]
        [InlineData("windows", "\"windows\":{", "\"windowz\":{")]
        [InlineData("windows", "https://example.com/", "http://example.com/")]
        [InlineData("windows", "\"other\":\"x\"", "\"home\":\"https://example.com/\"")]
        [InlineData("windows", "data/b.bin", "DATA/A.BIN")]
        [InlineData("windows", "data/b.bin", "data/a.bin/c")]
        [InlineData("windows", "data/b.bin", "pakdata/b.bin")]
        [InlineData("windows", "\"exe\":\"App.exe\"", "\"exe\":\"app.exe\"")]
        [InlineData("windows", "\"name\":\"setup.exe\"", "\"name\":\"a/setup.exe\"")]
        [InlineData("windows", "\"bytes\":5", "\"bytes\":4294967296")]
        [InlineData("windows", "\"files\":[", "\"files\":[],\"x\":[")]
        [InlineData("android", "com.example.app", "comexampleapp")]
        [InlineData("android", "\"certSha256\":\"AAAA", "\"certSha256\":\"GAAA")]
        [InlineData("ios", "Apps.Apple.com", "apps.apple.com:443")]
        [InlineData("ios", "Apps.Apple.com", "apps.apple.com.example.com")]
        public void Parse_RejectsFieldOutsideTheRules(string list, string from, string to)
        {
            string json = (list == "windows" ? Windows : list == "android" ? Android : Ios);
            // If a row's substring were missing from the template, Replace would change nothing;
            // this check makes the row fail here instead of at Throws.
            Assert.Contains(from, json);

            // Among the refused rows: a duplicate key, minBuild above appBuild, wrong platform
            // case, an empty version, and an http link. Paths that clash ignoring case, or that
            // are both a file and a folder, are refused. So are an exe differing in case, an
            // installer name holding a slash, and bytes of 2^32. Android refuses a package without
            // dots and a non-hex cert; iOS refuses a host with a port or another domain.
            Assert.Throws<PtAppFormatException>(() => PtAppManifest.Parse(Encoding.UTF8.GetBytes(json.Replace(from, to))));
        }

        [Fact]
        public void WindowsPlan_ListsChangedBytesAndStaleFiles()
        {
            PtAppManifest m = PtAppManifest.Parse(Encoding.UTF8.GetBytes(Windows));

            // Only App.exe counts as present, so both data files change. That is 40 bytes in
            // total, but 20 to download, since they share one hash.
            var changed = m.Changed(f => f.Path == "App.exe");
            Assert.Equal(new[] { "data/a.bin", "data/b.bin" }, changed.Select(f => f.Path));
            Assert.Equal(40, PtAppManifest.TotalBytes(changed));
            Assert.Equal(20, PtAppManifest.DownloadBytes(changed));
            Assert.Equal(30, PtAppManifest.DownloadBytes(m.WindowsFiles));
            // APP.EXE matches App.exe ignoring case. OLD.DLL repeats old.dll, which is reported
            // once in its first spelling. The null and "../x" entries are dropped.
            Assert.Equal(new[] { "old.dll", "data/c.bin" },
                m.StaleWindowsFiles(new[] { "APP.EXE", "old.dll", "OLD.DLL", null, "../x", "data/c.bin" }));
            // StaleWindowsFiles throws InvalidOperationException when called on a list that is not
            // for Windows.
            Assert.Throws<InvalidOperationException>(() => PtAppManifest.Parse(Encoding.UTF8.GetBytes(Android)).StaleWindowsFiles(new string[0]));
        }

        [Theory]
        [InlineData("App.exe", true)]
        [InlineData("data/PakData/x.bin", true)]
        [InlineData("a/Uninstall.exe", true)]
        [InlineData("COM10", true)]
        [InlineData("pakdata/x.bin", false)]
        [InlineData("Uninstall.exe", false)]
        [InlineData("/a", false)]
        [InlineData("a/../b", false)]
        [InlineData("a/b.", false)]
        [InlineData("a\\b", false)]
        [InlineData("Aux .txt", false)]
        [InlineData("sub/COM\u00b9.log", false)]
        public void IsSafeAppPath_FollowsWindowsRules(string path, bool safe)
        {
            // By these rows, Uninstall.exe is refused at the top level but allowed in a subfolder,
            // and lower-case pakdata is refused at the top level while a nested PakData is
            // allowed. COM10 passes, but "Aux " followed by an extension and COM with a
            // superscript digit do not.
            Assert.Equal(safe, PtAppManifest.IsSafeAppPath(path));
        }

        [Theory]
        [InlineData("Uninstall.exe", true)]
        [InlineData("a/b", false)]
        [InlineData("lpt1.dll", false)]
        public void IsSafeFileName_IsOneSafeSegment(string name, bool safe)
        {
            // A file name must pass as a single path segment, so a slash or a device name fails.
            Assert.Equal(safe, PtAppManifest.IsSafeFileName(name));
        }

        [Theory]
        [InlineData("https://example.com/a?b=1#c", true)]
        [InlineData("https://Sub.Example.com:8443", true)]
        [InlineData("http://example.com/", false)]
        [InlineData("https://localhost/", false)]
        [InlineData("https://-a.example.com/", false)]
        [InlineData("https://a..com/", false)]
        [InlineData("https://example.123/", false)]
        [InlineData("https://example.com:/", false)]
        [InlineData("https://example.com:123456/", false)]
        [InlineData("https://user@example.com/", false)]
        [InlineData("https://example.com/a b", false)]
        public void IsHttpsUrl_NeedsHttpsHostAndPrintablePath(string url, bool valid)
        {
            // By these rows, a URL needs https, a dotted host whose labels do not start with '-'
            // and whose last label is not numeric, and no user part. A port must be present if a
            // colon is given and at most five digits long, and the path must have no spaces.
            Assert.Equal(valid, PtAppManifest.IsHttpsUrl(url));
        }

        [Fact]
        public void Layout_GivesStoragePaths()
        {
            // File lowercases the hash it is given.
            Assert.Equal("files/" + ShaB, PtAppLayout.File(ShaB.ToUpperInvariant()));
            Assert.Equal("manifests/android/120.json", PtAppLayout.Manifest(PtAppPlatform.Android, 120));
            Assert.Equal("manifests/ios/7.json.sig", PtAppLayout.ManifestSignature(PtAppPlatform.Ios, 7));
            Assert.Equal("channels/live/windows.json", PtAppLayout.Channel(PtAppLayout.ChannelLive, PtAppPlatform.Windows));
            Assert.Equal("channels/qa/ios.json.sig", PtAppLayout.ChannelSignature(PtAppLayout.ChannelQa, PtAppPlatform.Ios));
            // PlatformName throws for a value outside the enum.
            Assert.Throws<ArgumentOutOfRangeException>(() => PtAppLayout.PlatformName((PtAppPlatform)9));

            PtAppPlatform platform;
            Assert.True(PtAppLayout.TryParsePlatform("android", out platform));
            Assert.Equal(PtAppPlatform.Android, platform);
            // TryParsePlatform matches only the lower-case name.
            Assert.False(PtAppLayout.TryParsePlatform("Android", out platform));
        }
    }
}
