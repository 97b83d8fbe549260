using System;
using System.IO;
using System.Reflection;

namespace LANLETRA.ProRender.Framework.Utilities
{
    /// <summary>
    /// File and path helpers shared by all parts.
    /// </summary>
    public static class IoUtilities
    {
        private const string PackScheme = "pack";

        /// <summary>
        /// Windows paths ignore case; elsewhere the file system decides, so case counts.
        /// </summary>
        private static readonly StringComparison PathComparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// The part of a rooted path below baseDir, for example "tex\a.png" for "C:\model\tex\a.png"
        /// under "C:\model". Null when the path is empty or not rooted, when baseDir is empty, or
        /// when the path does not lie under baseDir.
        /// </summary>
        public static string GetRelativePath(string path, string baseDir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseDir) || !Path.IsPathRooted(path))
            {
                return null;
            }

            string fullPath = Path.GetFullPath(path);
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            if (!fullPath.StartsWith(fullBase, PathComparison))
            {
                return null;
            }

            return fullPath.Substring(fullBase.Length);
        }

        /// <summary>
        /// Throws when the path cannot name a file: null or empty, with characters not allowed in
        /// a path or file name, or without a file name.
        /// </summary>
        public static void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("The path is empty.", nameof(path));
            }

            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ArgumentException($"The path '{path}' contains invalid characters.", nameof(path));
            }

            string fileName = Path.GetFileName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException($"The path '{path}' names no file.", nameof(path));
            }

            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException($"The file name '{fileName}' contains invalid characters.", nameof(path));
            }
        }

        /// <summary>
        /// True if a file can be written at the path. An existing file is opened for writing and
        /// left unchanged; otherwise a file is created there and deleted again. The folder must
        /// exist.
        /// </summary>
        public static bool TestPathWrite(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.Write))
                    {
                    }
                }
                else
                {
                    using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The folder this assembly was loaded from.
        /// </summary>
        public static string GetExecutingDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The absolute path of a file below the executing directory, for example
        /// GetLocalPath(@"ProRender\textures\a.png"). Either separator may be used.
        /// </summary>
        public static string GetLocalPath(string relativePath)
        {
            return Path.Combine(GetExecutingDirectory(),
                relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The pack URI of a resource compiled into the assembly of the given type:
        /// pack://application:,,,/Assembly;component/relative/path.
        /// </summary>
        public static Uri GetPackUri(string relativePath, Type typeInAssembly)
        {
            // The pack scheme is known once WPF has loaded its packaging support; before that
            // (or without WPF) it is registered here the same way, as a scheme with an authority.
            if (!UriParser.IsKnownScheme(PackScheme))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), PackScheme, -1);
            }

            string assemblyName = typeInAssembly.Assembly.GetName().Name;
            return new Uri($"{PackScheme}://application:,,,/{assemblyName};component/{relativePath.TrimStart('/')}", UriKind.Absolute);
        }
    }
}
