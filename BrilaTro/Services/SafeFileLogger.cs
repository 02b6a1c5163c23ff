/*
 * Appends text to a log file so that several threads and processes can write to one path without
 * interleaving. A process-wide lock orders callers within one process, and a machine-wide named
 * mutex derived from the path coordinates with other processes. Only the holder of both writes.
 * Lock timeouts, mutex errors and IO errors are swallowed rather than passed to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace BrilaTro.Services
{
    public static class SafeFileLogger
    {
        private static readonly object _localLock = new object();

        public static void AppendText(string path, string contents, Encoding? encoding = null, string? logCaller = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            if (!string.IsNullOrWhiteSpace(logCaller))
                contents = "[" + logCaller + "] " + contents;

            // Backslashes are reserved in mutex names, so separators become underscores, and
            // uppercasing lets paths that differ only in case share one mutex; for example,
            // C:\logs\a.txt becomes C__LOGS_A.TXT.
            var pathKey = path.ToUpperInvariant().Replace("\\", "_").Replace(":", "_").Replace("/", "_");
            // Keeps the last 200 characters, where the file name sits, so long paths stay within
            // the system limit on object name length.
            if (pathKey.Length > 200) 
                pathKey = pathKey.Substring(pathKey.Length - 200);
            var mutexName = "Global\\TortadorLog_" + pathKey;

            lock(_localLock)
            {
                Mutex? mutex = null;
                bool hasLock = false;
                try
                {
                    mutex = new Mutex(false, mutexName);
                    try
                    {
                        // Waits at most 300 ms. On timeout hasLock stays false, and this entry is
                        // dropped without being written.
                        hasLock = mutex.WaitOne(300, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        hasLock = true; // Acquired because the previous owner crashed
                    }
                    
                    if (hasLock)
                    {
                        EnsureDirectoryAndWrite(path, contents, encoding);
                    }
                }
                catch
                {
                    // mutex errors ignored safely
                }
                finally
                {
                    if (hasLock && mutex != null)
                    {
                        try { mutex.ReleaseMutex(); } catch { }
                    }
                    if (mutex != null)
                    {
                        try { mutex.Dispose(); } catch { }
                    }
                }
            }
        }

        private static void EnsureDirectoryAndWrite(string path, string contents, Encoding? encoding)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                
                var bytes = (encoding ?? Encoding.UTF8).GetBytes(contents);
                // Tries up to three times. Each of the first two IOExceptions waits 50 ms and
                // retries, and a third reaches the outer catch, which discards the entry.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try 
                    {
                        // FileShare.ReadWrite lets readers and other writers keep the file open
                        // while this append runs.
                        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                        break;
                    } 
                    catch (IOException) when (attempt < 2) 
                    { 
                        Thread.Sleep(50); 
                    }
                }
            }
            catch 
            {
                // Consume logging IO errors
            }
        }
    }
}
