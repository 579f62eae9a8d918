/*
 * Drives LogOwner and its loggers through their public calls, checking the new folder and header,
 * the entry format, entry and exit tracing, rotation over the numbered files .0 to .3, the file
 * picked on restart, and removal of symbolic links at the folder or file path. Open records the
 * owner's folder in _dir, which Dispose deletes after each test. Lines and Entries read with
 * sharing and strip time stamps so expected text compares exactly. Rotation runs on the thread
 * pool, so tests either poll with WaitFor or order the queued rotations with RunQueuedInTurn.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Logging.Tests
{
    /// <summary>
    /// The library, tried through its public surface. Each test owns its own log name and deletes
    /// the folder it made.
    /// </summary>
    public class LogOwnerTests : IDisposable
    {
        /// <summary>
        /// 4,000,000 bytes: one entry of this many characters pushes a file past the limit, and on
        /// restart a file of exactly this length counts as full while one byte less is still
        /// reused.
        /// </summary>
        private const int MaxLogSize = 1000 * 1000 * 4;
        private const string HeaderSep = "------------";
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; xUnit builds a new instance per
        /// test, so each test gets its own name and folder.
        /// </summary>
        private readonly string _name = "LoggingTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Stays null if a test fails before Open, and Dispose then skips the delete.
        /// </summary>
        private string _dir;

        /// <summary>
        /// Returns 0 on success, which the link tests assert; the call needs a libc, so those tests
        /// need a Unix-like system.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        public void Dispose()
        {
            if (_dir != null && Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        private LogOwner Open()
        {
            // Each call builds a new owner on the same name, so a second Open stands in for a
            // restart of the program.
            var owner = new LogOwner(_name);
            _dir = owner.LogDir;
            return owner;
        }

        private string LogFile(int index)
        {
            // For index 2 this gives "<folder>/<_name>.2.log", the naming the library uses for its
            // rotating files.
            return Path.Combine(_dir, $"{_name}.{index}.log");
        }

        /// <summary>
        /// The file's lines with the time stamps taken out; the loggers keep it open for writing.
        /// </summary>
        private static string[] Lines(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Splits on '\n', drops empty pieces and trims '\r' so CRLF files match too, then
                // removes every "[...] " group, turning "[stamp] A Warning: 0 : x" into "A
                // Warning: 0 : x".
                return reader.ReadToEnd()
                             .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(line => Regex.Replace(line.TrimEnd('\r'), @"\[[^\]]*\] ", ""))
                             .ToArray();
            }
        }

        private static string[] Entries(string path)
        {
            // Drops header lines, so a file holding only its header yields an empty array.
            return Lines(path).Where(line => !line.StartsWith(HeaderSep)).ToArray();
        }

        /// <summary>
        /// Polls without opening the log files: a reader holding one would make the rotation's
        /// FileShare.None create fail.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after 10 seconds; File.Exists conditions never open the file.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out waiting for the rotation");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Holds every pool thread while queue runs, then frees one, so the rotations that queue's
        /// writes raised run in turn, and returns once they are done.
        /// </summary>
        private static void RunQueuedInTurn(Action queue)
        {
            // The maximum is lowered to the minimum so a finite number of blockers can occupy
            // every worker thread.
            ThreadPool.GetMinThreads(out int least, out _);
            ThreadPool.GetMaxThreads(out int workers, out int ports);
            Assert.True(ThreadPool.SetMaxThreads(least, ports));
            var free = new SemaphoreSlim(0);
            var done = new ManualResetEventSlim();
            // Both locals are captured by the blockers; once held is true, the blocker still
            // waiting in the queue returns at once when it runs.
            int blockers = 0;
            bool held = false;
            try
            {
                // Blockers are queued until one no longer starts: then every thread is held, and
                // that one returns when its turn comes.
                while (!held)
                {
                    var started = new ManualResetEventSlim();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        started.Set();
                        if (!held)
                        {
                            free.Wait();
                        }
                    });
                    blockers++;
                    // A blocker that has not started within 300 ms means every thread is busy;
                    // that blocker stays queued ahead of queue's work.
                    held = !started.Wait(TimeSpan.FromMilliseconds(300));
                }
                queue();
                // Queued as Write queues a rotation, so it runs after them.
                Task.Run(() => done.Set());
                // Frees one thread, which then runs the pending blocker, each queued rotation and
                // the done item one after another, since all other threads are still held.
                free.Release();
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Frees every blocker still waiting whatever happened above; surplus counts just
                // stay in the discarded semaphore.
                free.Release(blockers);
                // Restores the original maximum so later tests get a normal pool.
                ThreadPool.SetMaxThreads(workers, ports);
            }
        }

        private static bool IsLink(string path)
        {
            return new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        private string MakeLinkTarget(bool directory)
        {
            // The target lies in the temp folder, outside the log folder, so deleting the log
            // folder cannot remove it; each test deletes it in finally.
            string target = Path.Combine(Path.GetTempPath(), _name + "-target");
            if (directory)
            {
                Directory.CreateDirectory(target);
                File.WriteAllText(Path.Combine(target, "kept.txt"), "kept");
            }
            else
            {
                File.WriteAllText(target, "kept");
            }
            return target;
        }

        [Fact]
        public void Open_MakesFolderAndFileWithHeader()
        {
            // The folder takes its name from the first argument while the files are named after
            // the second, which LogFile relies on.
            var owner = new LogOwner(_name + "Sub", _name);
            _dir = owner.LogDir;

            Assert.Equal(_name + "Sub", Path.GetFileName(owner.LogDir));
            Assert.True(Directory.Exists(owner.LogDir));
            string[] lines = Lines(LogFile(0));
            // A fresh file holds exactly one line, the header, which begins and ends with the
            // separator.
            Assert.Single(lines);
            Assert.StartsWith(HeaderSep, lines[0]);
            Assert.EndsWith(HeaderSep, lines[0]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Open_DeletesLinkOrFileAtFolderPath(bool link)
        {
            Open();
            // The folder is removed so its path can be taken by a link or a plain file before the
            // next Open.
            Directory.Delete(_dir, true);
            string target = MakeLinkTarget(true);
            try
            {
                if (link)
                {
                    Assert.Equal(0, symlink(target, _dir));
                }
                else
                {
                    File.WriteAllText(_dir, "planted");
                }

                // The second Open must clear that path and make a real folder before the entry can
                // land in .0.
                Open().CreateLog("A").Warning("entry");

                Assert.False(IsLink(_dir));
                Assert.Equal(new[] { "A Warning: 0 : entry" }, Entries(LogFile(0)));
                // The target's contents are untouched: only the link itself was removed.
                Assert.Equal(new[] { "kept.txt" }, Directory.GetFiles(target).Select(Path.GetFileName));
            }
            finally
            {
                Directory.Delete(target, true);
            }
        }

        [Fact]
        public void CreateLog_RejectsBlankId_AndOwnerStillRotates()
        {
            var owner = Open();

            Assert.Throws<ArgumentException>(() => owner.CreateLog(" "));

            var logger = owner.CreateLog("A");
            // This entry alone exceeds the limit, so the rotation moves the logger to .1 and the
            // next entry is the only one there.
            logger.Warning(new string('x', MaxLogSize));
            WaitFor(() => File.Exists(LogFile(1)));
            logger.Warning("next");
            Assert.Equal(new[] { "A Warning: 0 : next" }, Entries(LogFile(1)));
        }

        [Fact]
        public void Loggers_AppendEveryEntryInOrder()
        {
            var owner = Open();
            var a = owner.CreateLog("A");
            var b = owner.CreateLog("B");

            a.Warning("a-one");
            b.Error("b-one");
            a.Error(new InvalidOperationException("boom"));
            b.Debug("b-two");
            a.Verbose("a-two");

            // Both loggers write to the same file in call order; Debug is recorded as Information,
            // and an exception that was never thrown renders as its type and message only.
            Assert.Equal(new[]
            {
                "A Warning: 0 : a-one",
                "B Error: 0 : b-one",
                "A Error: 0 : An exception occurred: System.InvalidOperationException: boom",
                "B Information: 0 : b-two",
                "A Verbose: 0 : a-two",
            }, Entries(LogFile(0)));
        }

        [Fact]
        public void TraceEntryAndExit_WritesEntryAndExit()
        {
            var owner = Open();
            var a = owner.CreateLog("A");
            var b = owner.CreateLog("B");

            using (a.TraceEntryAndExit())
            {
                b.Debug("inside");
            }

            // The traced name is the calling method's name, and b's entry falls between the entry
            // and exit lines.
            Assert.Equal(new[]
            {
                "A Information: 0 : Entering TraceEntryAndExit_WritesEntryAndExit",
                "B Information: 0 : inside",
                "A Information: 0 : Exiting TraceEntryAndExit_WritesEntryAndExit",
            }, Entries(LogFile(0)));
        }

        [Fact]
        public void Rotate_MovesEveryLoggerToNextFile_EmptiesIt_AndWrapsFromThree()
        {
            Open();
            File.WriteAllText(LogFile(0), "stale\n");
            File.WriteAllText(LogFile(3), "current\n");
            // .3 is made the newest so the restarted owner continues on it, and a rotation from .3
            // wraps to .0.
            File.SetLastWriteTime(LogFile(0), DateTime.Now.AddHours(-2));
            File.SetLastWriteTime(LogFile(3), DateTime.Now.AddHours(-1));
            var owner = Open();
            var a = owner.CreateLog("A");
            var b = owner.CreateLog("B");

            // Both writes pass the limit and raise a rotation; the second runs after the first
            // has finished and finds the new file under the limit.
            RunQueuedInTurn(() =>
            {
                a.Warning(new string('x', MaxLogSize));
                b.Warning("b-over");
            });
            a.Warning("a-after");
            b.Warning("b-after");

            // Lines rather than Entries: the rotated .0 was emptied, losing "stale", and holds no
            // header.
            Assert.Equal(new[] { "A Warning: 0 : a-after", "B Warning: 0 : b-after" }, Lines(LogFile(0)));
            // Only one rotation took effect; b's found .0 under the limit and did not move on to
            // .1.
            Assert.False(File.Exists(LogFile(1)));
            // The restart appended to .3 rather than truncating it.
            Assert.Equal("current", Lines(LogFile(3))[0]);
        }

        /// <summary>
        /// sizes: the files .0 to .3 before the restart (-1: missing), the newest being
        /// newestIndex. The header must land in expectedIndex, appended (reused) or in a new file.
        /// </summary>
        [Theory]
        [InlineData(new[] { MaxLogSize, MaxLogSize - 1, -1, -1 }, 1, 1, true)]
        [InlineData(new[] { MaxLogSize, MaxLogSize, -1, -1 }, 1, 2, false)]
        [InlineData(new[] { MaxLogSize, MaxLogSize, MaxLogSize, MaxLogSize }, 2, 0, false)]
        public void Restart_ContinuesOnTheChosenFile(int[] sizes, int newestIndex, int expectedIndex, bool reused)
        {
            Open();
            // Removes the .0 the first Open made, so only the files listed in sizes exist.
            File.Delete(LogFile(0));
            for (int i = 0; i < sizes.Length; i++)
            {
                if (sizes[i] >= 0)
                {
                    using (var stream = File.Create(LogFile(i)))
                    {
                        stream.SetLength(sizes[i]);
                    }
                    // The newest file is one minute old; each other is 10 - i minutes old, always
                    // older.
                    File.SetLastWriteTime(LogFile(i), DateTime.Now.AddMinutes(i == newestIndex ? -1 : -10 + i));
                }
            }

            Open();

            for (int i = 0; i < sizes.Length; i++)
            {
                // -1 for a missing file, matching the convention of sizes.
                long length = File.Exists(LogFile(i)) ? new FileInfo(LogFile(i)).Length : -1;
                if (i != expectedIndex)
                {
                    Assert.Equal((long)sizes[i], length);
                }
                else
                {
                    Assert.StartsWith(HeaderSep, Lines(LogFile(i)).Last());
                    // In the first case .1 grows from MaxLogSize - 1 by the header, so its length
                    // exceeds MaxLogSize - 1; a new file holds only the header, far below that.
                    Assert.Equal(reused, length > MaxLogSize - 1);
                }
            }
        }

        [Fact]
        public void LinkAtFilePath_IsDeleted_OnStartAndInCreateLog()
        {
            Open();
            string target = MakeLinkTarget(false);
            try
            {
                File.Delete(LogFile(0));
                Assert.Equal(0, symlink(target, LogFile(0)));
                var owner = Open();
                // A link at the file path is replaced by a real file when the owner starts.
                Assert.False(IsLink(LogFile(0)));

                File.Delete(LogFile(0));
                Assert.Equal(0, symlink(target, LogFile(0)));
                // The link is planted again while the owner lives, so CreateLog or the write must
                // remove it too.
                owner.CreateLog("A").Warning("entry");

                Assert.False(IsLink(LogFile(0)));
                Assert.Equal(new[] { "A Warning: 0 : entry" }, Entries(LogFile(0)));
                Assert.Equal("kept", File.ReadAllText(target));
            }
            finally
            {
                File.Delete(target);
            }
        }

        [Fact]
        public void Dispose_StopsTheLogger_AndTheOthersStillRotate()
        {
            var owner = Open();
            var a = owner.CreateLog("A");
            var b = owner.CreateLog("B");

            a.Dispose();
            // A disposed logger drops this entry, while the owner keeps rotating for b.
            a.Warning("a-after-dispose");
            b.Warning(new string('x', MaxLogSize));
            WaitFor(() => File.Exists(LogFile(1)));
            b.Warning("b-after");

            Assert.DoesNotContain(Lines(LogFile(0)), line => line.Contains("a-after-dispose"));
            // As in the rotation test, the rotated file holds no header line.
            Assert.Equal(new[] { "B Warning: 0 : b-after" }, Lines(LogFile(1)));
        }
    }
}
