/*
 * Joins and splits paths as plain strings, without touching the disk. Combine and the slash
 * helpers first rewrite separators to the platform's own, then fold the parts pairwise through
 * _internalCombine, which leaves exactly one separator at each join. CombineAlternate folds the
 * same way but always joins with '/' and leaves the given separators alone. Split and
 * SplitPathAndFile work in the other direction, breaking a path into segments and taking off a
 * final file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SendDataAgent.Utils
{
    public static class PathUtils
    {
        public static string GetExtension(string fileName)
        {
            return Path.GetExtension(fileName);
        }

        public static string CombineAlternate(string path1, params string[] paths)
        {
            return paths.Aggregate(path1, CombineAlternate);
        }
        public static string CombineAlternate(List<string> Path)
        {
            // Aggregate without a seed throws InvalidOperationException on an empty list and
            // returns a single element unchanged.
            return Path.Aggregate((_base, _complement) => CombineAlternate(_base, _complement));
        }
        public static string Combine(string path1, params string[] paths)
        {
            return paths.Aggregate(path1, Combine); 
        }
        public static string CombineWithTrailingSlash(params string[] paths)
        {
            var parts = new string[paths.Length + 1];
            paths.CopyTo(parts, 0);
            // The trailing "//" trims to nothing, so on Linux ("a","b") gives a/b and then a/b/.
            // With no arguments, the lone "//" is returned unchanged.
            parts[parts.Length - 1] = @"//";
            return parts.Aggregate((_base, _complement) => Combine(_base, _complement));
        }
        public static string CombineWithSlashes(params string[] paths)
        {
            var parts = new string[paths.Length + 2];
            // The leading "//" trims to nothing and leaves one separator, so on Linux ("a","b")
            // gives /a/b/.
            parts[0] = @"//";
            paths.CopyTo(parts, 1);
            parts[parts.Length - 1] = @"//";
            return parts.Aggregate((_base, _complement) => Combine(_base, _complement));
        }
        public static (List<string>, string) SplitPathAndFile(string path)
        {
            var paths = Split(path);

            string fileNameWithExtension = null;
            if (paths == null || paths.Count == 0)
                return (new List<string>(), null);
            // Any last segment that contains a dot counts as the file name: a/b/c.txt gives ([a,
            // b], c.txt), a/v1.2 gives ([a], v1.2), and a/b gives ([a, b], null).
            if (paths.Last().Contains("."))
                fileNameWithExtension = paths.Last();

            if (paths.Count == 1 && fileNameWithExtension != null)
                return (new List<string>(), fileNameWithExtension);
            else if (paths.Count > 0 && fileNameWithExtension == null)
                return (paths, null);

            return (paths.Take(paths.Count - 1).ToList(), fileNameWithExtension);
        }
        public static List<string> Split(string originalPath)
        {
            if (originalPath == null)
                return null;
            // Runs of either separator collapse to one, and leading and trailing ones are removed,
            // so input made only of separators gives an empty list. The split uses the platform
            // separators, which on Linux are both '/', so backslashes stay inside segments there.
            var path = Regex.Replace(Regex.Replace(originalPath, @"\\+", @"\").Trim('\\').TrimEnd('\\'), @"/+", @"/").Trim('/').TrimEnd('/');
            if (path.Count() > 0)
                return path.Split(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).ToList();
            else
                return new List<string>();
        }

        private static string Combine(string path, string path2)
        {
            var _path = path;
            var _path2 = path2;
            // On Linux, backslashes become '/'; on other platforms, '/' becomes the platform
            // separator.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _path = path.Replace('\\', Path.DirectorySeparatorChar);
                _path2 = path2.Replace('\\', Path.DirectorySeparatorChar);
            }
            else
            {
                _path = path.Replace('/', Path.DirectorySeparatorChar);
                _path2 = path2.Replace('/', Path.DirectorySeparatorChar);
            }

            return _internalCombine(_path, _path2, Path.DirectorySeparatorChar);
        }
        public static string CombineAlternate(string path, string path2)
        {
            return _internalCombine(path, path2, '/');
        }
        private static string _internalCombine(string path, string path2, char spliter)
        {
            if (path == null)
                throw new ArgumentException("Base path can not be null", nameof(path));
            if (path2 == null)
                throw new ArgumentException("Sub path can not be null", nameof(path2));

            // Example with '/': (" a/ ", "/b") gives a/b, and an empty sub path gives a/ with its
            // separator kept.
            path = path.Trim().TrimEnd(spliter);
            path = path + spliter;
            path = path + path2.Trim().TrimStart(spliter);
            return path;
        }
    }
}
