using System;
using System.Linq;
using System.IO;
using NLog;
using PriviTec.Log;

namespace ObmeLia.Persistence.Helpers
{
    /// <summary>
    /// Compatibility helpers for snapshot readers (DB reads).
    ///
    /// Why this exists:
    /// - During a rolling transition, EventDBs can contain BOTH:
    ///   - legacy snapshot references (path or filename)
    ///   - new rolling bin pointers (file:offset:length)
    /// Readers must resolve both into Base64 payloads without breaking UI.
    ///
    /// SECURITY NOTE:
    /// - Overloads without trustedRootDirectory use the EventDB folder as the trusted root.
    /// - Callers that know a wider image root should pass it explicitly as trustedRootDirectory.
    /// </summary>
    public static class SnapshotReadCompatibility
    {
        /// <summary>
        /// Resolves snapshot value using the EventDB folder as the trusted root.
        /// </summary>
        public static string ResolveBase64Payload(string snapshotValue, string eventDbPath, NLog.Logger logger = null)
        {
            // 레거시: EventDB 폴더를 trustedRoot로 사용
            return ResolveBase64Payload(snapshotValue, eventDbPath, Path.GetDirectoryName(eventDbPath), logger);
        }

        /// <summary>
        /// [SECURE] Resolves snapshot value with root directory restriction.
        /// Prevents path traversal attacks by validating resolved paths against trusted root.
        /// </summary>
        /// <param name="snapshotValue">The snapshot value from DB (path, filename, or rolling bin pointer)</param>
        /// <param name="eventDbPath">Path to the EventDB file (for relative path resolution)</param>
        /// <param name="trustedRootDirectory">Root directory that resolved paths MUST be under (e.g., SaveImageFolder)</param>
        /// <param name="logger">Optional logger for diagnostics</param>
        public static string ResolveBase64Payload(string snapshotValue, string eventDbPath, string trustedRootDirectory, NLog.Logger logger = null)
        {
            if (string.IsNullOrWhiteSpace(snapshotValue)) return snapshotValue;

            // 1) Rolling bin pointer: file:offset:length
            if (TryParseRollingBinPointer(snapshotValue, out var fileSegment, out var offset, out var length))
            {
                var absBinPath = ResolveAbsolutePath(fileSegment, eventDbPath);
                var binRootDirectory = string.IsNullOrWhiteSpace(trustedRootDirectory)
                    ? Path.GetDirectoryName(eventDbPath)
                    : trustedRootDirectory;
                if (absBinPath == null || !IsUnderDirectory(absBinPath, binRootDirectory))
                {
                    if (logger != null)
                    {
                        logger.WriteError("SnapshotReadCompatibility: could not resolve rolling bin path. value=" + snapshotValue);
                    }
                    return null;
                }

                if (!File.Exists(absBinPath))
                {
                    if (logger != null)
                    {
                        logger.WriteDebug("SnapshotReadCompatibility: rolling bin file missing. path=" + absBinPath);
                    }
                    return null;
                }

                try
                {
                    var bytes = ReadSegment(absBinPath, offset, length);
                    return bytes != null ? Convert.ToBase64String(bytes) : null;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    if (logger != null)
                    {
                        logger.WriteError($"SnapshotReadCompatibility: failed to read rolling bin segment. path={absBinPath}, offset={offset}, length={length}\n{e}");
                    }
                    return null;
                }
            }

            // 2) Legacy snapshot reference (root-restricted resolution)
            //    This prevents path traversal attacks while maintaining backward compatibility.
            if (!TryResolveSnapshotPath(snapshotValue, eventDbPath, trustedRootDirectory, out var snapshotPath))
            {
                // Not a known snapshot format; return as-is to avoid breaking unexpected callers.
                return snapshotValue;
            }

            try
            {
                if (!File.Exists(snapshotPath))
                {
                    if (logger != null)
                    {
                        logger.WriteDebug("Snapshot artifact missing. snapshotPath=" + snapshotPath + ", eventDbPath=" + eventDbPath);
                    }
                    return null;
                }

                return Convert.ToBase64String(File.ReadAllBytes(snapshotPath));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException || e is ArgumentException)
            {
                if (logger != null)
                {
                    logger.WriteError($"Failed to read snapshot artifact. snapshotPath={snapshotPath}, eventDbPath={eventDbPath}\n{e}");
                }
                return null;
            }
        }

