using System;
using System.Text;
using System.IO;
using System.Net;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// Handles downloading files
    /// </summary>
    public static class DownloadHelper
    {

        /// <summary>
        /// Download content from an address into a stream
        /// </summary>
        /// <param name="address">Address of download</param>
        /// <param name="stream">Stream to be downloaded on</param>
        /// <param name="timeout">Download timeout</param>
        public static void DownloadStream(string address, Stream stream, TimeSpan timeout)
        {
            WebRequest request = WebRequest.Create(address);
            // Timeout is in milliseconds and limits GetResponse. For HTTP requests, reads from the
            // response stream are governed by ReadWriteTimeout instead.
            request.Timeout = (int)timeout.TotalMilliseconds;

            WebResponse v_response = request.GetResponse();

            using (Stream s = v_response.GetResponseStream())
            {
                // ~256k block
                byte[] buf = new byte[256 * 1024];
                int readLen;
                // Copies in 256 KB chunks until Read returns 0, which marks the end of the
                // response.
                while ((readLen = s.Read(buf, 0, buf.Length)) > 0)
                {
                    // The target stream is written from its current position and is not rewound
                    // afterwards.
                    stream.Write(buf, 0, readLen);
                }
            }

            v_response.Close();
        }

        /// <summary>
        /// Read text data directly from an address
        /// </summary>
        /// <param name="address">Address of download</param>
        /// <param name="encoding">Encoding used to decode file bytes to string</param>
        /// <param name="timeout">Download timeout</param>
        /// <returns>Downloaded content as string</returns>
        public static string DownloadString(string address, Encoding encoding, TimeSpan timeout)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DownloadStream(address, ms, timeout);
                // ToArray returns every byte written, whatever the stream's position after the
                // download.
                return encoding.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Download a file
        /// </summary>
        /// <param name="address">Address of download</param>
        /// <param name="fileName">Path of the file to write to</param>
        /// <param name="timeout">Download timeout</param>
        public static void DownloadFile(string address, string fileName, TimeSpan timeout)
        {
            WebRequest request = WebRequest.Create(address);
            request.Timeout = (int)timeout.TotalMilliseconds;

            WebResponse v_response = request.GetResponse();
            try
            {
                using (Stream s = v_response.GetResponseStream())
                {
                    // FileMode.Create truncates an existing file, so a failed download leaves a
                    // partial file behind.
                    using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Write))
                    {
                        // ~256k block
                        byte[] buf = new byte[256 * 1024];
                        int readLen;
                        while ((readLen = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, readLen);
                        }
                    }
                }
            }
            finally
            {
                // The response is closed even when creating or writing the file throws.
                v_response.Close();
            }
        }

    }
}
