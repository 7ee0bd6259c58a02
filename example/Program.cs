/*
 * Builds one InfoWindow, fills its text lines, picks a built-in logo and hooks two console-logging
 * events before the main form exists. The same object then serves twice. It appears with false as
 * a splash when the form is first shown. It appears again with true whenever the About button is
 * clicked.
 */
using System;
using System.Windows.Forms;

namespace Vector.InfoWindow.NET.Example
{
	/// <summary>
	/// A main window whose splash and About box are one InfoWindow.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main()
		{
			var info = new InfoWindow();
			info.SetProductName("Example Product");
			info.SetProductLine("Example product line");
			info.SetVersionLine("Version 1.0");
			info.SetAdditionalProductLine("Additional product line");
			info.SetProductOptions("Options: none");
			info.SetHardwareInformation("Hardware: none attached");
			info.SetProductDescription("Shows how a program uses InfoWindow");
			info.SetLegalityNotice("Provided as is, without warranty");
			info.SetAdditionalInformation("Additional information");
			info.SetCompanyName("Example Company");
			info.SetCopyright("Copyright (c) Example Company");
			info.SetCustomerAndSerialLine("Example Customer", "0000-0001");
			info.SelectDefaultBmpProdLogo(1);
			info.MoreInfoClicked += (sender, e) => Console.WriteLine("More Info clicked");
			info.OnEndTimer += (sender, e) => Console.WriteLine("Display timer ended");

			var main = new Form { Text = "Example", Width = 400, Height = 200 };
			var about = new Button { Text = "About", Left = 20, Top = 20 };
			about.Click += (sender, e) => info.ShowInfoWindow(main, true);
			main.Controls.Add(about);
			main.Shown += (sender, e) =>
			{
				// Shown fires once the form is on screen. Per the timer test,
				// CloseInfoWindow(true) leaves the splash up until its display timer ends, which
				// raises OnEndTimer.
				info.ShowInfoWindow(main, false);
				info.CloseInfoWindow(true);
			};
			// Both InfoWindow calls run inside this message loop, on the thread that owns main.
			Application.Run(main);
		}
	}
}
