/*
 * Replaces a program's executable with an update file once the running copy has exited, then
 * starts the new copy. Arguments give the old process id, the update file and a destination whose
 * folder is used. The copy is staged beside the target, checked for length and header, then
 * swapped in, with up to 50 retries. On Windows, Watch then waits on a named event until the new
 * program signals, offering a relaunch if it dies first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal class Program
{
    // args: --pid N --source FILE --dest FILE
    private static int Main(string[] args)
    {
        string source = null;
        string dest = null;
        int pid = 0;
        var i = 0;
        // Each recognized flag takes the next argument as its value and skips it. A flag with no
        // value after it, or any unknown argument, is ignored. A repeated flag keeps its last
        // value.
        while (i < args.Length)
        {
            var arg = args[i];
            if (arg == "--pid" && i + 1 < args.Length)
            {
                // If parsing fails, pid is set to 0, so the wait for the old process is skipped.
                int.TryParse(args[i + 1], out pid);
                i++;
            }
            else if (arg == "--source" && i + 1 < args.Length)
            {
                source = args[i + 1];
                i++;
            }
            else if (arg == "--dest" && i + 1 < args.Length)
            {
                dest = args[i + 1];
                i++;
            }
            i++;
        }
        if (string.IsNullOrWhiteSpace(source) ||
            string.IsNullOrWhiteSpace(dest) ||
            !File.Exists(source))
        {
            Native.Fail("The update file is missing.");
            return 1;
        }
        // Only the folder of dest is used. For example, --dest C:\Apps\old.exe becomes C:\Apps
        // plus the fixed file name.
        var folder = Path.GetDirectoryName(dest);
        if (string.IsNullOrEmpty(folder))
        {
            folder = Environment.CurrentDirectory;
        }
        dest = Path.Combine(folder, "WelriNex.exe");
        if (pid > 0)
        {
            // Waits up to 25 seconds for the old process to exit so its file can be replaced. An
            // unknown or already gone pid throws, and the error is ignored.
            try
            {
                using var proc = Process.GetProcessById(pid);
                if (!proc.HasExited)
                {
                    proc.WaitForExit(25000);
                }
            }
            catch
            {
            }
        }
        Thread.Sleep(700);
        // Any failure in the body sleeps 400 ms and retries, so 50 failures take at least 20
        // seconds of waiting before the final failure message.
        for (var tries = 0; tries < 50; tries++)
        {
            try
            {
                var dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Copy to <name>.new first, then atomically swap, so a copy
                // that fails halfway can never leave zero bytes in place of
                // the working program.
                var staged = dest + ".new";
                File.Copy(source, staged, true);
                var srcLen = new FileInfo(source).Length;
                var stagedInfo = new FileInfo(staged);
                // A staged copy under 5,000,000 bytes, or one whose length differs from the
                // source, throws into the retry catch below.
                if (srcLen < 5000000 || stagedInfo.Length != srcLen)
                {
                    throw new IOException("short copy");
                }
                // The first two bytes must be "MZ", the header of Windows executables.
                using (var check = File.OpenRead(staged))
                {
                    var magic2 = new byte[2];
                    if (check.Read(magic2, 0, 2) != 2 ||
                        magic2[0] != (byte)'M' ||
                        magic2[1] != (byte)'Z')
                    {
                        throw new IOException("not a program");
                    }
                }
                if (File.Exists(dest))
                {
                    // An old backup is removed first, so File.Replace can write a new one. The
                    // backup is deleted again once the swap succeeds.
                    var backup = dest + ".bak";
                    try
                    {
                        if (File.Exists(backup))
                        {
                            File.Delete(backup);
                        }
                    }
                    catch
                    {
                    }
                    File.Replace(staged, dest, backup, true);
                    try
                    {
                        File.Delete(backup);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // If there is no existing target, a plain move is enough.
                    File.Move(staged, dest, true);
                }
                try
                {
                    // Deleting the source is best effort. A failure here does not count as a
                    // failed update.
                    File.Delete(source);
                }
                catch
                {
                }
                var work = string.IsNullOrEmpty(dir)
                    ? Environment.CurrentDirectory
                    : dir;
                if (!OperatingSystem.IsWindows())
                {
                    // Named events are Windows-only: elsewhere the new
                    // program is started and left to open by itself.
                    Launch(dest, work);
                    return 0;
                }
                // Open the new one and stay until its window is actually up.
                var ready = new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    "Local\\WelriNex.UpdateReady");
                try
                {
                    ready.Reset();
                }
                catch
                {
                }
                // Launch returns null if the start fails, and Watch treats that as a process that
                // has already exited.
                Watch(Launch(dest, work), ready, dest, work);
                return 0;
            }
            catch
            {
                Thread.Sleep(400);
            }
        }
        Native.Fail(
            "WelriNex could not replace the program. Download the new " +
            "version from welrinex.example.");
        return 1;
    }

    internal static Process Launch(string dest, string work)
    {
        try
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = dest,
                UseShellExecute = false,
                WorkingDirectory = work,
            });
        }
        catch
        {
            return null;
        }
    }

    // Stays until the window is up.
    internal static void Watch(
        Process proc, EventWaitHandle ready, string dest, string work)
    {
        // timoutSent limits the slow-start message to once per launch.
        var timoutSent = false;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Checks the event every 500 ms, then checks whether the process is still alive.
            if (ready.WaitOne(500))
            {
                return;
            }
            var dead = true;
            try
            {
                dead = proc == null || proc.HasExited;
            }
            catch
            {
                dead = true;
            }
            if (dead)
            {
                // A reply equal to yes relaunches and resets the clock and the timeout flag.
                // Otherwise the method blocks with no timeout until the event is set.
                const int yes = 6;
                var reply = Native.Ask(
                    "The new WelriNex closed before the window opened. " +
                    "The update may be broken.\n\nOpen it again?");
                if (reply == yes)
                {
                    proc = Launch(dest, work);
                    clock.Restart();
                    timoutSent = false;
                    continue;
                }
                Native.Fail(
                    "This updater stays open until WelriNex is open.");
                ready.WaitOne();
                return;
            }
            // After 75 seconds with no signal and no exit, reports once and restarts the clock.
            // Polling continues.
            if (!timoutSent &&
                clock.Elapsed > TimeSpan.FromSeconds(75))
            {
                timoutSent = true;
                Native.Fail(
                    "WelriNex has not finished opening. This updater " +
                    "stays open until the window is up.");
                clock.Restart();
            }
        }
    }
}
