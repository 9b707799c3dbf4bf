/*
 * A console program that reads host, port, login and password, checks that the CTRL server answers
 * and accepts the pair, then logs in, adds a domain with one user of type U and one of type M,
 * prints the user list and count, and logs out.
 */
using System;
using XMailAdminProxy;

namespace Example
{
	/// <summary>
	/// Adds a domain and two users through XMLayer, then lists them: host port login password.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: Example <host> <port> <login> <password>");
				return 1;
			}

			// XMLayer takes login and password before host and port, so the command-line order is
			// rearranged here; a port that is not a number makes int.Parse throw.
			XMLayer layer = new XMLayer(args[2], args[3], args[0], int.Parse(args[1]));
			string error = layer.TestServerConnection();
			// An empty string means the server greeted and accepted the pair; anything else is the
			// reason it gave.
			Console.WriteLine("TestServerConnection: {0}", error == string.Empty ? "OK" : error);
			if (error != string.Empty)
			{
				return 1;
			}

			layer.Login();
			Console.WriteLine("AddDomain: {0}", layer.AddDomain("example.com"));
			Console.WriteLine("AddUser: {0}", layer.AddUser("example.com", "alice", "alice-password", "U"));
			Console.WriteLine("AddUser: {0}", layer.AddUser("example.com", "news", "news-password", "M"));
			Console.Write("ListUsers:\r\n{0}", layer.ListUsers("example.com"));
			Console.WriteLine("GetTotalUsers: {0}", layer.GetTotalUsers("example.com"));
			layer.Logout();
			Console.WriteLine("Logout: done");
			return 0;
		}
	}
}
