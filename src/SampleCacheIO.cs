/*
 * Keeps one sample per source file as an XML cache file on disk, named from the source's base name
 * plus a hash of its full path. TryLoad looks in the current cache directory, then in the legacy
 * one, checks that the entry still matches the source file and current settings, copies a valid
 * legacy entry forward, and rebuilds the sample through ProjectIO.ApplyToApp. TrySave goes the
 * other way through ProjectIO.BuildFromApp, writes under a lock via a temp file, then trims the
 * directory to the configured byte limit, deleting the least recently used files first. A limit of
 * zero or less turns both loading and saving off, and exceptions are swallowed throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    public static class SampleCacheIO
    {
        /// <summary>
        /// Stored in every cache file and compared on load; a file written with any other value is
        /// ignored and replaced by the next save.
        /// </summary>
        private const int CacheVersion = 4;
        private const string CacheDirectoryName = "cache";
        private const string LegacyCacheDirectoryName = "sample_cache";
        private const string CacheExtension = ".mcatcache";
        /// <summary>
        /// Serializes saves and the trimming that follows them within this process; loads,
        /// including legacy copies, do not take it.
        /// </summary>
        private static readonly object CacheLock = new object();

        /// <summary>
        /// Returns true with a rebuilt sample only when a cache file exists and still matches the
        /// source file and settings; every failure, including an exception while parsing, yields
        /// false and a null sample.
        /// </summary>
        public static bool TryLoad(string sourcePath, out Sample sample)
        {
            sample = null;

            try
            {
                if (AppConfig.GetSampleCacheMaxBytes() <= 0)
                {
                    return false;
                }

                var fi = new FileInfo(sourcePath);
                if (!fi.Exists)
                {
                    return false;
                }

                // Primary and legacy paths share the same file name, so only the directory
                // differs.
                var primaryCachePath = GetCachePath(fi.FullName);
                var cachePath = primaryCachePath;
                var useLegacyCache = false;
                if (!File.Exists(cachePath))
                {
                    // 後方互換: 旧キャッシュ配置（sample_cache）を読む
                    cachePath = GetLegacyCachePath(fi.FullName);
                    if (!File.Exists(cachePath))
                    {
                        return false;
                    }
                    useLegacyCache = true;
                }

                SampleCacheFile cached;
                var serializer = new XmlSerializer(typeof(SampleCacheFile));
                using (var fs = File.OpenRead(cachePath))
                {
                    cached = serializer.Deserialize(fs) as SampleCacheFile;
                }

                // A stale or malformed entry is not deleted here; it stays until a later save
                // replaces it.
                if (!IsValid(cached, fi))
                {
                    return false;
                }

                // A valid legacy entry is copied into the primary directory; if the copy fails,
                // the load still succeeds and the legacy file is the one touched.
                if (useLegacyCache && TryCopyLegacyCache(cachePath, primaryCachePath))
                {
                    cachePath = primaryCachePath;
                }

                // Updating the access time marks this entry as recently used, which protects it
                // when EnforceCacheLimit trims oldest-first.
                TryTouch(cachePath);

                // The cached sample is wrapped in a throwaway project so the project-loading path
                // turns it into an app sample.
                var dummy = new ProjectData();
                dummy.Samples.Add(cached.Sample);

                var samples = new List<Sample>();
                ProjectIO.ApplyToApp(dummy, samples, null, null);

                // Guards against the conversion dropping or nulling the sample.
                if (samples.Count == 0 || samples[0] == null)
                {
                    return false;
                }

                sample = samples[0];
                return true;
            }
            catch
            {
                sample = null;
                return false;
            }
        }

        /// <summary>
        /// Writes only when caching is enabled, the sample is non-null and the source file exists;
        /// any exception is swallowed so a failed save never reaches the caller.
        /// </summary>
        public static void TrySave(string sourcePath, Sample sample)
        {
            try
            {
                if (AppConfig.GetSampleCacheMaxBytes() <= 0)
                {
                    return;
                }

                if (sample == null)
                {
                    return;
                }

                var fi = new FileInfo(sourcePath);
                if (!fi.Exists)
                {
                    return;
                }

                // The reverse of the load path: the sample is converted to its project form, and
                // the first project sample is what gets stored.
                var dummy = ProjectIO.BuildFromApp(new List<Sample> { sample }, null, null);
                if (dummy.Samples == null || dummy.Samples.Count == 0)
                {
                    return;
                }

                // Length, write time in ticks, full path and the scan-XIC flag recorded here are
                // exactly what IsValid compares on load, so any change to the source file or to
                // that setting invalidates the entry.
                var cache = new SampleCacheFile
                {
                    Version = CacheVersion,
                    SourcePath = fi.FullName,
                    SourceLength = fi.Length,
                    SourceLastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
                    ScanXicEnabled = AppConfig.GetScanXicEnabled() ? 1 : 0,
                    Sample = dummy.Samples[0],
                };

                lock (CacheLock)
                {
                    var cachePath = GetCachePath(fi.FullName);
                    var dir = Path.GetDirectoryName(cachePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // The temp name is unique per call, so a half-written file never sits at
                    // cachePath; a failed write or move deletes its .tmp, which the *.mcatcache
                    // scan below never counts or deletes.
                    var tmpPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

                    try
                    {
                        var serializer = new XmlSerializer(typeof(SampleCacheFile));
                        using (var fs = File.Create(tmpPath))
                        {
                            serializer.Serialize(fs, cache);
                        }

                        // File.Move does not overwrite, so the old entry is deleted first; between
                        // the delete and the move no entry exists, and a load at that moment just
                        // misses.
                        if (File.Exists(cachePath))
                        {
                            File.Delete(cachePath);
                        }
                        File.Move(tmpPath, cachePath);
                    }
                    finally
                    {
                        if (File.Exists(tmpPath))
                        {
                            File.Delete(tmpPath);
                        }
                    }

                    // Runs after every save; if the new file alone exceeds the limit, the trimming
                    // loop deletes the others and then it too.
                    EnforceCacheLimit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The path comparison is case-insensitive and ignores trailing separators, so
        /// "C:\Data\a.raw" and "c:\data\A.RAW" match.
        /// </summary>
        private static bool IsValid(SampleCacheFile cache, FileInfo sourceInfo)
        {
            if (cache == null || cache.Sample == null)
            {
                return false;
            }

            if (cache.Version != CacheVersion)
            {
                return false;
            }

            if (cache.ScanXicEnabled != (AppConfig.GetScanXicEnabled() ? 1 : 0))
            {
                return false;
            }

            if (cache.SourceLength != sourceInfo.Length)
            {
                return false;
            }

            if (cache.SourceLastWriteUtcTicks != sourceInfo.LastWriteTimeUtc.Ticks)
            {
                return false;
            }

            return string.Equals(
                NormalizePath(cache.SourcePath),
                NormalizePath(sourceInfo.FullName),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: a source named "run 01.raw" maps to "run 01_" plus sixteen hex digits plus
        /// ".mcatcache"; the hash keeps same-named files in different folders apart, and truncation
        /// to 48 characters bounds the name length.
        /// </summary>
        private static string GetCachePath(string sourcePath)
        {
            var baseName = MakeSafeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            if (baseName.Length > 48)
            {
                baseName = baseName.Substring(0, 48);
            }

            var hash = GetPathHash(sourcePath);
            return Path.Combine(GetCacheDirectory(), baseName + "_" + hash + CacheExtension);
        }

        public static string GetCacheDirectory()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(appDir, CacheDirectoryName);
        }

        /// <summary>
        /// Builds the same file name as GetCachePath but under the legacy directory, so the two
        /// must stay in step for old entries to be found.
        /// </summary>
        private static string GetLegacyCachePath(string sourcePath)
        {
            var baseName = MakeSafeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            if (baseName.Length > 48)
            {
                baseName = baseName.Substring(0, 48);
            }

            var hash = GetPathHash(sourcePath);
            return Path.Combine(GetLegacyCacheDirectory(), baseName + "_" + hash + CacheExtension);
        }

        private static string GetLegacyCacheDirectory()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(appDir, LegacyCacheDirectoryName);
        }

        /// <summary>
        /// Copies only when the primary file does not exist yet, never overwriting it; the legacy
        /// file is left in place.
        /// </summary>
        private static bool TryCopyLegacyCache(string legacyPath, string primaryPath)
        {
            try
            {
                if (string.IsNullOrEmpty(legacyPath) || string.IsNullOrEmpty(primaryPath))
                {
                    return false;
                }
                if (!File.Exists(legacyPath))
                {
                    return false;
                }
                if (File.Exists(primaryPath))
                {
                    return false;
                }

                Directory.CreateDirectory(GetCacheDirectory());
                File.Copy(legacyPath, primaryPath, false);
                // The copy adds to the primary directory, so the size limit is applied again.
                EnforceCacheLimit();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryTouch(string cachePath)
        {
            try
            {
                File.SetLastAccessTimeUtc(cachePath, DateTime.UtcNow);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sums the sizes of the cache files in the primary directory and, if over the limit,
        /// deletes from least to most recently used until the total fits. Example: limit 100 bytes,
        /// files of 60, 50 and 40 bytes, total 150; deleting the oldest 60-byte file leaves 90 and
        /// stops. Legacy and temp files are not counted.
        /// </summary>
        private static void EnforceCacheLimit()
        {
            try
            {
                var maxBytes = AppConfig.GetSampleCacheMaxBytes();
                if (maxBytes <= 0)
                {
                    return;
                }

                var dir = new DirectoryInfo(GetCacheDirectory());
                if (!dir.Exists)
                {
                    return;
                }

                var files = dir.GetFiles("*" + CacheExtension, SearchOption.TopDirectoryOnly);
                long total = 0;
                foreach (var file in files)
                {
                    try
                    {
                        // A file whose length cannot be read is skipped rather than aborting the
                        // count.
                        total += file.Length;
                    }
                    catch
                    {
                    }
                }

                if (total <= maxBytes)
                {
                    return;
                }

                Array.Sort(files, CompareCacheFilesByUseTime);
                foreach (var file in files)
                {
                    if (total <= maxBytes)
                    {
                        break;
                    }

                    try
                    {
                        var sz = file.Length;
                        file.Delete();
                        // The total drops only when the delete succeeds, so an undeletable file
                        // just moves the loop to the next one.
                        total -= sz;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses write time when the access time is not later than DateTime.MinValue; ties are
        /// broken by path so the order is stable.
        /// </summary>
        private static int CompareCacheFilesByUseTime(FileInfo a, FileInfo b)
        {
            var aTime = a.LastAccessTimeUtc > DateTime.MinValue ? a.LastAccessTimeUtc : a.LastWriteTimeUtc;
            var bTime = b.LastAccessTimeUtc > DateTime.MinValue ? b.LastAccessTimeUtc : b.LastWriteTimeUtc;
            var cmp = DateTime.Compare(aTime, bTime);
            if (cmp != 0)
            {
                return cmp;
            }

            return string.Compare(a.FullName, b.FullName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Falls back to the raw string when the path cannot be made absolute, so hashing and
        /// comparison still get a value.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                return Path.GetFullPath(path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path ?? string.Empty;
            }
        }

        /// <summary>
        /// Each character not allowed in a file name becomes an underscore; blank input, or a
        /// result that trims to blank, becomes "sample".
        /// </summary>
        private static string MakeSafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "sample";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }

            var safe = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(safe) ? "sample" : safe;
        }

        /// <summary>
        /// Upper-casing before hashing makes paths that differ only in case share one cache file,
        /// matching the case-insensitive check in IsValid. Only the first 8 bytes of the SHA-256
        /// digest are kept, giving 16 lowercase hex characters.
        /// </summary>
        private static string GetPathHash(string sourcePath)
        {
            var normalized = NormalizePath(sourcePath).ToUpperInvariant();
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var sb = new StringBuilder(16);
                for (var i = 0; i < 8 && i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
