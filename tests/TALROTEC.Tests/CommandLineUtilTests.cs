/*
 * Checks CommandLineUtil on Linux tools (head, sh, sort, sleep and /proc). It covers quoting a
 * command line, feeding input lines to a process and reading its output, and the async run. The
 * async run reports each line through a callback and kills the process on cancellation.
 * Task.WhenAny against a delay turns any hang into a failure instead of a stalled run.
 */
using MyLib;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TALROTEC.Tests
{
    public class CommandLineUtilTests
    {
        [Fact]
        public void ComposeQuotesArgumentsWithSpacesAndKeepsABareName()
        {
            // Only the argument containing a space is quoted; /act stays bare.
            Assert.Equal("cscript \"C:\\Program Files\\ospp.vbs\" /act", CommandLineUtil.ComposeCommand("cscript", @"C:\Program Files\ospp.vbs", "/act"));
            Assert.Equal("exit", CommandLineUtil.ComposeCommand("exit"));
        }

        [Fact]
        public async Task RunCommandProcessWritesInputsAndReturnsOutput()
        {
            var proc = CommandLineUtil.CreateCommandProcess("head", "-n", "2");
            var output = CommandLineUtil.RunCommandProcess(proc, new[] { "b a", "c" });
            // Each input is written as its own line ending in "\n", and head returns the first
            // two.
            Assert.Equal("b a\nc\n", output);

            // A process that reads its input to the end, or writes more error text than a pipe holds, still ends.
            var run = Task.Run(() => CommandLineUtil.RunCommandProcess(CommandLineUtil.CreateCommandProcess("sh", "-c", "sort; head -c 100000 /dev/zero >&2"), new[] { "c", "b a" }));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            // sort puts "b a" before "c".
            Assert.Equal("b a\nc\n", await run);
        }

        [Fact]
        public async Task RunCommandProcessAsyncPassesEachLineToTheCallback()
        {
            var lines = new List<string>();
            // exec >&- closes standard output before the last sleep, so the read sees end of
            // output while the process still runs.
            var proc = CommandLineUtil.CreateCommandProcess("sh", "-c", "echo one; sleep 1; echo two; exec >&-; sleep 1");
            var output = await CommandLineUtil.RunCommandProcessAsync(proc, updateOutputLine: lines.Add);
            // Each callback gets one line with its "\n", in arrival order across the one-second
            // gap.
            Assert.Equal(new[] { "one\n", "two\n" }, lines);
            Assert.Equal("one\ntwo\n", output);
        }

        [Fact]
        public async Task RunCommandProcessAsyncStopsOnCancellation()
        {
            var cancellation = new CancellationTokenSource();
            cancellation.Cancel();
            var lines = new List<string>();
            var output = await CommandLineUtil.RunCommandProcessAsync(CommandLineUtil.CreateCommandProcess("sleep", "5"), null, cancellation, lines.Add);
            Assert.Contains("Asynchronous operation has been canceled", output);
            // An already cancelled token still produces exactly one callback call.
            Assert.Single(lines);

            // A cancellation while a read waits ends the read and kills the process.
            var pid = "";
            // echo $$ prints the shell's process id, and exec makes sleep keep that same id.
            var proc = CommandLineUtil.CreateCommandProcess("sh", "-c", "echo $$; exec sleep 10");
            // The callback keeps only the first line, the id; the token cancels after 500 ms while
            // the read waits.
            var run = CommandLineUtil.RunCommandProcessAsync(proc, null, new CancellationTokenSource(500), line => pid = pid == "" ? line.Trim() : pid);
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(3000)));
            Assert.Contains("Asynchronous operation has been canceled", await run);
            // Waits up to two seconds for that id's /proc entry to vanish, showing the process was
            // ended.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), 2000));
        }
    }
}
