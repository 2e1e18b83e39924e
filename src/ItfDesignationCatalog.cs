/*
 * Answers whether a designation appears in a downloaded list of ITF designations by keeping
 * normalized keys from that list in memory. Contains goes through EnsureLoaded, which under a lock
 * reuses the key set for 30 minutes and otherwise refreshes the on-disk copy before reparsing it.
 * The download is skipped when the cached file was written on the current UTC day and came from
 * the first URL. Each list line adds keys for its first seven characters and for the whole line,
 * each in a padded fixed-width form and a whitespace-free form, so a lookup matches either shape.
 * Failures are logged and leave an empty set or one read from the older file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace MpcObsFilmStudio
{
    internal static class ItfDesignationCatalog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until the first load; it is read and replaced together with loadedUtc, and only
        /// while Sync is held.
        /// </summary>
        private static HashSet<string> cachedKeys;
        private static DateTime loadedUtc = DateTime.MinValue;

        /// <summary>
        /// Tried in order until one download succeeds. Only the first URL counts as the same
        /// source, so a copy fetched from a later URL is fetched again on the next reload.
        /// </summary>
        private static readonly string[] SourceUrls = new[]
        {
            "https://www.itf-list.example/get_itf_desigs/itf_designations.txt",
            "https://mirror.itf-list.example/get_itf_desigs/itf_designations.txt",
            "https://itf-list.example/get_itf_desigs/itf_designations.txt"
        };

        public static bool Contains(string designation)
        {
            HashSet<string> keys = EnsureLoaded();
            // A missing or unreadable list gives an empty set, so every lookup answers false
            // instead of throwing.
            if (keys == null || keys.Count == 0) return false;
            string key = Key(designation);
            if (key.Length == 0) return false;
            // Both forms are tried. For example, " ab 12 " becomes "AB 12  " (trimmed, padded to
            // seven, uppercased) and also "AB12" (all whitespace removed).
            return keys.Contains(key) || keys.Contains(CompactKey(designation));
        }

        private static HashSet<string> EnsureLoaded()
        {
            lock (Sync)
            {
                // The whole reload, including the network calls, runs inside the lock, so
                // concurrent callers wait for it.
                if (cachedKeys != null && (DateTime.UtcNow - loadedUtc).TotalMinutes < 30.0) return cachedKeys;
                RefreshCacheIfNeeded();
                cachedKeys = LoadKeys();
                loadedUtc = DateTime.UtcNow;
                return cachedKeys;
            }
        }

        private static void RefreshCacheIfNeeded()
        {
            string path = CachePath();
            string sourcePath = SourceCachePath();
            try
            {
                // The recorded URL is compared case-insensitively with the first entry only. A
                // missing or unreadable source file counts as a different source.
                bool sameSource = File.Exists(sourcePath) && string.Equals((File.ReadAllText(sourcePath, System.Text.Encoding.UTF8) ?? "").Trim(), SourceUrls[0], StringComparison.OrdinalIgnoreCase);
                if (File.Exists(path) && File.GetLastWriteTimeUtc(path).Date >= DateTime.UtcNow.Date && sameSource) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                foreach (string url in SourceUrls)
                {
                    try
                    {
                        // The flag is ORed into the process-wide setting. Any failure here is
                        // ignored so that the request is still attempted.
                        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.UserAgent = "MPC Obs Film Studio";
                        request.Timeout = 12000;
                        request.ReadWriteTimeout = 12000;
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (Stream input = response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(input, System.Text.Encoding.UTF8))
                        {
                            // The list is written before its source URL. If either write throws,
                            // the error is logged and the next URL is tried.
                            File.WriteAllText(path, reader.ReadToEnd(), System.Text.Encoding.UTF8);
                            File.WriteAllText(sourcePath, url, System.Text.Encoding.UTF8);
                            RuntimeLog.Info("ITF-Bezeichnungsliste aktualisiert: " + url);
                            return;
                        }
                    }
                    catch (Exception ex) { RuntimeLog.Error("ITF-Bezeichnungsliste Download fehlgeschlagen: " + url, ex); }
                }
            }
            catch (Exception ex) { RuntimeLog.Error("ITF-Bezeichnungsliste Cacheprüfung fehlgeschlagen", ex); }
        }

        private static HashSet<string> LoadKeys()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string path = CachePath();
            if (!File.Exists(path)) return result;
            try
            {
                foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    string line = (raw ?? "").TrimEnd();
                    // Blank lines and lines starting with "#" after leading whitespace add no
                    // keys.
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                    // Only the line end is trimmed, so leading spaces count toward the seven
                    // characters. For example, "  ABC" becomes the prefix "  ABC", and Key turns
                    // it into "ABC    ".
                    string prefix = line.Length >= 7 ? line.Substring(0, 7) : line;
                    AddKey(result, prefix);
                    // The full trimmed line is also added, so longer entries match as a whole as
                    // well as by their first seven characters.
                    AddKey(result, line.Trim());
                }
            }
            catch (Exception ex) { RuntimeLog.Error("ITF-Bezeichnungsliste konnte nicht gelesen werden", ex); }
            return result;
        }

        private static void AddKey(HashSet<string> result, string value)
        {
            string key = Key(value);
            if (key.Length > 0) result.Add(key);
            string compact = CompactKey(value);
            if (compact.Length > 0) result.Add(compact);
        }

        private static string Key(string value)
        {
            string clean = (value ?? "").Trim();
            if (clean.Length == 0) return "";
            // Normalizes to exactly seven uppercase characters. For example, "abc" becomes "ABC
            // " and "abcdefghij" becomes "ABCDEFG".
            if (clean.Length < 7) clean = clean.PadRight(7);
            if (clean.Length > 7) clean = clean.Substring(0, 7);
            return clean.ToUpperInvariant();
        }

        private static string CompactKey(string value)
        {
            // Removes every whitespace run, including inner ones, so "ab 12" and "AB12" give the
            // same key.
            return Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");
        }

        private static string CachePath()
        {
            return Path.Combine(ProjectPaths.Root, "cache", "itf_designations.txt");
        }

        private static string SourceCachePath()
        {
            return Path.Combine(ProjectPaths.Root, "cache", "itf_designations_source.txt");
        }
    }

}
