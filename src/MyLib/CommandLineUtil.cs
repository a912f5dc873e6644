/*
 * Builds command lines and runs console processes with redirected input and output, returning what
 * the process writes to standard output. CreateCommandProcess prepares a hidden process whose
 * argument string comes from ComposeArguments. The Run methods then start a process, write any
 * input lines to it and collect its output, and they dispose the process they are given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MyLib
{
    public static class CommandLineUtil
    {
        public static string ComposeArguments(params string[] args)
        {
            // An argument that contains a space is wrapped in double quotes so it stays one
            // argument; for example ("a b", "c") becomes "a b" c.
            args = args.Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg).ToArray();
            return string.Join(" ", args);
        }

        public static string ComposeCommand(string commandName, params string[] args)
        {
            // With no arguments the name is returned alone, so no trailing space is added.
            if (args.Length == 0)
                return commandName;
            return commandName + " " + ComposeArguments(args);
        }

        public static Process CreateCommandProcess(string command, params string[] args)
        {
            var proc = new Process();
            // Standard streams can only be redirected when UseShellExecute is false; input and
            // output are redirected so the Run methods can write commands and read results.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.FileName = command;

            var compose_args = ComposeArguments(args);
            // Arguments keeps its default when no args are passed, because ComposeArguments then
            // yields an empty string.
            if (!string.IsNullOrEmpty(compose_args))
                proc.StartInfo.Arguments = compose_args;
            proc.StartInfo.CreateNoWindow = true;

            return proc;
        }

        public static string RunCommands(string command, params string[] commands)
        {
            // The shell starts with no arguments, and each command is written as one line of its
            // input.
            using (var proc = CreateCommandProcess("cmd.exe"))
            {
                proc.Start();
                proc.BeginErrorReadLine();
                proc.StandardInput.WriteLine(command);
                foreach (var s in commands)
                {
                    proc.StandardInput.WriteLine(s);
                }
                // Without this line the shell would keep waiting for input and ReadToEnd would
                // never reach end of stream.
                proc.StandardInput.WriteLine("exit");
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        public static string RunCommandProcess(Process proc, IEnumerable<string> inputs = null)
        {
            // The process is disposed when the method returns, so the caller must not use it
            // afterwards.
            using (proc)
            {
                proc.Start();
                proc.BeginErrorReadLine();
                if (inputs != null)
                    foreach (var s in inputs)
                        proc.StandardInput.WriteLine(s);
                proc.StandardInput.Close();
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        public static async Task<string> RunCommandProcessAsync(Process proc, IEnumerable<string> inputs = null, CancellationTokenSource cancellation = null, Action<string> updateOutputLine = null)
        {
            using (proc)
            {
                var sb = new StringBuilder("");
                proc.Start();
                proc.BeginErrorReadLine();
                if (inputs != null)
                    foreach (var s in inputs)
                        proc.StandardInput.WriteLine(s);
                proc.StandardInput.Close();
                // Output is read one line at a time while the process runs, and each line goes to
                // both the buffer and the callback; cancellation is checked before each read, ends a
                // read that waits, and kills the process.
                var cancelled = Task.Delay(Timeout.Infinite, cancellation?.Token ?? CancellationToken.None);
                while (!proc.HasExited)
                {
                    if (cancellation?.Token.IsCancellationRequested == true)
                    {
                        proc.Kill();
                        proc.WaitForExit();
                        var message = "非同步作業已取消 Asynchronous operation has been canceled";
                        sb.AppendLine(message);
                        updateOutputLine?.Invoke(message + Environment.NewLine);
                        return sb.ToString();
                    }
                    var read = proc.StandardOutput.ReadLineAsync();
                    if (await Task.WhenAny(read, cancelled) != read)
                        continue;
                    var line = await read;
                    if (line == null)
                        break;
                    sb.AppendLine(line);
                    updateOutputLine?.Invoke(line + Environment.NewLine);
                }
                proc.WaitForExit();
                // After exit, any output still in the stream is read in one piece and appended.
                var remainingOutput = proc.StandardOutput.ReadToEnd();
                if (!string.IsNullOrEmpty(remainingOutput))
                {
                    sb.AppendLine(remainingOutput);
                    updateOutputLine?.Invoke(remainingOutput + Environment.NewLine);
                }
                return sb.ToString();
            }
        }
    }
}
