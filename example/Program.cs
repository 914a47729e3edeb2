/*
 * What an app's updater does with the kit: check a signed ptm-app list with the trusted keys and
 * the running build, print the result and the platform's part, and for a Windows list with
 * --installed plan the update against a folder: the files it lacks (same size and SHA-256 count
 * as present), the bytes to download and the files it holds that the list no longer names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using FenvaDex.ClientKit.Content;

namespace FenvaDex.ClientKit.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string installed = null;
            List<string> rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--installed" && i + 1 < args.Length) { installed = args[++i]; }
                else { rest.Add(args[i]); }
            }
            PtAppPlatform platform;
            int build;
            if (rest.Count < 5 || !PtAppLayout.TryParsePlatform(rest[2], out platform)
                || !int.TryParse(rest[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out build))
            {
                Console.Error.WriteLine("usage: <list.json> <signature file> <windows|android|ios> <running build> <public key base64>... [--installed <folder>]");
                return 2;
            }
            List<byte[]> keys = new List<byte[]>();
            for (int i = 4; i < rest.Count; i++) { keys.Add(Convert.FromBase64String(rest[i])); }

            PtAppCheck check = PtAppManifest.Check(File.ReadAllBytes(rest[0]), File.ReadAllBytes(rest[1]), keys, platform, build);
            Console.WriteLine(check);
            Console.WriteLine("key: " + check.KeyIndex);
            PtAppManifest m = check.Manifest;
            if (m != null)
            {
                Console.WriteLine("version: " + m.Version);
                Console.WriteLine("notes: " + m.Notes);
                foreach (KeyValuePair<string, string> link in m.Links) { Console.WriteLine("link " + link.Key + ": " + link.Value); }
                if (m.Platform == PtAppPlatform.Windows) { PrintWindows(m, installed); }
                else if (m.Platform == PtAppPlatform.Android)
                {
                    Console.WriteLine("package: " + m.AndroidPackage);
                    Console.WriteLine("cert: " + m.AndroidCertSha256);
                    Console.WriteLine("apk: " + m.AndroidApk);
                }
                else { Console.WriteLine("url: " + m.IosUrl); }
            }
            return check.Accepted ? 0 : 1;
        }

        private static void PrintWindows(PtAppManifest m, string installed)
        {
            Console.WriteLine("exe: " + m.WindowsExe);
            foreach (PtAppFile f in m.WindowsFiles) { Console.WriteLine("file: " + f + " -> " + PtAppLayout.File(f.Sha256)); }
            Console.WriteLine("total bytes: " + PtAppManifest.TotalBytes(m.WindowsFiles));
            Console.WriteLine("download bytes: " + PtAppManifest.DownloadBytes(m.WindowsFiles));
            if (installed == null) { return; }

            List<PtAppFile> changed = m.Changed(f => Has(installed, f));
            foreach (PtAppFile f in changed) { Console.WriteLine("changed: " + f.Path); }
            Console.WriteLine("update download bytes: " + PtAppManifest.DownloadBytes(changed));
            List<string> present = new List<string>();
            foreach (string path in Directory.EnumerateFiles(installed, "*", SearchOption.AllDirectories))
            {
                present.Add(Path.GetRelativePath(installed, path).Replace(Path.DirectorySeparatorChar, '/'));
            }
            foreach (string path in m.StaleWindowsFiles(present)) { Console.WriteLine("stale: " + path); }
        }

        /// <summary>Thư mục đã có tệp: cùng kích thước và cùng SHA-256.</summary>
        private static bool Has(string folder, PtAppFile f)
        {
            FileInfo info = new FileInfo(Path.Combine(folder, f.Path));
            if (!info.Exists || info.Length != f.Bytes) { return false; }
            using (FileStream s = info.OpenRead()) { return Convert.ToHexStringLower(SHA256.HashData(s)) == f.Sha256; }
        }
    }
}
