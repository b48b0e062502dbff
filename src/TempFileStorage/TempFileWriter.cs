/*
 * Writes a byte array to a new, randomly named file in a given directory and returns that file's
 * name. Meanwhile, one shared cleaner deletes files older than an hour from the directory it was
 * first given. WriteTempFile hands its directory to the cleaner the first time it runs.
 * CreateUniqueFile then picks an unused name under a lock and creates the file, and the caller
 * writes the bytes and closes the stream. The cleaner is a lazily created singleton guarded by
 * syncRoot, and its timer sweeps the directory right away and then every ten minutes.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

using LookupStrings;
using RuntimeSupport;
namespace TempFileStorage
{
    internal class TempFileWriter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string WriteTempFile(string directory, byte[] data)
        {
            // Directory starts as an empty string, so this check is true until the first
            // SetDirectory call. If two threads race here, SetDirectory keeps only the first
            // directory, because it returns once the timer exists.
            if (TempFileWriter.GetCleaner().Directory.Length == 0)
            {
                TempFileWriter.ApplyDirectory(TempFileWriter.TempFileCleaner.GetInstance(), directory);
            }
            string result;
            Stream stream = null;
            try
            {
                string path;
                // result receives only the generated file name, without the directory, and that
                // name is what the caller gets back.
                stream = TempFileWriter.CreateUniqueFile(directory, out path, out result);
                TempFileWriter.WriteBytes(stream, data, 0, data.Length);
                // Nulling the stream after a successful Close keeps the finally block from closing
                // it twice. If WriteBytes throws, the finally block closes the partly written
                // file, which is left on disk for the cleaner.
                stream.Close();
                stream = null;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Stream CreateUniqueFile(string directory, out string path, out string fileName)
        {
            Stream result = null;
            Type lockObject = null;
            bool lockTaken = false;
            try
            {
                // Locking on the type object serializes picking and creating names within this
                // process. Two threads therefore cannot both see the same name as free and create
                // it.
                Monitor.Enter(lockObject = typeof(TempFileWriter), ref lockTaken);
                // The seed comes from the current millisecond, so it is one of 1000 values from 0
                // to 999.
                Random random = new Random(DateTime.Now.Millisecond);
                FileInfo fileInfo;
                // Each try builds the name from a table prefix, a random non-negative int and a
                // table suffix, and repeats until no file exists at that path.
                do
                {
                    int number = random.Next();
                    fileName = TempFileWriter.ConcatStrings(StringTable.GetString(6400), number.ToString(), StringTable.GetString(6414));
                    path = directory + System.IO.Path.DirectorySeparatorChar.ToString() + fileName;
                    fileInfo = new FileInfo(path);
                }
                while (fileInfo.Exists);
                // FileInfo.Create returns an open read/write FileStream, and the caller owns it
                // and must close it.
                result = fileInfo.Create();
            }
            finally
            {
                if (lockTaken)
                {
                    TempFileWriter.ReleaseLock(lockObject);
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TempFileWriter()
        {
            // Makes sure the string table is loaded before StringTable lookups run.
            TempFileWriter.InitializeDependencies();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TempFileWriter.TempFileCleaner GetCleaner()
        {
            return TempFileWriter.TempFileCleaner.GetInstance();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyDirectory(TempFileWriter.TempFileCleaner cleaner, string directory)
        {
            cleaner.SetDirectory(directory);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteBytes(Stream stream, byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string ConcatStrings(string first, string second, string third)
        {
            return first + second + third;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ReleaseLock(object lockObject)
        {
            Monitor.Exit(lockObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InitializeDependencies()
        {
            Initializer.LoadStrings();
        }

        private class TempFileCleaner
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static TempFileWriter.TempFileCleaner GetInstance()
            {
                TempFileWriter.TempFileCleaner cleaner = null;
                object lockObject = null;
                bool lockTaken = false;
                try
                {
                    // The null check and the creation both happen under syncRoot, so concurrent
                    // first calls still share one instance.
                    Monitor.Enter(lockObject = TempFileWriter.TempFileCleaner.syncRoot, ref lockTaken);
                    if (TempFileWriter.TempFileCleaner.instance == null)
                    {
                        TempFileWriter.TempFileCleaner.instance = new TempFileWriter.TempFileCleaner();
                    }
                    cleaner = TempFileWriter.TempFileCleaner.instance;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                return cleaner;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private void RemoveExpiredFiles(object state)
            {
                // Runs on a thread-pool thread for each timer tick and lists only the top level of
                // the directory, not subfolders.
                string[] files = TempFileWriter.TempFileCleaner.GetFiles(this.Directory);
                foreach (string file in files)
                {
                    DateTime creationTime = File.GetCreationTime(file);
                    DateTime now = TempFileWriter.TempFileCleaner.GetCurrentTime();
                    TimeSpan age = now.Subtract(creationTime);
                    // A file is deleted once it is more than one hour old. For example, a file
                    // created at 10:00 survives the 10:55 sweep and is removed at 11:05, when its
                    // age is about 1.08 hours.
                    if (age.TotalHours > 1d)
                    {
                        // Deletion errors, such as a file still open or already removed, are
                        // swallowed so the remaining files are still processed, and the file is
                        // tried again on the next tick.
                        try
                        {
                            TempFileWriter.TempFileCleaner.DeleteFile(file);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            public string Directory
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.directory;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetDirectory(string directory)
            {
                lock (TempFileWriter.TempFileCleaner.syncRoot)
                {
                    if (this.timer != null)
                        return;
                    this.directory = directory;
                    // A due time of 0 runs the first sweep immediately, and a period of 600000 ms
                    // repeats it every ten minutes. The field holds the timer so it keeps firing.
                    this.timer = new System.Threading.Timer(this.RemoveExpiredFiles, null, 0, 600000);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            static TempFileCleaner()
            {
                // syncRoot is created here, before GetInstance or SetDirectory can lock on it.
                Initializer.LoadStrings();
                TempFileWriter.TempFileCleaner.instance = null;
                TempFileWriter.TempFileCleaner.syncRoot = new object();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static string[] GetFiles(string directory)
            {
                return System.IO.Directory.GetFiles(directory);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static DateTime GetCurrentTime()
            {
                return DateTime.Now;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void DeleteFile(string path)
            {
                File.Delete(path);
            }

            private static TempFileWriter.TempFileCleaner instance;

            private static readonly object syncRoot;

            private System.Threading.Timer timer;

            private string directory = string.Empty;
        }
    }
}
