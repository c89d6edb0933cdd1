/*
 * Wraps a native MPEG decoder DLL in a player object for Windows Forms hosts. Every DLL call goes
 * through one exported entry point, invoked via CallWindowProc with a command word in the
 * window-handle slot and up to three int or string arguments. The library handle and entry point
 * live in static fields shared by all instances. Each public method first calls init, which loads
 * the DLL on first use and remembers a failure. open and play start two form timers: one drives
 * the host's progress callback, the other polls the decoder status and raises the finish callback
 * when it reads 0.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace PRITEDOR {
	public class MP3Player 
	{
		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		static extern int MessageBox(int hWnd, String text, String caption, int type);
		[DllImport("kernel32")]
		static extern int GetProcAddress(int hModule,string lpProcName);
		[DllImport("kernel32")]
		static extern int FreeLibrary(int hLibModule);
		[DllImport("kernel32")]
		static extern int LoadLibraryA(string lpLibFileName);
		/// <summary>
		/// The three CallWindowProc aliases let the single entry point receive ints, read-only
		/// strings, or writable 300-char buffers that the DLL fills in.
		/// </summary>
		[DllImport("user32", EntryPoint="CallWindowProc")]
		static extern int CallWindowProcint(int lpPrevWndFunc,string command, int msg,int wParam,int lParam);
		[DllImport("user32", EntryPoint="CallWindowProc")]
		static extern int CallWindowProcString(int lpPrevWndFunc,string command, string msg,String wParam,String lParam);
		[DllImport("user32", EntryPoint="CallWindowProc")]
		static extern int CallWindowProcStringBuilder(int lpPrevWndFunc,string command, StringBuilder msg,StringBuilder wParam,StringBuilder lParam);
		[DllImport("winmm.dll")]
		static extern int waveOutGetNumDevs(); 

		[DllImport("shell32")]
		static extern int ShellExecute(int hwnd, string operation, string lpfile,
			string parameters, string directory,int showcomand);

		/// <summary>
		/// -1 matches the WAVE_MAPPER value used by winmm, as opposed to a numbered device from 0
		/// to the device count minus one.
		/// </summary>
		public const int WAVE__MAPPER = -1;
		/// <summary>
		/// Static, so one loaded library serves every player; nomore becomes 1 after a load failure
		/// and nothing shown clears it, so the error box appears only once and later calls return
		/// 3.
		/// </summary>
		static int dllvalue=0;
		static int nomore=0;
		static int dllfunction=0;
		/// <summary>
		/// timer fires the progress callback and timer2 watches for the end of playback; both are
		/// form timers, so callbacks run on the UI thread.
		/// </summary>
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Timer timer2;
		public delegate void UpdateForm();
		private UpdateForm progresscallback ;
		private UpdateForm finishcallback ;
		/// <summary>
		/// Holds the DLL's checkfile result from the last open or play; 0 means no error.
		/// </summary>
		private int lasterrorcode = 0;

		public MP3Player()
		{
			// Loading at construction reports a missing DLL before the first playback call.
			init();
			timer = new System.Windows.Forms.Timer(); 
			timer.Enabled=false;
			timer.Interval=100;
			timer.Tick+=new EventHandler(TimerTick);

			timer2 = new System.Windows.Forms.Timer(); 
			timer2.Enabled=false;
			timer2.Interval=1000;
			timer2.Tick+=new EventHandler(TimerTick2);
		}
		private void TimerTick(object sender, EventArgs e)
		{
			if (progresscallback!=null)
			{
				progresscallback();
			}
			// After the first 200 ms tick, or the 3000 ms delay set by a seek, the callback
			// settles to once per second.
			timer.Interval=1000;
		}
		private void TimerTick2(object sender, EventArgs e)
		{
			// The first check comes 1000 ms after open or play; later checks run every 100 ms.
			timer2.Interval=100;
			// status also returns 0 when init fails, so either case stops both timers and fires the
			// finish callback once; a play or open made by that callback starts them again.
			if (status()==0)
			{
				timer2.Enabled=false;
				timer.Enabled=false;
				if (finishcallback!=null)
				{
					finishcallback();
				}
			}
		}
		/// <summary>
		/// Returns 0 when loaded, 2 if the DLL will not load, 4 if the entry point is missing, and
		/// 3 on every call after either failure.
		/// </summary>
		private int init()
		{
			if (nomore!=0)
			{
				return 3;
			}
			if (dllvalue!=0)
			{
				return 0;
			}
			dllvalue=LoadLibraryA("rspmp3player.dll");
			if (dllvalue==0)
			{
				MessageBox(0, "Unable to load the required DLL rspmp3player.dll ", "DLL Error", 0);
				nomore=1;
				return 2;
			}
			dllfunction=GetProcAddress(dllvalue,"interface1");
			if (dllfunction==0)
			{
				MessageBox(0, "Unable to load the required function in the DLL rspmp3player.dll ", "DLL Error", 0);
				nomore=1;
				return 4;
			}
			return 0;
		}
		/// <summary>
		/// Returns 1 when nothing is loaded and 2 if FreeLibrary fails; on success dllvalue is
		/// reset, so the next init loads the DLL again.
		/// </summary>
		private int deinit()
		{
			if (dllvalue==0)
			{
				return 1;
			}
			if (FreeLibrary(dllvalue)==0)
			{
				return 2;
			}
			dllvalue=0;
			return 0;
		}
		private void checkinputfile(String filename)
		{
			if (init()!=0)
			{
				return;
			}
			StringBuilder string1BUILDER = new StringBuilder(300); 
			StringBuilder string2BUILDER = new StringBuilder(300);
			StringBuilder string3BUILDER = new StringBuilder(300);
			string1BUILDER.Append(filename); 
			// The verdict is kept in lasterrorcode rather than returned; open and play carry on
			// whatever it says, so callers read it through getlasterror.
			lasterrorcode=CallWindowProcStringBuilder(dllfunction,"checkfile",string1BUILDER,string2BUILDER,string3BUILDER);
		}
		public int open(String filename)
		{
			if (init()!=0)
			{
				return 1;
			}
			checkinputfile(filename);
			int a;
			// Closes any current track, then polls bstatus every 50 ms on the calling thread until
			// it no longer reads 1, before the new file is passed in.
			CallWindowProcString(dllfunction,"bclose"," "," "," ");
			a=CallWindowProcString(dllfunction,"bstatus"," "," "," ");
			while (a==1)
			{
				a=CallWindowProcString(dllfunction,"bstatus"," "," "," ");
				System.Threading.Thread.Sleep(50);
			}
			int argument=1;
			// The value 1 here, against 0 in play, is the only difference between the two methods.
			CallWindowProcint(dllfunction,"setcontrolplayer",argument,0,0);

			StringBuilder string1BUILDER = new StringBuilder(300); 
			StringBuilder string2BUILDER = new StringBuilder(300);
			StringBuilder string3BUILDER = new StringBuilder(300);
			string1BUILDER.Append(filename); 
			CallWindowProcStringBuilder(dllfunction,"test0",string1BUILDER,string2BUILDER,string3BUILDER);

			argument=2;
			CallWindowProcint(dllfunction,"test3",argument,0,0);

			// The progress callback first fires after 200 ms and the finish poll after 1000 ms.
			timer2.Interval=1000;
			timer2.Enabled=true;
			timer.Interval=200;
			timer.Enabled=true;
			return 0;
		}
		public void play(String filename)
		{
			if (init()!=0)
			{
				return;
			}
			checkinputfile(filename);
			int a;
			CallWindowProcString(dllfunction,"bclose"," "," "," ");
			a=CallWindowProcString(dllfunction,"bstatus"," "," "," ");
			while (a==1)
			{
				a=CallWindowProcString(dllfunction,"bstatus"," "," "," ");
				System.Threading.Thread.Sleep(50);
			}
			int argument=0;
			CallWindowProcint(dllfunction,"setcontrolplayer",argument,0,0);

			StringBuilder string1BUILDER = new StringBuilder(300); 
			StringBuilder string2BUILDER = new StringBuilder(300);
			StringBuilder string3BUILDER = new StringBuilder(300);
			string1BUILDER.Append(filename); 
			CallWindowProcStringBuilder(dllfunction,"test0",string1BUILDER,string2BUILDER,string3BUILDER);
			argument=2;
			CallWindowProcint(dllfunction,"test3",argument,0,0);

			timer2.Interval=1000;
			timer2.Enabled=true;
			timer.Interval=200;
			timer.Enabled=true;
		}
		public void pause()
		{
			if (init()!=0)
			{
				return;
			}
			CallWindowProcString(dllfunction,"pause"," "," "," ");
		}
		public void resume()
		{
			if (init()!=0)
			{
				return;
			}
			CallWindowProcString(dllfunction,"bresume"," "," "," ");
		}
		public void close()
		{
			if (init()!=0)
			{
				return;
			}
			CallWindowProcString(dllfunction,"bclose"," "," "," ");
			// Only the progress timer stops; timer2 keeps polling and fires the finish callback
			// once status reads 0.
			timer.Enabled=false;
		}
		public int status()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"bstatus"," "," "," ");
		}
		public int isvbr()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"vbr"," "," "," ");
		}
		public int getseconds()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"seconds"," "," "," ");
		}
		public int getbitrate()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"bitrate"," "," "," ");
		}
		public String getlayer()
		{
			if (init()!=0)
			{
				return " ";
			}
			int a=CallWindowProcString(dllfunction,"layer"," "," "," ");
			// Maps 0, 1, 2 to the layer numerals; any other value, and an init failure, yields a
			// single space.
			switch (a)
			{
				case 0:
				{
					return "I";
				}
				case 1:
				{
					return "II";
				}
				case 2:
				{
					return "III";
				}
			}
			return " ";
		}
		public int getsamplerate()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"samplerate"," "," "," ");
		}
		public int getfilelength()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"totalbytes"," "," "," ");
		}
		public String getstereomode()
		{
			if (init()!=0)
			{
				return "";
			}
			int a=CallWindowProcString(dllfunction,"mode"," "," "," ");
			// Maps 0 to 3 to channel-mode names; anything else, and an init failure, yields an
			// empty string.
			switch (a)
			{
				case 0:
				{
					return "single channel";
				}
				case 1:
				{
					return "dual channel";
				}
				case 2:
				{
					return "joint stereo";
				}
				case 3:
				{
					return "stereo";
				}
			}
			return "";
		}
		public int getmp3lengthtime()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"getlenmp3"," "," "," ");
		}
		public String gettimeplayedstring()
		{
			if (init()!=0)
			{
				return "";
			}
			StringBuilder string1BUILDER = new StringBuilder(300); 
			StringBuilder string2BUILDER = new StringBuilder(300);
			StringBuilder string3BUILDER = new StringBuilder(300);

			// The DLL writes the text into the first buffer, which is what this returns.
			CallWindowProcStringBuilder(dllfunction,"gettimeplay",string1BUILDER,string2BUILDER,string3BUILDER);
			return string1BUILDER.ToString() ;
		}
		public String gettimemp3string()
		{
			if (init()!=0)
			{
				return "";
			}
			StringBuilder string1BUILDER = new StringBuilder(300); 
			StringBuilder string2BUILDER = new StringBuilder(300);
			StringBuilder string3BUILDER = new StringBuilder(300);

			CallWindowProcStringBuilder(dllfunction,"getlenstring",string1BUILDER,string2BUILDER,string3BUILDER);
			return string1BUILDER.ToString() ;
		}
		public int getmp3lengthseconds()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"getlengs"," "," "," ");
		}
		public int getpercentposition()
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcString(dllfunction,"getsecpor"," "," "," ");
		}
		public int setplaybackpercentposition(int newvalue)
		{
			if (init()!=0)
			{
				return 0;
			}
			// Pushes the next progress callback out to 3000 ms; TimerTick then sets it back to
			// 1000.
			timer.Interval=3000;
			return CallWindowProcint(dllfunction,"setpospor",newvalue,0,0);
		}
		public int setwaveoutdevice(int newvalue)
		{
			if (init()!=0)
			{
				return 0;
			}
			return CallWindowProcint(dllfunction,"setwaveoutdevice",newvalue,0,0);
		}

		public int getnumberofwaveoutdevices()
		{
			if (init()!=0)
			{
				return 0;
			}
			// The count comes from winmm, not the decoder DLL, though init must still succeed or
			// this returns 0.
			return waveOutGetNumDevs();
		}
		public String getwaveoutdevicename(int devicenumber)
		{
			if (init()!=0)
			{
				return "";
			}
			// The device number goes in first; the name is then read back from the first buffer
			// filled by getnamedevice2, so these two calls must stay in this order.
			CallWindowProcint(dllfunction,"getnamedevice1",devicenumber,0,0);
			StringBuilder string1BUILDER = new StringBuilder(300); 
			StringBuilder string2BUILDER = new StringBuilder(300);
			StringBuilder string3BUILDER = new StringBuilder(300);

			CallWindowProcStringBuilder(dllfunction,"getnamedevice2",string1BUILDER,string2BUILDER,string3BUILDER);
			return string1BUILDER.ToString() ;
		}
		public String controlname()
		{
			return "BELTARIA MP3 Player .Net 1.1.0";
		}
		public void passcallback(UpdateForm function)
		{
			// Replaces any earlier callback; passing null stops notifications while the timer
			// keeps running.
			progresscallback=function;
		}
		public void passfinishevent(UpdateForm function)
		{
			finishcallback=function;
		}
		public void goto_rspsoftware()
		{
			if (init()!=0)
			{
				return;
			}
			CallWindowProcint(dllfunction,"gotorsp",0,0,0);
		}
		public String getlasterrorstring(int errocode)
		{
			if (init()!=0)
			{
				return "";
			}
			// Reads the code stored by the last open or play, not the errocode argument; codes
			// above 3 give a single space.
			switch(lasterrorcode)
			{
				case 0:
				{
					return "No error ";
				}
				case 1:
				{
					return "Empty string passed as file name ";
				}
				case 2:
				{
					return "Zero bytes filename ";
				}
				case 3:
				{
					return "File don't exit or invalid path ";
				}
			}
			return " ";
		}
		public int getlasterror()
		{
			if (init()!=0)
			{
				return 0;
			}
			// Returns 0 both for no error and when the DLL cannot be loaded.
			return lasterrorcode;
		}
		public void About()
		{
			MessageBox(0, "Unlicensed version\n\n.Net library to play MP3 files , this control is using a high-quality MPEG audio decoder , and it is capable of playing layer I , II and III , has support also to MPEG 2.0 and MPEG 2.5, the decoder engine is optimized for speed when running on new processors",controlname(), 0x00040040);
		}
	}	
}
