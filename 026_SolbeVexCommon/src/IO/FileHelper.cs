using System;
using System.IO;
using System.Threading;

namespace SolbeVex.Common.IO {
    public class FileHelper {
        /// <summary>
        /// With maxTries of 0 or less no attempt is made and a bare IOException is thrown.
        /// </summary>
        public static void DeleteFile(string filename, int maxTries, int maxTryDelayMS) {
            Exception LastException = new IOException();
            for (int i = 0; i < maxTries; ++i) {
                try {
                    File.Delete(filename);
                    return;
                } catch (Exception e) {
                    LastException = e;
                    // Still locked, must retry
                    // Sneaky way to force a delay with no catchable exception.
                    Thread.Sleep(maxTryDelayMS);
                }
            }

            // Throws the last failure, losing the earlier ones and the original stack trace.
            throw LastException;
        }

        /// <summary>
        /// Deletes an existing destination first because File.Move on this framework won't
        /// overwrite, so a failed move can leave the destination gone and the source unchanged.
        /// </summary>
        public static void MoveFile(string srcfilename, string dstfilename, int maxTries, int maxTryDelayMS) {
            Exception LastException = new IOException();
            for (int i = 0; i < maxTries; ++i) {
                try {
                    if (File.Exists(dstfilename)) {
                        File.Delete(dstfilename);
                    }

                    File.Move(srcfilename, dstfilename);
                    return;
                } catch (Exception e) {
                    LastException = e;
                    // Still locked, must retry
                    // Sneaky way to force a delay with no catchable exception.
                    Thread.Sleep(maxTryDelayMS);
                }
            }

            throw LastException;
        }
    }
}
