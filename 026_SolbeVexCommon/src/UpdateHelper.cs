using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace SolbeVex.Common
{
    /// <summary>
    /// Downloads and unpacks update packages (*.alredor.gz: the Station Manager, its client and
    /// the add-ins).
    /// Package format: a gzip-compressed tar archive (POSIX ustar or GNU tar) of the files, with
    /// paths relative to the folder the package is unpacked into, as made by
    ///     tar -czf Name.alredor.gz -C &lt;folder&gt; .
    /// Regular files and folders are unpacked (GNU long names included); other entries (links,
    /// devices) are skipped. Existing files are overwritten. Absolute paths and ".." are refused.
    /// </summary>
    public static class UpdateHelper
    {
        private const int BlockSize = 512;

        /// <summary>
        /// Downloads the package at the url to the path, replacing the file there only once the
        /// whole package has arrived. The timeout applies to the answer and to each read.
        /// </summary>
        public static void DownloadUpdate(string url, string path, TimeSpan timeout)
        {
            WebRequest request = WebRequest.Create(url);
            request.Timeout = (int)timeout.TotalMilliseconds;
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.ReadWriteTimeout = request.Timeout;
            }

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string partPath = path + ".part";
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(partPath))
            {
                input.CopyTo(output);
            }
            File.Delete(path);
            File.Move(partPath, path);
        }

        /// <summary>
        /// Unpacks the package into the folder, creating it when missing.
        /// </summary>
        public static void ExtractUpdate(string package, string dir)
        {
            Directory.CreateDirectory(dir);
            using (var gzip = new GZipStream(File.OpenRead(package), CompressionMode.Decompress))
            {
                var header = new byte[BlockSize];
                string longName = null;
                while (ReadFully(gzip, header, header.Length) && header[0] != 0)
                {
                    string name = ReadString(header, 0, 100);
                    if (longName != null)
                    {
                        name = longName;
                        longName = null;
                    }
                    else if (Encoding.ASCII.GetString(header, 257, 6) == "ustar\0" && header[345] != 0)
                    {
                        name = ReadString(header, 345, 155) + "/" + name;
                    }
                    long size = Convert.ToInt64(ReadString(header, 124, 12).Trim(' ', '\0'), 8);
                    char type = (char)header[156];

                    if (type == 'L')
                    {
                        var nameBytes = new byte[size];
                        ReadFully(gzip, nameBytes, nameBytes.Length);
                        longName = ReadString(nameBytes, 0, nameBytes.Length);
                        Skip(gzip, Padding(size));
                        continue;
                    }

                    if (Path.IsPathRooted(name) || name.Split('/').Contains(".."))
                    {
                        throw new InvalidDataException("Package entry outside the target folder: " + name);
                    }
                    string target = Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar));

                    if (type == '5')
                    {
                        Directory.CreateDirectory(target);
                    }
                    else if (type == '0' || type == '\0')
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (FileStream output = File.Create(target))
                        {
                            Copy(gzip, output, size);
                        }
                        Skip(gzip, Padding(size));
                        continue;
                    }
                    Skip(gzip, size + Padding(size));
                }
            }
        }

        private static long Padding(long size)
        {
            return (BlockSize - size % BlockSize) % BlockSize;
        }

        private static string ReadString(byte[] buffer, int offset, int length)
        {
            int end = Array.IndexOf(buffer, (byte)0, offset, length);
            return Encoding.UTF8.GetString(buffer, offset, (end < 0 ? offset + length : end) - offset);
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    if (done == 0)
                    {
                        return false;
                    }
                    throw new EndOfStreamException("Truncated package");
                }
                done += read;
            }
            return true;
        }

        private static void Copy(Stream input, Stream output, long count)
        {
            var buffer = new byte[81920];
            while (count > 0)
            {
                int chunk = (int)Math.Min(buffer.Length, count);
                if (!ReadFully(input, buffer, chunk))
                {
                    throw new EndOfStreamException("Truncated package");
                }
                output.Write(buffer, 0, chunk);
                count -= chunk;
            }
        }

        private static void Skip(Stream input, long count)
        {
            Copy(input, Stream.Null, count);
        }
    }
}
