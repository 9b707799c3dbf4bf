/*
 * Checks that CommandExecute.StartScript runs a script in a folder given without a trailing
 * separator. The test writes a shell script that creates a marker file and makes it executable for
 * the user. It then polls for the marker for up to ten seconds, because the file may appear after
 * StartScript returns.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace XMailAdminProxy.Tests
{
	/// <summary>
	/// Tests of starting an outside script.
	/// </summary>
	public class CommandExecuteTests
	{
		[Fact]
		public void StartScriptRunsTheFileInAFolderWithoutTrailingSeparator()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string marker = Path.Combine(folder, "marker.txt");
			string script = Path.Combine(folder, "run.sh");
			File.WriteAllText(script, "#!/bin/sh\necho started > \"" + marker + "\"\n");
			File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

			CommandExecute.StartScript(folder, "run.sh");

			DateTime deadline = DateTime.UtcNow.AddSeconds(10);
			while (!File.Exists(marker) && DateTime.UtcNow < deadline)
			{
				Thread.Sleep(50);
			}
			Assert.True(File.Exists(marker));
			Directory.Delete(folder, true);
		}
	}
}
