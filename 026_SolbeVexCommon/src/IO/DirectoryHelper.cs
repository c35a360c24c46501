using System;
using System.IO;
using System.Reflection;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// Provides basic helper methods for working with <see cref="System.IO.Directory"/>
    /// </summary>
    public static class DirectoryHelper
    {
        /// <summary>
        /// Gets the current path where the exe resides.
        /// </summary>
        /// <returns>
        /// Path where, the Exe resides.
        /// </returns>
        public static string GetCurrentDirectory()
        {
            // GetCallingAssembly is the assembly that called this method, not necessarily the
            // entry executable. CodeBase is a file URI, and LocalPath converts it to a normal
            // path.
            Uri uri = new Uri(Assembly.GetCallingAssembly().CodeBase);
            return Path.GetDirectoryName(uri.LocalPath);
        }

        /// <summary>
        /// Checks to see if the file path exists, if it doesn't
        /// it creates the directory specified for it.
        /// </summary>
        /// <param name="filePath">The path to check.</param>
        public static void CreateIfMissing(string filePath)
        {
            // Get the directory path
            string path = Path.GetDirectoryName(filePath);

            // Quit if no path could be determined from the file path
            if (string.IsNullOrEmpty(path))
            {
                // GetDirectoryName gives an empty string for a bare file name such as "a.txt" and
                // null for a root path. In both cases nothing is created.
                return;
            }

            // If the directory doesn't exist, create it
            if (!Directory.Exists(path))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Copy all files from one directory to another, e.g. copy folder "Test" in folder 
        /// "Bin" to "Bin\Debug" passing folder Test as src and folder Bin\Debug as dest.
        /// </summary>
        /// <param name="srcPath">The path to copy from.</param>
        /// <param name="destPath">The path to copy to.</param>
        public static void CopyDirectory(string srcPath, string destPath)
        {
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }

            // Now copy all of the files over
            foreach (string file in Directory.GetFiles(srcPath))
            {
                // Overwrite is true, so existing files in the destination are replaced. Paths are
                // joined with a Windows backslash.
                File.Copy(file, destPath + @"\" + Path.GetFileName(file), true);
            }

            // Go through the sourcepath looking for directories 
            // to copy to our destination as well.
            foreach (string dir in Directory.GetDirectories(srcPath))
            {
                // Recurses depth-first, creating each destination subfolder through the
                // Directory.Exists check at the top.
                CopyDirectory(dir, destPath + @"\" + Path.GetFileName(dir));
            }
        }

        /// <summary>
        /// Deletes a directory together with all of its files and sub-directories.
        /// </summary>
        /// <param name="path">The path to delete.</param>
        public static void DeleteDir(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            // Delete the files
            foreach (string file in Directory.GetFiles(path))
            {
                // File.Delete throws for locked or read-only files, which aborts the delete
                // part-way and leaves the rest in place.
                File.Delete(file);
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                DeleteDir(dir);
            }

            // The non-recursive Directory.Delete requires an empty folder, which is why files and
            // subfolders are removed first.
            Directory.Delete(path);
        }

        /// <summary>
        /// Safely delete a directory without throwing any exceptions if a
        /// file or directory is locked.
        /// </summary>
        /// <param name="path">The path to delete.</param>
        public static void SafeDelete(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            // Delete the files
            foreach (string file in Directory.GetFiles(path))
            {
                // Each failure is ignored on its own, so the remaining files are still attempted.
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                SafeDelete(dir);
            }

            try
            {
                // Fails silently if anything inside could not be removed, leaving the folder in
                // place.
                Directory.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies all of the files from the source location to the destination,
        /// but only for the file names that exist in the reference location.  The 
        /// function is recursive.
        /// </summary>
        /// <param name="refDir">The reference directory.</param>
        /// <param name="srcDir">path to copy from</param>
        /// <param name="dstDir">path to copy to</param>
        public static void CopyRefFiles(string refDir, string srcDir, string dstDir)
        {
            // Make sure the reference directory exists
            if (!Directory.Exists(refDir))
            {
                // A missing reference directory means nothing is copied and the destination is not
                // created.
                return;
            }

            // Make sure the destination directory exists
            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }

            // Copy all of the files from the sources to the destination as
            // defined by the reference directory
            foreach (string srcName in Directory.GetFiles(refDir))
            {
                // Get just the name and leave off the path. Files that exist
                // in the src and destination should only be the names, not
                // the full path.
                string fileName = Path.GetFileName(srcName);

                // Get the name of the src and destination
                string originalFile = srcDir + "\\" + fileName;
                string newFile = dstDir + "\\" + fileName;

                // Don't delete original if it plain doesn't exist
                if (File.Exists(originalFile))
                {
                    // If the destination exists already, delete it first
                    if (File.Exists(newFile))
                    {
                        // File.Copy without the overwrite flag throws when the target exists, so
                        // the old copy is deleted first.
                        File.Delete(newFile);
                    }

                    // Now do the copy for this file
                    File.Copy(originalFile, newFile);
                }
            }

            // Now make sure we recursively dive into sub-directories to
            // do the same thing as what we did in the root directory.
            foreach (string refSubDir in Directory.GetDirectories(refDir))
            {
                // Get just the sub-directory name and leave off the path
                // dir. Files that exist in the src and destination should 
                // only be the names not the full path directories.
                string subDirName = Path.GetFileName(refSubDir);

                string srcSubDir = srcDir + "\\" + subDirName;
                string dstSubDir = dstDir + "\\" + subDirName;

                // Reference subfolders with no counterpart in the source are skipped, and no
                // destination folder is created for them.
                if (Directory.Exists(srcSubDir))
                {
                    // Now recursively invoke this function for this directory
                    CopyRefFiles(refSubDir, srcSubDir, dstSubDir);
                }
            }
        }
    }
}