        /// <summary>
        /// Resolves path using the EventDB folder as the trusted root.
        /// </summary>
        private static bool TryResolveSnapshotPath(string snapshotValue, string eventDbPath, out string snapshotPath)
        {
            // 레거시: EventDB 폴더를 trustedRoot로 사용
            return TryResolveSnapshotPath(snapshotValue, eventDbPath, Path.GetDirectoryName(eventDbPath), out snapshotPath);
        }

        /// <summary>
        /// [SECURE] Resolves path with root directory restriction.
        /// Prevents path traversal attacks by validating resolved path is under trusted root.
        /// </summary>
        private static bool TryResolveSnapshotPath(string snapshotValue, string eventDbPath, string trustedRootDirectory, out string snapshotPath)
        {
            snapshotPath = null;

            var trimmedValue = snapshotValue?.Trim();
            if (string.IsNullOrWhiteSpace(trimmedValue))
            {
                return false;
            }

            // 이미지 파일만 허용 (파일명 검증 강화)
            var extension = Path.GetExtension(trimmedValue);
            if (!string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".bmp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var eventDirectory = Path.GetDirectoryName(eventDbPath);
            if (string.IsNullOrWhiteSpace(eventDirectory))
            {
                return false;
            }

            // Root directory must be provided for secure resolution
            if (string.IsNullOrWhiteSpace(trustedRootDirectory))
            {
                return false;
            }

            // 경로 해석
            var resolvedPath = Path.IsPathRooted(trimmedValue)
                ? Path.GetFullPath(trimmedValue)
                : Path.GetFullPath(Path.Combine(eventDirectory, trimmedValue));

            // 보안: 해석된 경로가 신뢰할 수 있는 루트 내에 있는지 검증
            var resolvedEventDirectory = Path.GetFullPath(trustedRootDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // 루트 내부 검증 (trailing separator로 접두사 공격 방지)
            if (!resolvedPath.StartsWith(resolvedEventDirectory + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            {
                return false; // 경로 트래버설 시도 차단
            }

            snapshotPath = resolvedPath;
            return true;
        }

        internal static bool TryParseRollingBinPointer(string value, out string fileSegment, out long offset, out int length)
        {
            fileSegment = null;
            offset = 0;
            length = 0;

            if (string.IsNullOrEmpty(value)) return false;

            // Format: file:offset:length
            // We support absolute paths (with colons) by special-casing the drive-letter segment.

            // find last colon (length)
            var lastColon = value.LastIndexOf(':');
            if (lastColon <= 1) return false; // "C:" minimum for drive colon

            var lenStr = value.Substring(lastColon + 1);
            if (!int.TryParse(lenStr, out var parsedLength) || parsedLength <= 0) return false;

            var withoutLen = value.Substring(0, lastColon);
            var secondLast = withoutLen.LastIndexOf(':');
            if (secondLast <= 0) return false;

            // A colon right after a leading letter is a drive letter, not the offset separator
            if (secondLast == 1 && char.IsLetter(withoutLen[0]))
            {
                return false; // drive-letter can't be split
            }

            var offsetStr = withoutLen.Substring(secondLast + 1);
            if (!long.TryParse(offsetStr, out var parsedOffset) || parsedOffset < 0) return false;

            var filePart = withoutLen.Substring(0, secondLast);
            if (!string.Equals(Path.GetExtension(filePart), ".bin", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            fileSegment = filePart;
            offset = parsedOffset;
            length = parsedLength;
            return true;
        }

        private static string ResolveAbsolutePath(string fileSegment, string eventDbPath)
        {
            if (string.IsNullOrEmpty(fileSegment)) return null;

            if (Path.IsPathRooted(fileSegment))
            {
                return Path.GetFullPath(fileSegment);
            }

            var dbDir = Path.GetDirectoryName(eventDbPath);
            if (string.IsNullOrEmpty(dbDir)) return null;

            return Path.GetFullPath(Path.Combine(dbDir, fileSegment));
        }

        private static bool IsUnderDirectory(string path, string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory)) return false;

            var root = Path.GetFullPath(rootDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] ReadSegment(string filePath, long offset, int length)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (offset > fs.Length || length > fs.Length - offset) return null;

                fs.Seek(offset, SeekOrigin.Begin);

                var buffer = new byte[length];
                var totalRead = 0;
                while (totalRead < length)
                {
                    var read = fs.Read(buffer, totalRead, length - totalRead);
                    if (read == 0) break;
                    totalRead += read;
                }

                return totalRead == length ? buffer : null;
            }
        }
    }
}
