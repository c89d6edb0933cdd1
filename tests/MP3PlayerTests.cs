using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using PRITEDOR;
using Xunit;

public class MP3PlayerTests
{
	[Fact]
	public void without_the_decoder_dll_the_constructor_reports_once_and_later_calls_fail_quietly()
	{
		// A host of its own, in a process whose library path holds the Win32 stand-in alone.
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(folder);
		string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");
		foreach (string name in new[] { "libkernel32.so", "libuser32.so", "libwinmm.so" })
		{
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
		Assert.Equal("0| |0", output);
		Assert.Equal(2, error.Split(new[] { "Unable to load the required DLL rspmp3player.dll" }, StringSplitOptions.None).Length);
		Assert.Contains("[" + new MP3Player().controlname() + "] Unlicensed version", error);
	}
}
