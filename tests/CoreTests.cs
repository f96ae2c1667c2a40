/*
 * xUnit tests that drive the core library's configuration, logging, compression and patch hashing,
 * hashing and URL helpers, timing, thread pool, UI invoker and queues through their public
 * behaviour. Each file-based test works in its own directory from TempDir. The process-wide
 * Logger, PerformanceTracker.DefaultOutput and VirtualThreadManager thread counts are shared with
 * every other test, so the tests assert with Contains rather than whole-log equality and restore
 * what they change. Waiting on background work goes through NetTests.WaitFor, and the UI test runs
 * its own message loop thread.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using pelrerex.chat.core.config;
using pelrerex.chat.core.data;
using pelrerex.chat.core.diag;
using pelrerex.chat.core.io;
using pelrerex.chat.core.patcher;
using pelrerex.chat.core.security;
using pelrerex.chat.core.threading;
using pelrerex.chat.core.ui;
using pelrerex.chat.core.util;
using pelrerex.chat.core.web;
using Xunit;

namespace pelrerex.chat.tests
{
    public class CoreTests
    {
        /// <summary>
        /// A fresh, uniquely named directory per call keeps tests from seeing each other's files.
        /// It is never deleted.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pelrerex-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ConfigFileStoresTypedValuesOtherThanDefaultsAndReloadsThem()
        {
            string dir = TempDir();
            ConfigFile config = new ConfigFile(dir, "user");
            config.Load();
            // The third argument is the default. Values equal to it are not stored, which is why
            // "quality" (3, 3) is absent and "audio" counts 5: device, rate, gain, level and vox.
            config.SetValue("audio", "device", "", "mic");
            config.SetValue("audio", "rate", 8000, 16000);
            config.SetValue("audio", "gain", 1.0f, 1.5f);
            config.SetValue("audio", "level", 0.0, 0.25);
            config.SetValue("audio", "vox", false, true);
            config.SetValue("audio", "quality", 3, 3);
            config.SetValue("recent", "servers", new StringCollection { "a", "b" });
            // Setting the value back to its default removes it, and its now-empty group with it.
            // That leaves 2 groups: audio and recent.
            config.SetValue("gone", "value", "", "x");
            config.SetValue("gone", "value", "", "");
            Assert.Equal(2, config.GroupCount);
            Assert.Equal(5, config.GetValueCount("audio"));
            config.SetValue("audio", "removed", 0, 1);
            // Removed before Save, so the key never reaches the file.
            config.RemoveValue("audio", "removed");
            config.Save();

            // The directory-and-name constructor evidently writes to name + ".cfg", since this
            // reload by full path finds the values.
            ConfigFile reloaded = new ConfigFile(Path.Combine(dir, "user.cfg"));
            reloaded.Load();
            Assert.Equal("mic", reloaded.GetValue("audio", "device", ""));
            Assert.Equal(16000, reloaded.GetValue("audio", "rate", 8000));
            Assert.Equal(1.5f, reloaded.GetValue("audio", "gain", 1.0f));
            Assert.Equal(0.25, reloaded.GetValue("audio", "level", 0.0));
            Assert.True(reloaded.GetValue("audio", "vox", false));
            Assert.Equal(3, reloaded.GetValue("audio", "quality", 3));
            Assert.Equal(new[] { "a", "b" }, reloaded.GetValue("recent", "servers", new StringCollection()).Cast<string>());
            // "device" holds "mic", which cannot be read as an int, so the supplied default 9
            // comes back.
            Assert.Equal(9, reloaded.GetValue("audio", "device", 9));
            reloaded.RemoveGroup("recent");
            Assert.Equal(1, reloaded.GroupCount);
        }

        [Fact]
        public void ConfigFileStartsEmptyWhenTheFileIsMissingOrMalformed()
        {
            string dir = TempDir();
            // Truncated XML: loading must fall back to an empty config, the same as a missing
            // file.
            File.WriteAllText(Path.Combine(dir, "bad.cfg"), "<config><audio>");
            foreach (string name in new[] { "missing.cfg", "bad.cfg" })
            {
                ConfigFile config = new ConfigFile(Path.Combine(dir, name));
                config.Load();
                Assert.Equal(0, config.GroupCount);
                Assert.Equal(7, config.GetValue("audio", "rate", 7));
            }
        }

        [Fact]
        public void ProcessLogWritesEntriesExceptionsAndExit()
        {
            // Logger is one log for the whole process, and other tests also write to it, so only
            // fragments are checked.
            Logger.Log("entry {0}", 1);
            Logger.LogTimeStamp("stamped {0}", 2);
            // Braces in an exception message must come out literally, not be taken as format
            // placeholders.
            Logger.ReleaseException(new InvalidOperationException("released {failure}"));
            Logger.DebugException(new InvalidOperationException("debug failure"));
            string log = Logger.GetLogSnapshot();
            Assert.Contains(": START]", log);
            Assert.Contains("entry 1", log);
            Assert.Contains(": stamped 2]", log);
            Assert.Contains("released {failure}", log);
            Assert.Contains("debug failure", log);

            // With auto-close on, an entry is in the snapshot as the final line right after Log,
            // without an explicit flush.
            Logger.IsAutoCloseEnabled = true;
            Logger.Log("closed entry");
            Logger.IsAutoCloseEnabled = false;
            Assert.EndsWith("closed entry" + Environment.NewLine, Logger.GetLogSnapshot());
            Logger.LogExit();
            Assert.EndsWith("*** STANDARD EXIT - END OF FILE ***]" + Environment.NewLine, Logger.GetLogSnapshot());
        }

        class HookedLogger : BaseLogger
        {
            public int Opened, Closing, Closed;
            public HookedLogger(string path, bool backup) : base(path, backup) { }
            /// <summary>
            /// A fixed time text makes the stamped line predictable: "[NOW] stamp".
            /// </summary>
            protected override string GetFormattedDateTime(DateTime dt) { return "NOW"; }
            protected override void OnOpened() { Opened++; }
            protected override void OnClosing() { Closing++; }
            protected override void OnClosed() { Closed++; }
        }

        [Fact]
        public void InstanceLogWritesThroughItsHooksAndBacksUpThePreviousFile()
        {
            string dir = TempDir();
            string first = Path.Combine(dir, "sub", "a.log"), second = Path.Combine(dir, "b.log");
            // The "sub" directory does not exist yet, so the logger must create it before opening
            // the file.
            HookedLogger log = new HookedLogger(first, false);
            log.Log("line {0}", 1);
            log.LogTimeStamp("stamp");
            log.Flush();
            // Changing the path closes a.log and opens b.log. That accounts for two of each hook
            // call by Dispose, and the snapshot below holds only the new file's lines.
            log.FullPath = second;
            Assert.Equal("line 1" + Environment.NewLine + "[NOW] stamp" + Environment.NewLine, File.ReadAllText(first));
            log.Log("other");
            log.Flush();
            Assert.Equal("other" + Environment.NewLine, log.GetSnapshot());
            log.Dispose();
            Assert.Equal(new[] { 2, 2, 2 }, new[] { log.Opened, log.Closing, log.Closed });

            // With backup on, the existing a.log is moved to a.log.bak before the new file is
            // written, so the old lines survive there.
            using (BaseLogger backup = new BaseLogger(first, true))
                backup.Log("fresh");
            Assert.Equal("fresh" + Environment.NewLine, File.ReadAllText(first));
            Assert.StartsWith("line 1", File.ReadAllText(first + ".bak"));
        }

        [Fact]
        public void CompressionFileCompressesHashesChunksAndSaves()
        {
            string dir = TempDir(), path = Path.Combine(dir, "data.bin");
            // 30000 'a' plus "tail" is 30004 highly repetitive bytes, so compression must get them
            // under 3000.
            byte[] data = Encoding.ASCII.GetBytes(new string('a', 30000) + "tail");
            File.WriteAllBytes(path, data);

            CompressionFile file = new CompressionFile(path, CompressionFile.CompressionState.Uncompressed);
            Assert.Equal("data.bin", file.FileName);
            // FileHash is the MD5 of the data in its current state. After compressing it equals
            // the hash of the compressed bytes, not the original.
            Assert.Equal(MD5.Create().ComputeHash(data), file.FileHash);
            file.FileState = CompressionFile.CompressionState.Compressed;
            Assert.True(file.FileSize < data.Length / 10);
            Assert.Equal(MD5.Create().ComputeHash(file.FileData), file.FileHash);
            file.FileState = CompressionFile.CompressionState.Uncompressed;
            Assert.Equal(data, file.FileData);

            // Index 1 is the last chunk, of length 30004 − ChunkSize, so the test relies on
            // ChunkSize < 30004 ≤ 2 × ChunkSize. Indexes outside the chunk list give null rather
            // than throwing.
            file.BuildFileChunks(PatchInfo.ChunkSize);
            Assert.Equal(1, file[1].ChunkIndex);
            Assert.Equal(data.Length - PatchInfo.ChunkSize, file[1].ChunkData.Length);
            Assert.Equal(MD5.Create().ComputeHash(file[1].ChunkData), file[1].ChunkHash);
            Assert.Null(file[2]);
            Assert.Null(file[-1]);

            CompressionFile copy = new CompressionFile();
            copy.LoadData(CompressionFile.CompressData(data), CompressionFile.CompressionState.Compressed);
            copy.FileState = CompressionFile.CompressionState.Uncompressed;
            copy.SaveFile(path + ".out");
            Assert.Equal(data, File.ReadAllBytes(path + ".out"));
            // Data of unknown state that is declared uncompressed stays as it is.
            copy.LoadData(data, CompressionFile.CompressionState.Unknown);
            copy.FileState = CompressionFile.CompressionState.Uncompressed;
            Assert.Equal(data, copy.FileData);

            // A missing file gives null data from the constructor, but LoadFile throws.
            // Assert.Throws needs the exact type, plain Exception.
            Assert.Null(new CompressionFile(Path.Combine(dir, "missing"), CompressionFile.CompressionState.Uncompressed).FileData);
            Assert.Throws<Exception>(() => copy.LoadFile(Path.Combine(dir, "missing"), CompressionFile.CompressionState.Uncompressed));
        }

        /// <summary>
        /// Builds a named file in memory only, so the RequiredFiles tests need no disk.
        /// </summary>
        static CompressionFile Named(string name, string text)
        {
            CompressionFile file = new CompressionFile();
            file.LoadData(Encoding.ASCII.GetBytes(text), CompressionFile.CompressionState.Uncompressed);
            file.FileName = name;
            return file;
        }

        [Fact]
        public void RequiredFilesHashDoesNotDependOnOrder()
        {
            RequiredFiles one = new RequiredFiles(), two = new RequiredFiles();
            one.AddFile(Named("a.dll", "A"));
            one.AddFile(Named("b.dll", "B"));
            two.AddFile(Named("b.dll", "B"));
            two.AddFile(Named("a.dll", "A"));
            // CompleteHash is only recomputed on this call, so it must follow every add or remove.
            one.UpdateCompleteFileHash();
            two.UpdateCompleteFileHash();
            Assert.Equal(one.CompleteHash, two.CompleteHash);
            Assert.Equal(new[] { "a.dll", "b.dll" }, two.GetFiles().ConvertAll(f => f.FileName));
            Assert.Null(two["c.dll"]);

            two.RemoveFile(two["b.dll"]);
            two.UpdateCompleteFileHash();
            Assert.NotEqual(one.CompleteHash, two.CompleteHash);
            string a_hash = Hasher.HashToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("A")));
            // With a.dll alone, CompleteHash is the MD5 of the ASCII hex string of a.dll's MD5.
            // Files are kept sorted by name, which makes the result independent of insertion
            // order.
            Assert.Equal(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(a_hash)), two.CompleteHash);
        }

        [Fact]
        public void HasherConvertsAndComparesHashes()
        {
            byte[] data = Encoding.ASCII.GetBytes("abc");
            string text = Hasher.DataToHashString(MD5.Create(), data);
            // The well-known MD5 of "abc", in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", text);
            Assert.Equal(text, Hasher.HashToString(Hasher.StringToHash(text)));
            // An odd final character is dropped: "abc" parses only "ab" to 0xab, while the single
            // character "a" gives null.
            Assert.Equal(new byte[] { 0xab }, Hasher.StringToHash("abc"));
            Assert.Null(Hasher.StringToHash("a"));
            Assert.Equal(string.Empty, Hasher.HashToString(null));
            Assert.Equal(0, Hasher.CompareHash(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.Equal(-1, Hasher.CompareHash(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            // Length decides first: the three-byte array is greater even though 2 < 3 at index 1.
            // A null array compares below an empty one.
            Assert.Equal(1, Hasher.CompareHash(new byte[] { 1, 2, 0 }, new byte[] { 1, 3 }));
            Assert.Equal(-1, Hasher.CompareHash(null, new byte[0]));
        }

        [Fact]
        public void UrlEncoderEscapesReservedAndUnsafeCharacters()
        {
            // Hex is lowercase and é becomes the single byte %e9. The "safe" variant leaves the
            // space alone, and the static forms differ on '~', which only SEncodeUrl escapes.
            Assert.Equal("a%20b%2fc%3f%e9%0a", new UrlEncoder().EncodeUrl("a b/c?\u00e9\n"));
            Assert.Equal("a b%2fc%3f%e9%0a", new UrlEncoder().EncodeSafeUrl("a b/c?\u00e9\n"));
            Assert.Equal("x%7e", UrlEncoder.SEncodeUrl("x~"));
            Assert.Equal("x~%40", UrlEncoder.SEncodeSafeUrl("x~@"));
        }

        [Fact]
        public void PerformanceTrackerSharesTotalsAndReportsWhereDefaultOutputSays()
        {
            // Console.Out is process-wide, so the capture is undone in finally even if an
            // assertion fails.
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                string name = "tracked-" + Guid.NewGuid();
                PerformanceTracker.TrackerOutput[] outputs = {
                    PerformanceTracker.TrackerOutput.Console, PerformanceTracker.TrackerOutput.Log, PerformanceTracker.TrackerOutput.None };
                foreach (PerformanceTracker.TrackerOutput output in outputs)
                {
                    PerformanceTracker.DefaultOutput = output;
                    // With a 5 ms threshold, a 30 ms sleep is over it and gets reported where
                    // DefaultOutput points. The 10000 ms tracker below stays under its threshold
                    // and reports nothing.
                    PerformanceTracker tracker = new PerformanceTracker(name + output, 5);
                    tracker.Start();
                    Thread.Sleep(30);
                    Assert.True(tracker.Stop() >= 5);
                }
                PerformanceTracker quick = new PerformanceTracker(name + "Quick", 10000);
                PerformanceTracker.DefaultOutput = PerformanceTracker.TrackerOutput.Console;
                quick.Start();
                quick.Stop();
                Assert.Contains("[PT->" + name + "Console] took", captured.ToString());
                Assert.DoesNotContain(name + "Log", captured.ToString());
                Assert.DoesNotContain(name + "Quick", captured.ToString());
                // The log is flushed before the snapshot so the tracker's "Log" report is in it.
                Logger.LogFlush();
                Assert.Contains("[PT->" + name + "Log] took", Logger.GetLogSnapshot());
                Assert.DoesNotContain(name + "None", Logger.GetLogSnapshot() + captured);

                // A new tracker with an existing name sees the time already accumulated under that
                // name, so totals are shared by name.
                PerformanceTracker again = new PerformanceTracker(name + "Log");
                Assert.True(again.ElapsedMilliseconds >= 5);
            }
            finally
            {
                Console.SetOut(console);
                PerformanceTracker.DefaultOutput = PerformanceTracker.TrackerOutput.Console;
            }
        }

        class CountingJob : IVirtualThread
        {
            public int Runs;
            public bool Busy;
            public WaitCallback GetThreadHandler() { return state => Interlocked.Increment(ref Runs); }
            public bool IsThreadBusy() { return Busy; }
        }

        [Fact]
        public void VirtualThreadManagerRunsIdleRegisteredJobs()
        {
            CountingJob job = new CountingJob(), busy = new CountingJob { Busy = true };
            // The manager is reachable by its id through GetManager until it is disposed, after
            // which the lookup throws.
            VirtualThreadManager manager = new VirtualThreadManager(4711, 10, true);
            try
            {
                Assert.Same(manager, VirtualThreadManager.GetManager(4711));
                manager.Register(job);
                manager.Register(busy);
                NetTests.WaitFor(() => job.Runs >= 3);
                manager.Unregister(job);
                // The first sleep lets any run already in progress finish. The second window must
                // then show no new runs.
                Thread.Sleep(100);
                int runs = job.Runs;
                Thread.Sleep(100);
                Assert.Equal(runs, job.Runs);
                // A job reporting itself busy is never run.
                Assert.Equal(0, busy.Runs);
            }
            finally
            {
                manager.Dispose();
            }
            Assert.Throws<Exception>(() => VirtualThreadManager.GetManager(4711));

            int min, max;
            VirtualThreadManager.GetThreadCount(out min, out max);
            // Thread counts are process-wide settings, restored to the saved values at the end.
            VirtualThreadManager.SetThreadCount(min + 1, max + 1);
            int new_min, new_max;
            VirtualThreadManager.GetThreadCount(out new_min, out new_max);
            Assert.Equal(new[] { min + 1, max + 1 }, new[] { new_min, new_max });
            VirtualThreadManager.SetPerProcessorThreadCount(1, 100);
            VirtualThreadManager.GetThreadCount(out new_min, out new_max);
            // Per-processor counts are multiplied by Environment.ProcessorCount: 1 and 100 become
            // ProcessorCount and 100 × ProcessorCount.
            Assert.Equal(new[] { Environment.ProcessorCount, Environment.ProcessorCount * 100 }, new[] { new_min, new_max });
            VirtualThreadManager.SetThreadCount(min, max);
        }

        [Fact]
        public void DelayedInvokationThreadInvokesQueuedCallsOnTheUiThread()
        {
            Form form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            // The form needs its own thread with a message loop so that queued calls can be
            // marshalled to it. Load signals once that loop is running.
            Thread ui = new Thread(() =>
            {
                form = new Form();
                form.Load += (s, e) => shown.Set();
                Application.Run(form);
            });
            ui.Start();
            Assert.True(shown.WaitOne(10000));
            DelayedInvokationThread invoker = DelayedInvokationThread.Instance;
            try
            {
                // Its thread must not keep the process alive once the program's own threads end.
                Assert.True(((Thread)typeof(DelayedInvokationThread).GetField("m_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(invoker)).IsBackground);
                invoker.DelayBetweenInvokationsInMilliseconds = 20;
                int calls = 0, thread = 0;
                Action<int> call = n => { calls += n; thread = Thread.CurrentThread.ManagedThreadId; };
                invoker.Queue(form, call, new object[] { 2 });
                invoker.Queue(form, (Action)(() => calls += 10));
                NetTests.WaitFor(() => calls == 12);
                // Queued calls run on the form's UI thread, not on the invoker's thread.
                Assert.Equal(ui.ManagedThreadId, thread);

                invoker.DelayBetweenInvokationsInMilliseconds = 1000;
                // The 1100 ms sleep lets the new 1000 ms delay take effect. The call queued next
                // is then dropped by Reset before its delay elapses, so 1500 ms later the total is
                // still 12.
                Thread.Sleep(1100);
                invoker.Queue(form, call, new object[] { 100 });
                invoker.Reset();
                Thread.Sleep(1500);
                Assert.Equal(12, calls);
            }
            finally
            {
                invoker.Dispose();
                // The form belongs to the UI thread, so it is closed through Invoke, which ends
                // Application.Run and lets the thread be joined.
                form.Invoke((Action)form.Close);
                ui.Join(10000);
            }
        }

        [Fact]
        public void QueuesHandItemsOverInOrder()
        {
            BlockingQueue<int> blocking = new BlockingQueue<int>();
            int got = 0;
            // The consumer blocks until two items have arrived.
            Thread consumer = new Thread(() => got = blocking.Dequeue() + blocking.Dequeue());
            consumer.Start();
            blocking.Enqueue(1);
            // Still blocked after only one item, so Join times out.
            Assert.False(consumer.Join(200));
            blocking.Enqueue(2);
            Assert.True(consumer.Join(10000));
            Assert.Equal(3, got);

            LockingQueue<string> locking = new LockingQueue<string>();
            // An empty LockingQueue returns null from Dequeue and Peek instead of blocking or
            // throwing.
            Assert.Null(locking.Dequeue());
            locking.Enqueue("a");
            locking.Enqueue("b");
            Assert.Equal("a", locking.Peek());
            Assert.Equal("a", locking.Dequeue());
            Assert.Equal(1, locking.Count);
            locking.Clear();
            Assert.Null(locking.Peek());
        }
    }
}
