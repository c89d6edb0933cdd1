/*
 * xUnit tests that drive an MP3Player through play, open, pause, resume, seek, close and device
 * selection, checking its status codes, callbacks, errors and track info. In these tests status 1
 * means playing, 2 means paused or opened, and 0 means stopped after close. Tests that wait for
 * callbacks or position changes call pump, which runs Application.DoEvents until a condition
 * holds. Playback writes its audio to waveout.wav in the working directory, and the first test
 * reads that file back. The last test compiles and runs a separate host process to check what
 * happens when the decoder library can't be loaded.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using PRITEDOR;
using Xunit;

// The decoder stand-in plays one track at a time for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MP3PlayerTests
{
	/// <summary>
	/// Both paths are built from the base directory, so the tests do not depend on the working
	/// directory. The theory below expects each file to be 22050 Hz and about two seconds long.
	/// </summary>
	static readonly string mono = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "mono-cbr.mp3");
	static readonly string stereo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "stereo-vbr.mp3");

	// Pumps the form timers, as a host's message loop would, until the condition holds or time runs out.
	static bool pump(Func<bool> condition, int milliseconds)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!condition() && watch.ElapsedMilliseconds < milliseconds)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
		// The condition is checked once more after the loop, so a condition that became true
		// during the last pass still counts as success.
		return condition();
	}

	[Fact]
	public void play_calls_back_while_playing_and_at_the_end_and_writes_the_audio()
	{
		MP3Player player = new MP3Player();
		int ticks = 0;
		bool finished = false;
		player.passcallback(() => ticks++);
		player.passfinishevent(() => finished = true);
		// This clears any file left by an earlier run, so the read below sees only this run's
		// output. File.Delete does not throw when the file is absent.
		File.Delete("waveout.wav");
		player.play(mono);
		Assert.Equal(1, player.status());
		Assert.True(pump(() => finished, 8000));
		Assert.True(ticks > 0);
		byte[] wave = File.ReadAllBytes("waveout.wav");
		// This assumes a 44-byte WAV header, and offset 28 holds the byte rate. For example, a
		// byte rate of 44100 with 88200 data bytes gives 2.0 s.
		double seconds = (wave.Length - 44) / (double)BitConverter.ToInt32(wave, 28);
		Assert.InRange(seconds, 1.9, 2.2);
	}

	[Fact]
	public void a_finish_callback_that_plays_the_next_track_gets_its_progress_and_finish()
	{
		MP3Player player = new MP3Player();
		int finishes = 0;
		int ticks = 0;
		// The next track starts from inside the first finish callback, and the tick count is reset
		// after it starts. The test only passes if the player delivers a second finish for the new
		// track.
		player.passfinishevent(() => { if (++finishes == 1) { player.play(mono); ticks = 0; } });
		player.passcallback(() => ticks++);
		player.play(stereo);
		Assert.True(pump(() => finishes == 2, 8000));
		Assert.True(ticks > 0);
	}

	[Fact]
	public void open_waits_paused_until_resume()
	{
		MP3Player player = new MP3Player();
		// A successful open returns 0 and leaves the player paused (status 2) until resume.
		Assert.Equal(0, player.open(stereo));
		Assert.Equal(2, player.status());
		Assert.Equal(22050, player.getsamplerate());
		player.resume();
		Assert.Equal(1, player.status());
		player.close();
	}

	[Fact]
	public void pause_holds_the_position_and_resume_moves_it_on()
	{
		MP3Player player = new MP3Player();
		player.play(mono);
		pump(() => player.getpercentposition() > 20, 2000);
		player.pause();
		// The sleep lets the position settle after pause. The pump with a false condition then
		// runs the loop for 500 ms, so any update that should not happen would show.
		Thread.Sleep(100);
		int held = player.getpercentposition();
		pump(() => false, 500);
		Assert.Equal(2, player.status());
		Assert.Equal(held, player.getpercentposition());
		player.resume();
		Assert.True(pump(() => player.getpercentposition() > held, 2000));
		player.close();
	}

	[Fact]
	public void close_stops_and_raises_the_finish_callback()
	{
		MP3Player player = new MP3Player();
		bool finished = false;
		player.passfinishevent(() => finished = true);
		player.play(stereo);
		player.close();
		Assert.Equal(0, player.status());
		// Close reports stopped at once, but the finish callback arrives only once the loop is
		// pumped.
		Assert.True(pump(() => finished, 3000));
	}

	[Theory]
	[InlineData("mono-cbr.mp3", 32, 0, "single channel", 8255, 2063)]
	[InlineData("stereo-vbr.mp3", 21, 1, "joint stereo", 5413, 2000)]
	public void track_info_is_read_from_the_file(string file, int bitrate, int vbr, string mode, int bytes, int milliseconds)
	{
		MP3Player player = new MP3Player();
		player.open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", file));
		Assert.Equal("III", player.getlayer());
		Assert.Equal(bitrate, player.getbitrate());
		Assert.Equal(vbr, player.isvbr());
		Assert.Equal(22050, player.getsamplerate());
		Assert.Equal(mode, player.getstereomode());
		Assert.Equal(bytes, player.getfilelength());
		// For the mono CBR file, 8255 bytes × 8 / 32 kbit/s = 2063.75 ms, which shows as 2063.
		Assert.Equal(milliseconds, player.getmp3lengthtime());
		Assert.Equal(2, player.getmp3lengthseconds());
		Assert.Equal("00:02", player.gettimemp3string());
		player.close();
	}

	[Fact]
	public void seeking_to_half_way_moves_the_position()
	{
		MP3Player player = new MP3Player();
		player.open(mono);
		Assert.Equal(0, player.setplaybackpercentposition(50));
		Assert.True(pump(() => player.getpercentposition() >= 50, 2000));
		// Half of 2063 ms is about 1031 ms, so the whole seconds played are 1 and the text reads
		// "00:01".
		Assert.InRange(player.getpercentposition(), 50, 52);
		Assert.Equal(1, player.getseconds());
		Assert.Equal("00:01", player.gettimeplayedstring());
		player.close();
	}

	[Fact]
	public void the_one_wave_out_device_is_listed_and_chosen()
	{
		MP3Player player = new MP3Player();
		Assert.Equal(1, player.getnumberofwaveoutdevices());
		Assert.Equal("waveout.wav", player.getwaveoutdevicename(0));
		// Index 1 is past the single device, so its name comes back empty and selecting it returns
		// nonzero.
		Assert.Equal("", player.getwaveoutdevicename(1));
		Assert.Equal(0, player.setwaveoutdevice(MP3Player.WAVE__MAPPER));
		Assert.NotEqual(0, player.setwaveoutdevice(1));
	}

	[Fact]
	public void a_missing_file_reports_its_error_and_finishes_then_a_good_file_plays()
	{
		MP3Player player = new MP3Player();
		bool finished = false;
		player.passfinishevent(() => finished = true);
		player.play("missing.mp3");
		Assert.Equal(3, player.getlasterror());
		Assert.Equal("File don't exit or invalid path ", player.getlasterrorstring(0));
		// A failed play still raises the finish callback. The next successful play resets the last
		// error to 0.
		Assert.True(pump(() => finished, 3000));
		player.play(mono);
		Assert.Equal(0, player.getlasterror());
		Assert.Equal(1, player.status());
		player.close();
	}

	[Fact]
	public void without_the_decoder_dll_the_constructor_reports_once_and_later_calls_fail_quietly()
	{
		// A host of its own, in a process whose library path holds the Win32 stand-in alone.
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(folder);
		// This goes four levels up from the test output to the stubs folder.
		string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");
		foreach (string name in new[] { "libkernel32.so", "libuser32.so", "libwinmm.so" })
		{
			// One library is copied under three names, so each Win32 import in the child process
			// resolves to it through LD_LIBRARY_PATH.
			File.Copy(Path.Combine(stubs, "libwin32.so"), Path.Combine(folder, name));
		}
		string library = Path.Combine(folder, "MP3Player.dll");
		File.Copy(typeof(MP3Player).Assembly.Location, library);
		CompilerResults host = new CSharpCodeProvider().CompileAssemblyFromSource(
			new CompilerParameters(new[] { library }, Path.Combine(folder, "host.exe")) { GenerateExecutable = true },
			"class Host { static void Main() { PRITEDOR.MP3Player player = new PRITEDOR.MP3Player(); player.About(); "
			+ "System.Console.Write(player.status() + \"|\" + player.getlayer() + \"|\" + player.getlasterror()); } }");
		Assert.Empty(host.Errors);
		ProcessStartInfo start = new ProcessStartInfo("mono", host.PathToAssembly) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		start.EnvironmentVariables["LD_LIBRARY_PATH"] = folder;
		Process process = Process.Start(start);
		string output = process.StandardOutput.ReadToEnd();
		string error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		Directory.Delete(folder, true);
		// The expected output is status 0, a layer of a single space, and last error 0.
		Assert.Equal("0| |0", output);
		// Two pieces after the split mean the load message appears exactly once, even though About
		// ran after the constructor.
		Assert.Equal(2, error.Split(new[] { "Unable to load the required DLL rspmp3player.dll" }, StringSplitOptions.None).Length);
		Assert.Contains("[" + new MP3Player().controlname() + "] Unlicensed version", error);
	}
}
