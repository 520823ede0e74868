using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Keysight.SmartInstaller.Helpers;

public static class ProcessHelpers
{
    internal const int CTRL_C_EVENT = 0;

    /// <summary>
    /// Currently running process. This is only used to cancel a process if executing.
    /// </summary>
    private static Process? RunningProcess;

    /// <summary>
    /// Exec a program on the system.
    /// </summary>
    /// <param name="path">Path of the executable</param>
    /// <param name="args">Arguments passed to the executable.</param>
    /// <param name="stdoutCallback">Function to call for every line of stdout.</param>
    /// <param name="stderrCallback">Function to call for every line of stderr. If null, stdoutCallback is used</param>
    /// <param name="createNoWindow">Set to true to start the process without creating a window.</param>
    /// <param name="workingDir">The working directory to start the process in.</param>
    /// <param name="cleanOutput">Set to true to pass each line of stdout on without its trailing \r or \n.</param>
    /// <returns>The exit code of the process.</returns>
    public static int Exec(string path, string args, Action<string>? stdoutCallback = null,
        Action<string>? stderrCallback = null, string? workingDir = null, bool createNoWindow = true, bool cleanOutput = false)
    {
        // RunningProcess is one static slot that Abort targets, so only one child can run at a
        // time.
        if (RunningProcess != null)
            throw new Exception("Cannot run two processes simultaneously.");

        // This wraps before the stderr fallback below, so stderr lines also get trimmed when they
        // reuse the stdout callback.
        if (cleanOutput && stdoutCallback != null)
        {
            var callback = stdoutCallback;
            stdoutCallback = line => callback(line.TrimEnd('\r', '\n'));
        }

        if (stderrCallback == null)
            stderrCallback = stdoutCallback;

        try
        {
            var startInfo = new ProcessStartInfo(path, args) {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = createNoWindow,
                UseShellExecute = false, // Causes startInfo.CreateNoWindow to work better.
                RedirectStandardOutput = stdoutCallback != null,
                RedirectStandardError = stderrCallback != null,
            };
            if (workingDir != null)
                startInfo.WorkingDirectory = workingDir;
            // These variables are set for every child, whatever it is.
            startInfo.EnvironmentVariables["OPENTAP_NO_UPDATE_MESSAGE"] = "true";
            startInfo.EnvironmentVariables["OPENTAP_COLOR"] = "never";

            RunningProcess = Process.Start(startInfo);

            // Stderr is read asynchronously on event threads while stdout is read on this thread.
            // Both pipes keep draining, but the two callbacks may run concurrently.
            if (stderrCallback != null)
            {
                RunningProcess.ErrorDataReceived += (_, e) =>
                {
                    // Null Data marks the end of the stream.
                    if (e.Data != null)
                        stderrCallback(e.Data);
                };
                RunningProcess.BeginErrorReadLine();
            }

            if (stdoutCallback != null)
                ReadLines(RunningProcess, stdoutCallback);

            RunningProcess.WaitForExit();

            return RunningProcess.ExitCode;
        }
        finally
        {
            // Clearing the slot in finally means a failed start or a throwing callback does not
            // block later calls.
            RunningProcess?.Dispose();
            RunningProcess = null;
        }
    }

    [DllImport("kernel32.dll")]
    internal static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent,
        uint dwProcessGroupId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AttachConsole(uint dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool FreeConsole();

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate? HandlerRoutine, bool Add);

    private delegate bool ConsoleCtrlDelegate(uint CtrlType);

    /// <summary>
    /// Returns true when nothing is running or Ctrl+C was delivered. Returns false if attaching or
    /// sending fails, or if anything throws, including the kernel32 calls on other platforms.
    /// </summary>
    public static bool Abort()
    {
        try
        {
            if (RunningProcess == null)
                return true;

            uint pid = (uint)RunningProcess.Id;
            if (AttachConsole(pid))
            {
                // Ctrl+C goes to every process on the attached console, group 0, so this process
                // ignores it while attached.
                SetConsoleCtrlHandler(null, true);

                try
                {
                    if (!GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0))
                        return false;
                    // The child gets one second to exit after Ctrl+C before it is killed.
                    RunningProcess.WaitForExit(1000);
                    if (!RunningProcess.HasExited)
                        RunningProcess.Kill();
                }
                finally
                {
                    // Detach and restore the handler even on failure, so this process neither
                    // stays on the child's console nor keeps ignoring Ctrl+C.
                    FreeConsole();
                    SetConsoleCtrlHandler(null, false);
                }

                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Passes each stdout line with its terminator; \n, \r and \r\n each end one line. E.g.
    /// "a\r\nb" gives "a\r\n", then "b" once the stream ends.
    /// </summary>
    private static void ReadLines(Process p, Action<string> callback)
    {
        StringBuilder stringBuilder = new StringBuilder(80);
        char[] buf = new char[256];
        int offset = 0;

        while (true)
        {
            int count = p.StandardOutput.Read(buf, 0, buf.Length);

            // Read returns 0 at end of stream. Polling continues until the process has exited and
            // nothing more arrives.
            if ((count > 0 || !p.HasExited))
            {
                if (count <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }

                // All this loop does is to search for \n etc. within the buffer once read.
                int i = 0;
                do
                {
                    char chr = buf[i];
                    if (chr == '\r' || chr == '\n')
                    {
                        stringBuilder.Append(buf, offset, i - offset);
                        stringBuilder.Append(chr);
                        offset = i + 1;
                        if (chr == '\r')
                        {
                            // A \r at the end of the chunk forces the next read, so a \r\n split
                            // across two reads stays one line.
                            if (offset >= count)
                            {
                                count = p.StandardOutput.Read(buf, 0, buf.Length);
                                offset = 0;
                                i = 0;
                            }

                            if (offset < count && buf[offset] == '\n')
                            {
                                stringBuilder.Append('\n');
                                offset++;
                                i++;
                            }
                        }

                        callback(stringBuilder.ToString());
                        stringBuilder = new StringBuilder(80);
                    }

                    i++;
                } while (i < count);

                // The unterminated tail is carried in the builder into the next chunk.
                i = count - offset;
                stringBuilder.Append(buf, offset, i);
                offset = 0;
            }
            else
            {
                break;
            }
        }

        // Add remaining data if any?
        if (stringBuilder.Length > 0)
            callback(stringBuilder.ToString());
    }
}
