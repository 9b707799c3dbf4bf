using System.Diagnostics;
using System.IO;

namespace XMailAdminProxy
{
    /// <summary>
    /// Starts an external script found by joining a folder and a file name. The call returns as
    /// soon as the process is launched.
    /// </summary>
    public class CommandExecute
    {
        public static void StartScript(string path, string fileName)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = Path.Combine(path, fileName);
            // Without the shell the file is started directly as an executable, and it is looked up
            // without shell file associations.
            proc.StartInfo.UseShellExecute = false;
            // Start throws if the file cannot be found or launched. The process is not awaited; its
            // handle is released once it has started.
            proc.Start();
            proc.Dispose();
        }
    }
}
