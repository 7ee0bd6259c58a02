using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Vector.InfoWindow.NET
{
	public class InfoWindow
	{
		//Callback used by MFC
		delegate UInt64 InfoWindowCallBack(IntPtr parent, IntPtr cookie);
		/// <summary>
		/// The delegate is kept in a field because native code holds only a function pointer; if
		/// nothing managed referenced it, the garbage collector could collect it and a later button
		/// click would call freed memory.
		/// </summary>
		private InfoWindowCallBack mInfoWindowCallBack;

		delegate UInt64 OnEndTimerCallBack(IntPtr cookie);
		/// <summary>
		/// Kept alive for the same reason as mInfoWindowCallBack: the native timer calls back
		/// through this pointer long after the constructor returns.
		/// </summary>
		private OnEndTimerCallBack mOnEndTimerCallBack;

		private bool showInfoWindowOnNextIdle;
		private Form parentToUseOnNextIdle;

		[DllImport("InfoWindow2.dll")]
		static extern void swCloseInfoWindow(bool waitForTimer);
		[DllImport("InfoWindow2.dll")]
		static extern string swGetVersionInfo(string subName);
		[DllImport("InfoWindow2.dll")]
		static extern string swGetVersionString();
		[DllImport("InfoWindow2.dll")]
		static extern void swSelectDefaultBmpProdLogo(int logoId);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetAdditionalInformation(string addInfo);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetAdditionalProductLine(string addProdLine);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetBmpProdHandle(IntPtr hBitmap);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetCompanyName(string companyName);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetCopyright(string copyRight);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetCustomerAndSerialLine(string customerCompany, string serialNumber);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetHardwareInformation(string hardwareInfo);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetInfoButton(bool infoButton);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetInfoWindowCallBack(InfoWindowCallBack callback, IntPtr cookie);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetLanguage(string language);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetLegalityNotice(string legNotice);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetOnTimerCallBack(OnEndTimerCallBack callback, IntPtr cookie);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetProdBmpFileName(string bitmapName);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetProductDescription(string prodDesc);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetProductLine(string prodLine);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetProductName(string prodName);
		[DllImport("InfoWindow2.dll")]
		static extern void swSetProductOptions(string prodOptions);
		[DllImport("InfoWindow2.dll")]
		static extern void swShowInfoWindow(IntPtr parent, bool doModal);
		[DllImport("InfoWindow2.dll")]
		static extern void swShowRegistration(bool show);
		[DllImport("InfoWindow2.dll")]
		static extern void swUpdateSplash();
		[DllImport("InfoWindow2.dll")]
		static extern void swSetVersionLine(string prodVersion);

		/// <summary>
		/// Event handler for More Info button being clicked
		/// </summary>
 		public event MoreInfoClickedHandler MoreInfoClicked;
		/// <summary>
		/// Event handler for when a timer goes off
		/// </summary>
		public event OnEndTimerHandler OnEndTimer; 
		
		/// <summary>
		/// Default constructor for InfoWindow.  Tells MFC window about callback functions
		/// </summary>
		public InfoWindow()
		{
			//create a callback for MFC to use
			mInfoWindowCallBack = new InfoWindowCallBack(InfoWindowCallBackHandler);
			mOnEndTimerCallBack = new OnEndTimerCallBack(OnEndTimerCallBackHandler);

			//Register our callback function with MFC.
			swSetInfoWindowCallBack(mInfoWindowCallBack, IntPtr.Zero);
			// Registration happens per instance; a later InfoWindow replaces these callbacks,
			// leaving events on earlier instances unraised.
			swSetOnTimerCallBack(mOnEndTimerCallBack, IntPtr.Zero);
		}


		/// <summary>
		/// Shows information window with copyright, More Info button, and timer.
		/// If a parent is given then the window is set as its child.
		/// </summary>
		/// <param name="parent">Window that will be the parent</param>
		/// <param name="doModal">Whether or not window is modal</param>
		public void ShowInfoWindow(Form parent, bool doModal)
		{
			//We have to wait until we know no more changes to Strings will be made.
			//hook into OnIdle to call swShow.
			//Set a flag that we want to show after the next OnIdle			
			showInfoWindowOnNextIdle = true;

            // Stored for the idle handler, which runs later; a null parent shows the window with
            // no owner (IntPtr.Zero).
            parentToUseOnNextIdle = parent;

			// A modal show blocks inside the native call, so it is deferred to Application.Idle,
			// letting any Set calls made after ShowInfoWindow in the same message still reach the
			// window first.
			if(doModal)
			{
                // Each modal request adds one Idle handler; two requests before an Idle would add
                // it twice, and the first run removes only one of them.
                StartIdleListening();
			}
			else
			{
				//There is no modal loop which will cause OnIdle to get called.
				//So let's display the window right now.
				if(parentToUseOnNextIdle != null)
				{
					// Shown at once, so only texts set before this call are certain to appear;
					// later changes may need UpdateSplash.
					swShowInfoWindow(parentToUseOnNextIdle.Handle, doModal);
				}
				else
				{
					swShowInfoWindow(IntPtr.Zero, doModal);
				}
			}
		}

		/// <summary>
		/// Closes InfoWindow if window is shown
		/// </summary>
		/// <param name="waitForTimer">Close when timer goes off or is terminated</param>
		public void CloseInfoWindow(bool waitForTimer)
		{
			// With waitForTimer true the window stays until its display timer ends.
			swCloseInfoWindow(waitForTimer);
		}

		/// <summary>
		/// Set whether or not InfoWindow should have a More Info button
		/// </summary>
		/// <param name="infoButton">whether or not InfoWindow should have Info button</param>
		public void SetInfoButton(bool infoButton)
		{
			swSetInfoButton(infoButton);
		}

		/// <summary>
		/// Specifies which built-in logo to use in InfoWindow
		/// </summary>
		/// <param name="logoID">Identifier of the built-in logo</param>
		public void SelectDefaultBmpProdLogo(int logoID)
		{
			swSelectDefaultBmpProdLogo(logoID);
		}


		/// <summary>
		/// Bitmap file to load to use for the logo image.
		/// NOTE- Must be 300x70 bmp file with a 256 color (8 bit) palette, uncompressed format
		/// </summary>
		/// <param name="bitmapName">filename of the bitmap to use</param>
		public void SetProdBmpFileName(string bitmapName)
		{
			// The file must meet the 300x70, 8-bit palette, uncompressed rule in the summary
			// above.
			swSetProdBmpFileName(bitmapName);
		}

		/// <summary>
		/// Provide a bitmap whose Win32 HBITMAP is used as the new logo for the application.
		/// </summary>
		/// <param name="bmpLogo">Bitmap for InfoWindow to use for picture</param>
		public void SetBmpProdHandle(Bitmap bmpLogo)
		{
			// GetHbitmap creates a new GDI bitmap on every call; this wrapper never frees it, so
			// each call holds one more GDI handle.
			swSetBmpProdHandle(bmpLogo.GetHbitmap());
		}

		/// <summary>
		/// Set line by product logo
		/// </summary>
		/// <param name="prodLine">Line by product logo</param>
		public void SetProductLine(string prodLine)
		{
			swSetProductLine(prodLine);
		}

		/// <summary>
		/// Set line by version number
		/// </summary>
		/// <param name="productVersion">Line by version number</param>
		public void SetVersionLine(String productVersion)
		{
			swSetVersionLine(productVersion);
		}

		/// <summary>
		/// Set line below version number
		/// </summary>
		/// <param name="addProdLine">Line below version number</param>
		public void SetAdditionalProductLine(string addProdLine)
		{
			swSetAdditionalProductLine(addProdLine);
		}

		/// <summary>
		/// Product descriptors
		/// </summary>
		/// <param name="prodOptions">Product options</param>
		public void SetProductOptions(string prodOptions)
		{
			swSetProductOptions(prodOptions);
		}

		/// <summary>
		/// Information about the hardware status and firmware
		/// </summary>
		/// <param name="hardwareInfo">hardware status and firmware information</param>
		public void SetHardwareInformation(string hardwareInfo)
		{
			swSetHardwareInformation(hardwareInfo);
		}

		/// <summary>
		/// Description of product details
		/// </summary>
		/// <param name="prodDesc">product details</param>
		public void SetProductDescription(string prodDesc)
		{
			swSetProductDescription(prodDesc);
		}

		/// <summary>
		/// Legal notice of disclaimers
		/// </summary>
		/// <param name="legNotice">Legal notice</param>
		public void SetLegalityNotice(string legNotice)
		{
			swSetLegalityNotice(legNotice);
		}

		/// <summary>
		/// Extra information
		/// </summary>
		/// <param name="addInfo">extra information</param>
		public void SetAdditionalInformation(string addInfo)
		{
			swSetAdditionalInformation(addInfo);
		}

		/// <summary>
		/// Name of the product (top of window)
		/// </summary>
		/// <param name="prodName">Product name</param>
		public void SetProductName(string prodName)
		{
			swSetProductName(prodName);
		}

		/// <summary>
		/// At the bottom of the dialog
		/// </summary>
		/// <param name="copyright">Copyright string</param>
		public void SetCopyright(string copyright)
		{
			swSetCopyright(copyright);
		}

		/// <summary>
		/// Line above the legality notice
		/// </summary>
		/// <param name="customerCompany">Line above legality notice</param>
		/// <param name="serialNumber">Serial number</param>
		public void SetCustomerAndSerialLine(string customerCompany, string serialNumber)
		{
			swSetCustomerAndSerialLine(customerCompany, serialNumber);
		}

		/// <summary>
		/// Forces updating the draw of the splash screen
		/// </summary>
		public void UpdateSplash()
		{
			swUpdateSplash();
		}

		/// <summary>
		/// Whether the registration string should be shown at bottom of dialog
		/// </summary>
		/// <param name="show">show registration or not</param>
		public void ShowRegistration(bool show)
		{
			swShowRegistration(show);
		}

		/// <summary>
		/// Change language specific variables to the language indicated
		/// </summary>
		/// <param name="language">New language to show				
        /// EN for English, DE for German, FR for French, JA for Japanese
        /// CZ for Czech, IT for Italian, PT for Portuguese, ES for Spanish
        /// </param>
		public void SetLanguage(string language)
		{
			// Codes follow the two-letter list in the parameter text above.
			swSetLanguage(language);
		}			


        /// <summary>
        /// Name of the company
        /// </summary>
        /// <param name="companyName">Name of the company</param>
        public void SetCompanyName(string companyName)
        {
            swSetCompanyName(companyName);
        }
		
		///<summary>
		///Retrieves the version numbers and build date in a string
		///</summary>
		///<returns>Version numbers and build date</returns>	
		public string GetVersionString()
		{			
			return swGetVersionString();
		}

		/// <summary>
		/// Retrieves Major, Minor, and Fix version numbers and build date as string
		/// </summary>
		/// <param name="subName">Major, Minor, Fix, Build</param>
		/// <returns>Version information</returns>
		public string GetVersionInfo(string subName)
		{			
			// subName is one of Major, Minor, Fix or Build, as listed above.
			return swGetVersionInfo(subName);
		}


		/// <summary>
		/// When Idle was triggered and permission was given to show window
		/// we want to show the window instead of Idle
		/// </summary>
		/// <remarks>We have to wait until we know no more changes to Strings will be made</remarks>
		/// <param name="sender">Sender</param>
		/// <param name="args">Event arguments</param>
        private void OnApplicationIdle(Object sender, EventArgs args)
		{
			//remove ourself as an onIdle handler
			StopIdleListening();

			// The flag stays false unless ShowInfoWindow was called since the last Idle, so an
			// extra Idle run shows nothing.
			if(showInfoWindowOnNextIdle)
			{
				//OnIdle after making InfoWindow2 static settings so let's show
				if(parentToUseOnNextIdle != null)
				{
					swShowInfoWindow(parentToUseOnNextIdle.Handle, true);
				}
				else
				{
					swShowInfoWindow(IntPtr.Zero, true);
				}
				// Cleared so the form is not held after use; the next request must supply its
				// parent again.
				parentToUseOnNextIdle = null;
			}
			//set so this won't be called unless requested again
			showInfoWindowOnNextIdle = false;
		}

		void StartIdleListening()
		{
			// Application.Idle is raised on the UI thread's message loop, so the deferred show
			// runs only while a message loop is pumping on this thread.
			Application.Idle += new EventHandler(this.OnApplicationIdle);
		}
		
		void StopIdleListening()
		{
			// Removing works with a new delegate instance because delegates compare equal by
			// target and method.
			Application.Idle -= new EventHandler(this.OnApplicationIdle);
		}
		
		//Callback from MFC window when more info button is clicked
		UInt64 InfoWindowCallBackHandler(IntPtr parent, IntPtr cookie)
		{			
			// With no subscribers the click is ignored and 0 is still returned.
			if(MoreInfoClicked != null)
			{
				// The cookie is always IntPtr.Zero here, because the constructor registered both
				// callbacks with IntPtr.Zero.
				MoreInfoClicked(this, new MoreInfoClickedEventArgs(cookie));
			}
			// The native side receives 0 as the result; the handler's outcome is not reported
			// back.
			return 0;
		}
		
		//Callback from MFC window when timer runs out
		UInt64 OnEndTimerCallBackHandler(IntPtr cookie)
		{
			// The window is closed before listeners run, so an OnEndTimer handler sees it already
			// closed and may show it again without racing this close.
			CloseInfoWindow(false);
			// The null check skips raising the event when nothing is subscribed.
			if(OnEndTimer != null)
			{
				OnEndTimer(this, new OnEndTimerEventArgs(cookie));
			}
			return 0;
		}
	}

    /// <summary>
	/// For optional event arguments passed by MoreInfoClicked event
	/// </summary>
	public class MoreInfoClickedEventArgs : System.EventArgs
    {
		/// <summary>
		/// The cookie is passed through from the native callback unchanged.
		/// </summary>
		IntPtr mCookie;

		/// <summary>
		/// cookie: optional event argument
		/// </summary>
		public IntPtr Cookie
		{
			get
			{
				return mCookie;
			}
			set
			{
				mCookie = value;
			}
		}

	    public MoreInfoClickedEventArgs(IntPtr cookie)
        {
			Cookie = cookie;
        }
    }
	
	/// <summary>
	/// For optional event arguments passed by OnEndTimer event
	/// </summary>
	public class OnEndTimerEventArgs : System.EventArgs
    {
		IntPtr mCookie;

		/// <summary>
		/// cookie: optional event argument
		/// </summary>
		public IntPtr Cookie
		{
			get
			{
				return mCookie;
			}
			set
			{
				mCookie = value;
			}
		}

	    public OnEndTimerEventArgs(IntPtr cookie)
        {
			Cookie = cookie;
        }
    }

    /// <summary>
    /// Handlers receive the InfoWindow as sender.
    /// </summary>
    public delegate void MoreInfoClickedHandler(object sender, MoreInfoClickedEventArgs e);
	public delegate void OnEndTimerHandler(object sender, OnEndTimerEventArgs e);
}
