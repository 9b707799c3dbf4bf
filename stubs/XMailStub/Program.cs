// A stand-in for the XMail CTRL server, for trying and testing this library; it is not the real server.
using System;
using System.IO;
using System.Threading;

namespace XMailStub
{
	/// <summary>
	/// Starts the stand-in CTRL server: port login password [mailroot].
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3 || args.Length > 4)
			{
				Console.Error.WriteLine("usage: XMailStub <port> <login> <password> [<mailroot>]");
				return 1;
			}

			string mailRoot = args.Length == 4 ? args[3] : Directory.CreateTempSubdirectory("xmailstub").FullName;
			CtrlServer server = new CtrlServer(mailRoot, args[1], args[2]);
			int port = server.Start(int.Parse(args[0]));
			Console.WriteLine("Listening on 127.0.0.1:{0}", port);
			Console.WriteLine("Mail root: {0}", Path.GetFullPath(mailRoot));
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
