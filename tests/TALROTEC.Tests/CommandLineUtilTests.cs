using MyLib;
using System.Collections.Generic;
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
            Assert.Equal("cscript \"C:\\Program Files\\ospp.vbs\" /act", CommandLineUtil.ComposeCommand("cscript", @"C:\Program Files\ospp.vbs", "/act"));
            Assert.Equal("exit", CommandLineUtil.ComposeCommand("exit"));
        }

        [Fact]
        public void RunCommandProcessWritesInputsAndReturnsOutput()
        {
            var proc = CommandLineUtil.CreateCommandProcess("head", "-n", "2");
            var output = CommandLineUtil.RunCommandProcess(proc, new[] { "b a", "c" });
            Assert.Equal("b a\nc\n", output);
        }

        [Fact]
        public async Task RunCommandProcessAsyncPassesEachLineToTheCallback()
        {
            var lines = new List<string>();
            var proc = CommandLineUtil.CreateCommandProcess("sh", "-c", "echo one; sleep 1; echo two");
            var output = await CommandLineUtil.RunCommandProcessAsync(proc, updateOutputLine: lines.Add);
            Assert.Contains("one\n", lines);
            Assert.Contains("two", string.Join("", lines));
            Assert.Contains("one\ntwo", output);
        }

        [Fact]
        public async Task RunCommandProcessAsyncStopsOnCancellation()
        {
            var cancellation = new CancellationTokenSource();
            cancellation.Cancel();
            var lines = new List<string>();
            var output = await CommandLineUtil.RunCommandProcessAsync(CommandLineUtil.CreateCommandProcess("sleep", "5"), null, cancellation, lines.Add);
            Assert.Contains("Asynchronous operation has been canceled", output);
            Assert.Single(lines);
        }
    }
}
