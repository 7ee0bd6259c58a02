/*
 * Drives a real InfoWindow and checks it from outside the process. xdotool finds windows by exact
 * title and sends keystrokes, and a screen capture looks for a logo colour. Show sets the product
 * name and waits for a window with that title, so the product name serves as the title every check
 * looks up. Within polls a condition until a deadline. Most tests close their window and wait for
 * it to vanish, so the next test's search does not find a leftover window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Vector.InfoWindow.NET.Tests
{
	/// <summary>
	/// The native side keeps one set of callbacks, so these stay in one class, which xunit runs
	/// one test at a time.
	/// </summary>
	public class InfoWindowTests
	{
		/// <summary>
		/// Standard output is redirected and never read, so xdotool's matches stay out of the test
		/// output. Only the exit code is used.
		/// </summary>
		static int XDoTool(string arguments)
		{
			using(var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		static bool Shown(string title)
		{
			// The ^ and $ anchors make the match exact, so a longer title that merely contains
			// this one does not count.
			return XDoTool("search --name \"^" + title + "$\"") == 0;
		}

		static bool Within(double seconds, Func<bool> done)
		{
			var end = DateTime.Now.AddSeconds(seconds);
			while(!done() && DateTime.Now < end)
			{
				Thread.Sleep(50);
			}
			// Checks once more after the deadline, so a condition that turns true during the last
			// 50 ms sleep still passes.
			return done();
		}

		static bool OnScreen(Color colour)
		{
			var size = Screen.PrimaryScreen.Bounds.Size;
			using(var shot = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
			{
				using(var graphics = Graphics.FromImage(shot))
				{
					graphics.CopyFromScreen(0, 0, 0, 0, size);
				}
				var data = shot.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, shot.PixelFormat);
				var pixels = new int[size.Width * size.Height];
				// Copying width*height ints straight from Scan0 assumes no row padding. That holds
				// here because 32bpp rows are already 4-byte aligned.
				Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
				shot.UnlockBits(data);
				// Needs an exact ARGB match, so any blending or scaling of the logo's pixels makes
				// the colour unfindable.
				return Array.IndexOf(pixels, colour.ToArgb()) >= 0;
			}
		}

		static Bitmap Filled(Color colour)
		{
			var bitmap = new Bitmap(300, 70);
			using(var graphics = Graphics.FromImage(bitmap))
			{
				graphics.Clear(colour);
			}
			return bitmap;
		}

		static void Show(InfoWindow window, string title)
		{
			window.SetProductName(title);
			window.ShowInfoWindow(null, false);
			Assert.True(Within(5, () => Shown(title)));
		}

		[Fact]
		public void NonModalShowOpensTheWindowUntilClosed()
		{
			var window = new InfoWindow();
			window.SetProductLine("Product line");
			window.SetVersionLine("Version 1.0");
			window.SetCopyright("Copyright");
			window.SetCustomerAndSerialLine("Customer", "12345");
			Show(window, "Texts Test");
			window.CloseInfoWindow(false);
			Assert.True(Within(2, () => !Shown("Texts Test")));
		}

		[Fact]
		public void ModalShowWaitsForIdleAndBlocksUntilTheTimerEnds()
		{
			var window = new InfoWindow();
			window.SetProductName("Modal Test");
			// Starts true, so the assertion also fails if the thread never reaches the check.
			bool shownAtOnce = true;
			// Different start values make the Equal check fail unless the handler actually ran.
			int uiThread = 0, timerThread = -1;
			var started = DateTime.Now;
			var ui = new Thread(() =>
			{
				uiThread = Thread.CurrentThread.ManagedThreadId;
				window.OnEndTimer += (sender, e) =>
				{
					timerThread = Thread.CurrentThread.ManagedThreadId;
					// Ends the Application.Run below, so ui.Join can complete.
					Application.ExitThread();
				};
				window.ShowInfoWindow(null, true);
				// neither up nor already over when the call returns
				shownAtOnce = timerThread != -1 || Shown("Modal Test");
				Application.Run();
			});
			ui.Start();
			Assert.True(Within(5, () => Shown("Modal Test")));
			Assert.True(ui.Join(10000));
			Assert.False(shownAtOnce);
			// The elapsed time shows the window stayed up through the display timer instead of
			// closing at once.
			Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(4.5));
			Assert.Equal(uiThread, timerThread);
			Assert.False(Shown("Modal Test"));
		}

		[Fact]
		public void CloseWaitingForTheTimerLeavesTheWindowUpUntilItEnds()
		{
			var ended = new ManualResetEventSlim();
			var window = new InfoWindow();
			Show(window, "Timer Test");
			window.OnEndTimer += (sender, e) => ended.Set();
			window.CloseInfoWindow(true);
			// One second after CloseInfoWindow(true), the window must still be up and OnEndTimer
			// not yet raised.
			Thread.Sleep(1000);
			Assert.True(Shown("Timer Test"));
			Assert.False(ended.IsSet);
			Assert.True(ended.Wait(8000));
			Assert.True(Within(2, () => !Shown("Timer Test")));
		}

		[Fact]
		public void ReturnRaisesMoreInfoClickedOnlyWhileTheButtonIsShown()
		{
			object clickedBy = null;
			// Starts at -1, so the later Zero check proves the handler wrote the cookie.
			var cookie = new IntPtr(-1);
			int clicks = 0;
			var window = new InfoWindow();
			Show(window, "More Info Test");
			window.MoreInfoClicked += (sender, e) =>
			{
				clickedBy = sender;
				cookie = e.Cookie;
				clicks++;
			};
			// %1 is the first window that search found, and Return goes to it.
			XDoTool("search --name \"^More Info Test$\" key --window %1 Return");
			Assert.True(Within(3, () => clicks == 1));
			Assert.Same(window, clickedBy);
			Assert.Equal(IntPtr.Zero, cookie);
			window.CloseInfoWindow(false);
			Assert.True(Within(2, () => !Shown("More Info Test")));

			window.SetInfoButton(false);
			Show(window, "More Info Test");
			XDoTool("search --name \"^More Info Test$\" key --window %1 Return");
			// Waits so a late, unexpected click would still be counted before the assertion below.
			Thread.Sleep(1000);
			window.CloseInfoWindow(false);
			// Turned back on after closing, so the window ends with the button enabled.
			window.SetInfoButton(true);
			Assert.Equal(1, clicks);
		}

		[Fact]
		public void LogosShowTheirColourAndUpdateSplashRedraws()
		{
			Color red = Color.FromArgb(230, 20, 60), green = Color.FromArgb(20, 200, 80), blue = Color.FromArgb(30, 40, 210);
			var window = new InfoWindow();
			using(var bitmap = Filled(red))
			{
				// The bitmap is disposed right after being set, and the test still expects red on
				// screen.
				window.SetBmpProdHandle(bitmap);
			}
			Show(window, "Logo Test");
			Assert.True(Within(3, () => OnScreen(red)));
			window.CloseInfoWindow(false);
			Assert.True(Within(2, () => !Shown("Logo Test")));

			var path = Path.GetTempFileName();
			using(var bitmap = new Bitmap(300, 70, PixelFormat.Format8bppIndexed))
			{
				var palette = bitmap.Palette;
				// The new indexed bitmap's pixels are left at index 0, so the whole image takes
				// palette entry 0 and shows green.
				palette.Entries[0] = green;
				bitmap.Palette = palette;
				bitmap.Save(path, ImageFormat.Bmp);
			}
			window.SetProdBmpFileName(path);
			// Deleted before Show, yet green is expected, so the logo must not depend on the file
			// existing afterwards.
			File.Delete(path);
			Show(window, "Logo Test");
			Assert.True(Within(3, () => OnScreen(green)));

			using(var bitmap = Filled(blue))
			{
				window.SetBmpProdHandle(bitmap);
			}
			Thread.Sleep(500);
			// Setting a new handle while the window is up does not repaint it; only UpdateSplash
			// brings the blue logo in.
			Assert.False(OnScreen(blue));
			window.UpdateSplash();
			Assert.True(Within(3, () => OnScreen(blue)));
			window.CloseInfoWindow(false);
		}

		[Fact]
		public void VersionInfoPartsBeginTheVersionString()
		{
			var window = new InfoWindow();
			var parts = new[] { "Major", "Minor", "Fix" }.Select(window.GetVersionInfo).ToArray();
			Assert.All(parts, part => Assert.Matches("^[0-9]+$", part));
			// For example, parts 1, 2 and 3 join to "1.2.3", which must be the start of the full
			// version string.
			Assert.StartsWith(string.Join(".", parts), window.GetVersionString());
			// A key that is not recognised yields an empty string, not null or an error.
			Assert.Equal("", window.GetVersionInfo("Patch"));
		}
	}
}
