/*
 * Collects files matching a pattern from a directory and all of its subdirectories, depth first,
 * with each directory's own matches listed before those found in its children.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolbeVex.Common.IO {
    public static class DirectoryInfoExtensions {
        public static FileInfo[] GetFilesRecursive(this DirectoryInfo directory, string searchPattern) {
            var resultFiles = new List<FileInfo>(directory.GetFiles(searchPattern));

            foreach (var subDirectory in directory.GetDirectories()) {
                resultFiles.AddRange(GetFilesRecursive(subDirectory, searchPattern));
            }

            return resultFiles.ToArray();
        }
    }
}
