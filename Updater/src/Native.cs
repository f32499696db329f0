using System;
using System.Runtime.InteropServices;

/// <summary>
/// The updater's word to the person: a message box on Windows, the
/// console elsewhere. Ask answers 6 for "yes" (IDYES), 7 for "no".
/// </summary>
internal static class Native
{
    private const uint IconStop = 0x10;
    private const uint YesNoQuestion = 0x04 | 0x20;
    private const int Yes = 6;
    private const int No = 7;

    internal static void Fail(string text)
    {
        if (OperatingSystem.IsWindows())
        {
            MessageBox(IntPtr.Zero, text, "WelriNex", IconStop);
            return;
        }
        Console.Error.WriteLine(text);
    }

    internal static int Ask(string text)
    {
        if (OperatingSystem.IsWindows())
        {
            return MessageBox(IntPtr.Zero, text, "WelriNex", YesNoQuestion);
        }
        Console.Error.WriteLine(text + " [y/N]");
        var answer = Console.ReadLine();
        return answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase)
            ? Yes
            : No;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
}
