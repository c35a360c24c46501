/*
 * File-system helpers for locating the calling assembly's folder, deleting a directory tree and
 * copying selected entries between trees. DeleteDir stops at the first failing delete. SafeDelete
 * ignores each failure and keeps going, so it removes whatever it can. CopyRefFiles uses a
 * reference tree only for its names and calls DeleteDir to replace whole subdirectories in the
 * destination.
 */
using System;
using System.IO;
using System.Reflection;

namespace SolbeVex.StationManager.WinService
{
    static class DirectoryHelper
    {
        public static string GetCurrentDirectory()
        {
            // The assembly that called this method is used; its CodeBase is a URI, and LocalPath
            // turns it into a file path whose directory is returned.
            Assembly executingAssembly = Assembly.GetCallingAssembly();
            string codeBase = executingAssembly.CodeBase;
            Uri uri = new Uri(codeBase);
            return Path.GetDirectoryName(uri.LocalPath);
        }

        public static void DeleteDir(string dirToDelete)
        {
            if (Directory.Exists(dirToDelete))
            {
                // Files go first, then subdirectories recursively, then the emptied directory
                // itself, because Directory.Delete without the recursive flag fails on a non-empty
                // directory.
                string[] files = Directory.GetFiles(dirToDelete);
                foreach (string file in files)
                {
                    File.Delete(file);
                }
                string[] dirs = Directory.GetDirectories(dirToDelete);
                foreach (string dir in dirs)
                {
                    DeleteDir(dir);
                }
                Directory.Delete(dirToDelete);
            }
        }

        public static void SafeDelete(string path)
        {
            if (Directory.Exists(path))
            {
                var files = Directory.GetFiles(path);
                foreach (string file in files)
                {
                    try
                    {
                        // A locked file is left in place, which in turn makes the Directory.Delete
                        // below fail and be ignored.
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
                var dirs = Directory.GetDirectories(path);
                foreach (var dir in dirs)
                {
                    SafeDelete(dir);
                }
                try
                {
                    Directory.Delete(path);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Example: ref holds a.dll and lib/b.dll, and src holds a.dll, c.dll and lib/b.dll; dst
        /// then receives a.dll and lib/b.dll but not c.dll.
        /// </summary>
        public static void CopyRefFiles(string refDir, string srcDir, string dstDir)
        {
            if (Directory.Exists(refDir))
            {
                var files = Directory.GetFiles(refDir);
                foreach (string f in files)
                {
                    string name = Path.GetFileName(f);
                    string src = srcDir + "\\" + name;
                    string dst = dstDir + "\\" + name;
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst))
                        {
                            File.Delete(dst);
                        }
                        File.Copy(src, dst);
                    }
                }
                var dirs = Directory.GetDirectories(refDir);
                foreach (var d in dirs)
                {
                    string name = Path.GetFileName(d);
                    string src = srcDir + "\\" + name;
                    string dst = dstDir + "\\" + name;
                    if (Directory.Exists(src))
                    {
                        if (Directory.Exists(dst))
                        {
                            // An existing destination subdirectory is deleted as a whole, so files
                            // found only in dst are lost before the copy.
                            DeleteDir(dst);
                        }
                        Directory.CreateDirectory(dst);
                        CopyRefFiles(d, src, dst);
                    }
                }
            }
        }
    }
}
