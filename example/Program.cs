/*
 * An example host: plays the MP3 file named on the command line, printing its info and, on each
 * tick of the progress callback, the time and percent played, until the finish callback ends it.
 */
using System;
using System.Windows.Forms;
using PRITEDOR;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		MP3Player player = new MP3Player();
		player.passcallback(() => Console.WriteLine(player.gettimeplayedstring() + " " + player.getpercentposition() + "%"));
		player.passfinishevent(() =>
		{
			Console.WriteLine("finished");
			Application.Exit();
		});
		player.play(args[0]);
		Console.WriteLine(player.getlasterrorstring(player.getlasterror()));
		Console.WriteLine("layer " + player.getlayer() + ", " + player.getbitrate() + " kbit/s, " + player.getsamplerate() + " Hz, "
			+ player.getstereomode() + ", " + player.gettimemp3string());
		Application.Run();
	}
}
