/*
 * Starts the example program under mono with its output redirected and waits for the line saying
 * the graphics service started. It then polls the X11 window tree for a window named "Graphics"
 * and sends that window a WM_DELETE_WINDOW client message. The process must then exit with code 0
 * within 30 seconds, and it is killed if it does not.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Graphics.Tests
{
	/// <summary>
	/// Runs the start as its own process and closes its window the way a window manager does
	/// (WM_DELETE_WINDOW), since the service's shutdown ends the one render thread of a process.
	/// </summary>
	public class StartTests
	{
		const string X11 = "libX11.so.6";
		[DllImport(X11)] static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport(X11)] static extern IntPtr XDefaultRootWindow(IntPtr d);
		[DllImport(X11)] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
		[DllImport(X11)] static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
		[DllImport(X11)] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
		[DllImport(X11)] static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, ref ClientMessage e);
		[DllImport(X11)] static extern int XCloseDisplay(IntPtr d);

		/// <summary>
		/// Only the leading fields of an X11 client-message event are declared; Size = 192 pads the
		/// struct to a whole event for XSendEvent, so the data longs after l0 stay zero.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 192)]
		struct ClientMessage
		{
			public int type;
			public IntPtr serial;
			public int sendEvent;
			public IntPtr display, window, messageType;
			public int format;
			public IntPtr l0;
		}

		/// <summary>
		/// Searches depth first from w and returns the first window whose fetched name equals
		/// title, or IntPtr.Zero when nothing in the subtree matches.
		/// </summary>
		static IntPtr FindWindow(IntPtr d, IntPtr w, string title)
		{
			if (XFetchName(d, w, out IntPtr name) != 0 && Marshal.PtrToStringAnsi(name) == title)
				return w;
			XQueryTree(d, w, out _, out _, out IntPtr children, out uint count);
			for (int i = 0; i < count; i++)
			{
				IntPtr found = FindWindow(d, Marshal.ReadIntPtr(children, i * IntPtr.Size), title);
				if (found != IntPtr.Zero)
					return found;
			}
			return IntPtr.Zero;
		}

		[Fact]
		public void StartShowsItsWindowAndEndsCleanlyWhenItIsClosed()
		{
			var start = Process.Start(new ProcessStartInfo("mono", "GraphicsExample.exe")
			{
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			string line;
			// The loop ends at the start line or at end of stream; in the second case line is null
			// and the next assert fails.
			while ((line = start.StandardOutput.ReadLine()) != null && !line.Contains("Graphics service started"))
			{
			}
			Assert.NotNull(line);

			IntPtr d = XOpenDisplay(IntPtr.Zero), window = IntPtr.Zero;
			// At most 200 tries, 100 ms apart, which gives the window about 20 seconds to appear.
			for (int i = 0; i < 200 && window == IntPtr.Zero; i++)
			{
				Thread.Sleep(100);
				window = FindWindow(d, XDefaultRootWindow(d), "Graphics");
			}
			Assert.NotEqual(IntPtr.Zero, window);
			// Event type 33 is ClientMessage; format 32 makes the data longs, and l0 carries the
			// WM_DELETE_WINDOW atom under the WM_PROTOCOLS message type.
			var close = new ClientMessage { type = 33, window = window, messageType = XInternAtom(d, "WM_PROTOCOLS", false), format = 32, l0 = XInternAtom(d, "WM_DELETE_WINDOW", false) };
			XSendEvent(d, window, false, IntPtr.Zero, ref close);
			XCloseDisplay(d);

			bool ended = start.WaitForExit(30000);
			if (!ended)
				start.Kill();
			Assert.True(ended);
			Assert.Equal(0, start.ExitCode);
		}
	}
}
