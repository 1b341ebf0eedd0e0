/*
 * Moves every file under one storage root directory into another, keeping each file's path
 * relative to its root. Move normalizes both roots, returns early when they are equal, and rejects
 * roots where one is the other or lies inside it. It then indexes both trees by case-insensitive
 * relative path and sorts source files into ones that overwrite an existing destination file and
 * ones that are new. Every new target is checked before anything moves; replacements move first,
 * then new files. Each single move is retried after IO or access errors, with a fixed pause
 * between attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AICameraServer.Modules
{
    internal static class StorageRootTreeMover
    {
        /// <summary>
        /// With 50 attempts and 100 ms pauses, a file can wait through 49 sleeps, about 4.9
        /// seconds, before the last error is thrown.
        /// </summary>
        private const int MaxFileMoveAttempts = 50;
        private const int FileMoveRetryDelayMilliseconds = 100;

        /// <summary>
        /// Both paths are normalized first, so "C:\data\" and "c:\DATA" count as the same root; the
        /// comparison ignores case on every platform.
        /// </summary>
        internal static bool AreSameRoot(string sourcePath, string destinationPath)
        {
            var source = NormalizePath(sourcePath, "sourcePath");
            var destination = NormalizePath(destinationPath, "destinationPath");
            return String.Equals(source, destination, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank paths throw ArgumentException from NormalizePath; C:\data with C:\data\cam throws
        /// in either order.
        /// </summary>
        internal static void Validate(string sourcePath, string destinationPath)
        {
            var source = NormalizePath(sourcePath, "sourcePath");
            var destination = NormalizePath(destinationPath, "destinationPath");
            if (AreSameRoot(source, destination))
            {
                return;
            }

            if (IsSameOrChild(source, destination) || IsSameOrChild(destination, source))
            {
                throw new InvalidOperationException("Configured storage root source and destination cannot be nested.");
            }
        }

        internal static void Move(string sourcePath, string destinationPath)
        {
            var source = NormalizePath(sourcePath, "sourcePath");
            var destination = NormalizePath(destinationPath, "destinationPath");
            if (String.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Validate(source, destination);
            // A missing source root gives an empty index, so Move then only creates the
            // destination directory.
            Directory.CreateDirectory(destination);
            var sourceFiles = GetFilesByRelativePath(source);
            var destinationFiles = GetFilesByRelativePath(destination);
            var newFiles = new List<MovedFile>();
            var replacedFiles = new List<MovedFile>();
            // Takes the union of both trees' relative paths in case-insensitive sorted order;
            // paths found only in the destination match neither branch and are left untouched.
            foreach (var relativePath in sourceFiles.Keys.Concat(destinationFiles.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                var sourceHasFile = sourceFiles.TryGetValue(relativePath, out var sourceFile);
                var destinationHasFile = destinationFiles.TryGetValue(relativePath, out var destinationFile);
                if (sourceHasFile && destinationHasFile)
                {
                    // The target is the existing destination file's own path, so source "A.jpg"
                    // replaces destination "a.jpg" and keeps its casing.
                    replacedFiles.Add(new MovedFile(sourceFile, destinationFile));
                    continue;
                }

                if (sourceHasFile)
                {
                    newFiles.Add(new MovedFile(sourceFile, GetDestinationPath(source, destination, sourceFile)));
                }
            }

            // All new targets are checked before any move, so a blocked path throws while both
            // trees are still unchanged; replacement targets are not checked here.
            foreach (var movedFile in newFiles)
            {
                EnsureDestinationIsAvailable(destination, movedFile.DestinationPath);
            }

            foreach (var movedFile in replacedFiles)
            {
                MoveFileWithRetry(movedFile, replaceDestination: true);
            }

            foreach (var movedFile in newFiles)
            {
                // Parent directories are created per file, so nested folders such as
                // cam\2024\1.jpg get their folders under the destination.
                Directory.CreateDirectory(Path.GetDirectoryName(movedFile.DestinationPath));
                MoveFileWithRetry(movedFile, replaceDestination: false);
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are retried; any other exception
        /// escapes on the first attempt. With replaceDestination, the target is deleted again on
        /// each attempt before the move.
        /// </summary>
        private static void MoveFileWithRetry(MovedFile file, bool replaceDestination)
        {
            Exception lastException = null;
            for (var attempt = 1; attempt <= MaxFileMoveAttempts; attempt++)
            {
                try
                {
                    if (replaceDestination)
                    {
                        File.Delete(file.DestinationPath);
                    }

                    File.Move(file.SourcePath, file.DestinationPath);
                    return;
                }
                catch (IOException exception)
                {
                    lastException = exception;
                }
                catch (UnauthorizedAccessException exception)
                {
                    lastException = exception;
                }

                if (attempt < MaxFileMoveAttempts)
                {
                    Thread.Sleep(FileMoveRetryDelayMilliseconds);
                }
            }

            // The loop only ends without returning after one of the catches ran, so lastException
            // is set whenever this line is reached.
            throw lastException ?? new IOException("Configured storage root file move failed.");
        }

        private static Dictionary<string, string> GetFilesByRelativePath(string root)
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(root))
            {
                return files;
            }

            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Keys are relative paths in a case-insensitive dictionary, so two files whose
                // paths differ only by case make Add throw.
                files.Add(GetRelativePath(root, file), file);
            }

            return files;
        }

        private static string NormalizePath(string path, string parameterName)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A storage root was required.", parameterName);
            }

            // Relative input resolves against the current directory; trailing separators are
            // trimmed except on a bare root, so "C:\data\" becomes "C:\data" but "C:\" stays
            // "C:\".
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return String.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool IsSameOrChild(string path, string parent)
        {
            if (String.Equals(path, parent, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The added separator keeps C:\data2 from counting as a child of C:\data; a root such
            // as C:\ already ends in one.
            var parentPrefix = parent.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                parent.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? parent
                : parent + Path.DirectorySeparatorChar;
            return path.StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetDestinationPath(string source, string destination, string sourceFile)
        {
            return Path.Combine(destination, GetRelativePath(source, sourceFile));
        }

        /// <summary>
        /// Strips the root plus one separator, so root C:\data and file C:\data\cam\1.jpg give
        /// cam\1.jpg.
        /// </summary>
        private static string GetRelativePath(string root, string file)
        {
            var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root
                : root + Path.DirectorySeparatorChar;
            // Files that do not start with the root prefix throw InvalidOperationException instead
            // of producing a relative path.
            if (!file.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A configured storage root file was outside its source root.");
            }

            return file.Substring(rootPrefix.Length);
        }

        private static void EnsureDestinationIsAvailable(string destinationRoot, string destinationPath)
        {
            // The target itself must not exist yet, either as a file or as a directory.
            if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
            {
                throw new IOException("Configured storage root destination path already exists: " + destinationPath);
            }

            string parent;
            // Walks up from the target's folder until it reaches the destination root, failing if
            // any folder on that chain already exists as a file, where the later CreateDirectory
            // could not make it.
            for (var directory = Path.GetDirectoryName(destinationPath);
                 !String.IsNullOrWhiteSpace(directory) &&
                 !String.Equals(directory, destinationRoot, StringComparison.OrdinalIgnoreCase);
                 directory = parent)
            {
                parent = Path.GetDirectoryName(directory);
                if (File.Exists(directory))
                {
                    throw new IOException("Configured storage root destination path is occupied by a file: " + directory);
                }
            }
        }

        /// <summary>
        /// Holds the full source path and full destination path for one planned move.
        /// </summary>
        private sealed class MovedFile
        {
            internal MovedFile(string sourcePath, string destinationPath)
            {
                SourcePath = sourcePath;
                DestinationPath = destinationPath;
            }

            internal string SourcePath { get; }
            internal string DestinationPath { get; }
        }
    }
}
