/*
 * Each test gets a fresh temp copy of the build output's remote folder, a fresh temp project
 * folder made current, and an HttpListener serving that copy, whose address reaches the code under
 * test through GAMEBOX_REMOTE. _Run feeds button and toggle names to Program.Main and returns
 * everything printed, so assertions check the drawn window and the warnings in print order. xUnit
 * builds a new instance per test, and Dispose restores the current folder, the variable and the
 * editor statics that outlive a test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GameBox.Framework;
using Xunit;

namespace GameBox.Tests
{
	/// <summary>
	/// Runs the example's editor loop in a new Unity project folder, against a loopback server on a copy of stubs/remote.
	/// </summary>
	public class ServiceCenterTests : IDisposable
	{
		private readonly string remote = Directory.CreateTempSubdirectory().FullName;
		private readonly string project = Directory.CreateTempSubdirectory().FullName;
		/// <summary>
		/// Read by the field initializer, which runs before the constructor switches to the project
		/// folder.
		/// </summary>
		private readonly string previousFolder = Directory.GetCurrentDirectory();
		private readonly HttpListener listener = new HttpListener();

		public ServiceCenterTests()
		{
			var source = Path.Combine(AppContext.BaseDirectory, "remote");
			foreach(var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(remote, Path.GetRelativePath(source, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			Directory.SetCurrentDirectory(project);

			// Binding port 0 makes the OS pick a free port, which is then released for
			// HttpListener to take.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			listener.BeginGetContext(_OnRequest, null);
			// Requests arrive as paths under /GameBox/assets/, which _OnRequest maps into the
			// remote copy: /GameBox/assets/services.conf becomes
			// remote/GameBox/assets/services.conf.
			Environment.SetEnvironmentVariable("GAMEBOX_REMOTE", "http://127.0.0.1:" + port + "/GameBox/assets/");
		}

		public void Dispose()
		{
			listener.Close();
			// Statics survive between tests: a leftover update handler would run in the next
			// test's loop, and a raised bar would keep Main's do-while spinning.
			UnityEditor.EditorApplication.update = null;
			UnityEditor.EditorHost.ProgressBarUp = false;
			Environment.SetEnvironmentVariable("GAMEBOX_REMOTE", null);
			Directory.SetCurrentDirectory(previousFolder);
		}

		[Fact]
		public void CreatePullsCoreAndListsEverythingUnused()
		{
			var output = _Run("Create");

			Assert.Contains("Warning: Initial GameBox setting.\n[Create]\n", output);
			Assert.EndsWith(_Window("1.0.0", "[ ] Json", "[ ] Network", "[ ] Login"), output);
			Assert.True(File.Exists(_Asset("GameBox/Framework/GameBox.cs")));
			var projectConf = Project.ReadProject(_Asset(""));
			Assert.Equal("1.0.0", projectConf.Version);
			Assert.Equal(0L, projectConf.Services["com.giant.service.login"]);
			Assert.Equal(0L, projectConf.Libraries["json"]);
		}

		[Fact]
		public void CreateWarnsAndClosesTheBarWhenServicesCannotBeDownloaded()
		{
			File.Delete(Path.Combine(remote, "GameBox/assets/services.conf"));

			var output = _Run("Create");

			// Even after the failure the bar reaches 100% and is cleared, so Main's loop ends, and
			// the final draw shows only the setup prompt again.
			Assert.Contains("Warning: Download failed, please update again!\nGameBox: 100%\nAssets refreshed\n", output);
			Assert.EndsWith(">\nWarning: Initial GameBox setting.\n[Create]\n", output);
		}

		[Fact]
		public void PullMarksNewEntriesUnusedAndDroppedOnesInvalid()
		{
			_Run("Create");
			File.WriteAllText(Path.Combine(remote, "GameBox/assets/services.conf"), "{\"Version\":\"2.0.0\",\"Core\":[\"GameBox/Framework/GameBox.cs\"],"
				+ "\"Services\":{\"com.giant.service.login\":\"Login\",\"com.giant.service.chat\":\"Chat\"},\"Libraries\":{}}");

			var output = _Run("Pull");

			// Json and Network, absent from the new services.conf, show by id, while Login and the
			// new Chat show by name; the version line names the newer remote version.
			Assert.EndsWith(_Window("1.0.0 (Latest version is 2.0.0)", "[ ] json", "[ ] com.giant.service.network", "[ ] Login", "[ ] Chat"), output);
		}

		[Fact]
		public void UpdateFollowsDependenciesAndReplacesThePreviousFiles()
		{
			_Run("Create");

			// Each argument is one draw: the first flips the Login toggle and the second clicks
			// Update, and Network and Json come in as its dependencies.
			var output = _Run("Login", "Update");

			Assert.EndsWith(_Window("1.0.0", "[x] Json", "[x] Network", "[x] Login"), output);
			Assert.True(File.Exists(_Asset("GameBox/Services/Login/LoginService.cs")));
			Assert.True(File.Exists(_Asset("GameBox/Services/Network/NetworkService.cs")));
			Assert.True(File.Exists(_Asset("GameBox/Libraries/Json/Json.cs")));

			// Flipping Login off and updating again deletes its file, while Network stays in use
			// with state 1.
			_Run("Login", "Update");

			Assert.False(File.Exists(_Asset("GameBox/Services/Login/LoginService.cs")));
			Assert.True(File.Exists(_Asset("GameBox/Services/Network/NetworkService.cs")));
			var projectConf = Project.ReadProject(_Asset(""));
			Assert.Equal("1.0.0", projectConf.Version);
			Assert.Equal(new string[]{ "GameBox/Services/Network/NetworkService.cs", "GameBox/Libraries/Json/Json.cs" }, projectConf.Files);
			Assert.Equal(0L, projectConf.Services["com.giant.service.login"]);
			Assert.Equal(1L, projectConf.Services["com.giant.service.network"]);
		}

		[Fact]
		public void UpdateWarnsOfMissingFileSkipsOutsideFileAndCompletes()
		{
			_Run("Create");
			File.WriteAllText(Path.Combine(remote, "GameBox/assets/json.conf"),
				"{\"Id\":\"json\",\"Files\":[\"GameBox/Missing.cs\",\"../Outside.cs\",\"GameBox/Libraries/Json/Json.cs\"],\"Dependencies\":[]}");
			// A request for /GameBox/Outside.cs would find this file, so its absence from the
			// project comes from the skip and not from a 404.
			File.WriteAllText(Path.Combine(remote, "GameBox/Outside.cs"), "// outside");
			File.Delete(Path.Combine(remote, "GameBox/assets/com.giant.service.network.conf"));

			var output = _Run("Network", "Json", "Update");

			Assert.Contains("Warning: Download failed, please update again!", output);
			Assert.Contains("Warning: Skipped file outside of the project folder [../Outside.cs]", output);
			Assert.Contains("GameBox: 100%\nAssets refreshed\n", output);
			Assert.False(File.Exists(Path.Combine(project, "Outside.cs")));
			Assert.True(File.Exists(_Asset("GameBox/Libraries/Json/Json.cs")));
			Assert.False(File.Exists(_Asset("GameBox/Services/Network/NetworkService.cs")));
			Assert.Equal(3, Project.ReadProject(_Asset("")).Files.Length);
		}

		private string _Run(params string[] args)
		{
			var output = new StringWriter();
			var previousOut = Console.Out;
			var previousError = Console.Error;
			Console.SetOut(output);
			// Warnings reach Console.Error through the Debug stub, and sharing one writer keeps
			// them in order with the window lines.
			Console.SetError(output);
			try
			{
				ServiceCenter.Program.Main(args);
			}
			finally
			{
				// Restored in finally, so a throw from Main still leaves the console intact for
				// later tests.
				Console.SetOut(previousOut);
				Console.SetError(previousError);
			}
			return output.ToString();
		}

		private string _Window(string version, string libraries, params string[] services)
		{
			// The project name is the folder's name, because that is what the UnityEngine stub's
			// productName returns.
			return ">\nGameBox Version: " + version + "\n[Pull]\nProject: " + Path.GetFileName(project) + "\nServices\n" + string.Join("\n", services) + "\nLibraries\n" + libraries + "\n[Update]\n";
		}

		private string _Asset(string file)
		{
			return Path.Combine(project, "Assets", file);
		}

		private void _OnRequest(IAsyncResult result)
		{
			// Close completes the pending accept, and returning here avoids calling EndGetContext
			// on a closed listener.
			if(!listener.IsListening)
			{
				return;
			}
			var context = listener.EndGetContext(result);
			// Re-armed before serving, so the next request can be accepted while this one is
			// written.
			listener.BeginGetContext(_OnRequest, null);
			// The leading slash is trimmed because Path.Combine would otherwise return the rooted
			// second path alone.
			var file = Path.Combine(remote, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
			if(File.Exists(file))
			{
				context.Response.OutputStream.Write(File.ReadAllBytes(file));
			}
			else
			{
				// A missing file gives 404, which the tests use to make downloads fail.
				context.Response.StatusCode = 404;
			}
			context.Response.Close();
		}
	}
}
