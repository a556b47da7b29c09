// Stand-in for the Windows API wrapper the program calls (user32/kernel32). On Windows it calls the
// real functions; elsewhere there is no foreground window to ask about: no window (IntPtr.Zero, empty
// title) and AllowSetForegroundWindow fails with ERROR_CALL_NOT_IMPLEMENTED (120).
using System;
using System.Runtime.InteropServices;
using System.Text;

public static class Win32
{
	private const int ErrorCallNotImplemented = 120;
	private static int lastError;

	[DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow", SetLastError = true)]
	private static extern int NativeAllowSetForegroundWindow(uint processId);

	[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
	private static extern IntPtr NativeGetForegroundWindow();

	[DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
	private static extern int NativeGetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

	public static int AllowSetForegroundWindow(uint processId)
	{
		if (!OperatingSystem.IsWindows())
		{
			lastError = ErrorCallNotImplemented;
			return 0;
		}
		int result = NativeAllowSetForegroundWindow(processId);
		lastError = Marshal.GetLastPInvokeError();
		return result;
	}

	public static int GetLastError()
	{
		return lastError;
	}

	public static IntPtr GetForegroundWindow()
	{
		return OperatingSystem.IsWindows() ? NativeGetForegroundWindow() : IntPtr.Zero;
	}

	public static string GetWindowText(IntPtr hWnd)
	{
		if (!OperatingSystem.IsWindows() || hWnd == IntPtr.Zero)
			return "";
		var text = new StringBuilder(256);
		NativeGetWindowText(hWnd, text, text.Capacity);
		return text.ToString();
	}
}
