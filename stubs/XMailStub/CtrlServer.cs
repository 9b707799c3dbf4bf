// A stand-in for the XMail CTRL server, for trying and testing this library; it is not the real server.
// It answers the commands that XMLayer sends, keeps its accounts in memory and its files under a mail root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace XMailStub
{
	/// <summary>
	/// A stand-in CTRL administration server listening on 127.0.0.1.
	/// </summary>
	public class CtrlServer
	{
		#region Nested types

		/// <summary>
		/// A user account or mailing list.
		/// </summary>
		private class User
		{
			public string Domain;
			public string Name;
			public string Password;
			public string Type;
			public Dictionary<string, string> Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public List<string> MailProc = new List<string>();
			public List<string[]> Members = new List<string[]>();
		}

		/// <summary>
		/// Ends a command with an error answer.
		/// </summary>
		private class CommandException : Exception
		{
			public CommandException(int code, string reason)
				: base(string.Format("-{0:00000} {1}", code, reason))
			{
			}
		}

		#endregion

		private const string done = "+00000 OK\r\n";
		private const int unknownCommand = 1;
		private const int wrongFields = 2;
		private const int missingItem = 3;
		private const int existingItem = 4;
		private const int badValue = 5;
		private const int authenticationFailed = 6;
		private static readonly StringComparer ignoreCase = StringComparer.OrdinalIgnoreCase;

		private readonly object _lock = new object();
		private readonly string _mailRoot;
		private TcpListener _listener;
		private SortedSet<string> _domains = new SortedSet<string>(ignoreCase);
		private List<User> _users = new List<User>();
		private List<string[]> _aliases = new List<string[]>();
		private SortedDictionary<string, List<string>> _customDomains = new SortedDictionary<string, List<string>>(ignoreCase);
		private List<string[]> _domainAliases = new List<string[]>();
		private List<string[]> _pop3Links = new List<string[]>();

		#region Start and stop

		/// <summary>
		/// Initializes a new instance of the <see cref="CtrlServer"/> class; writes ctrlaccounts.tab
		/// with the given pair when the mail root has none.
		/// </summary>
		public CtrlServer(string mailRoot, string login, string password)
		{
			this._mailRoot = mailRoot;
			Directory.CreateDirectory(mailRoot);
			string accounts = Path.Combine(mailRoot, "ctrlaccounts.tab");
			if (!File.Exists(accounts))
			{
				File.WriteAllText(accounts, login + "\t" + password + "\r\n");
			}
		}

		/// <summary>
		/// Starts listening on 127.0.0.1; port 0 takes a free port.
		/// </summary>
		/// <returns>The bound port.</returns>
		public int Start(int port)
		{
			this._listener = new TcpListener(IPAddress.Loopback, port);
			this._listener.Start();
			Thread accept = new Thread(this.AcceptLoop);
			accept.IsBackground = true;
			accept.Start();
			return ((IPEndPoint)this._listener.LocalEndpoint).Port;
		}

		/// <summary>
		/// Stops listening.
		/// </summary>
		public void Stop()
		{
			this._listener.Stop();
		}

		private void AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = this._listener.AcceptTcpClient();
				}
				catch (Exception x) when (x is SocketException || x is InvalidOperationException)
				{
					// Stop was called.
					return;
				}
				Thread session = new Thread(() => this.Serve(client));
				session.IsBackground = true;
				session.Start();
			}
		}

		#endregion

		#region Connection

		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
					Write(stream, "+00000 <" + DateTime.UtcNow.Ticks + "@127.0.0.1> CTRL stand-in server ready\r\n");

					string[] login = (reader.ReadLine() ?? string.Empty).Split('\t');
					if (login.Length != 2 || !this.IsCtrlAccount(login[0], login[1]))
					{
						Write(stream, string.Format("-{0:00000} Authentication failed\r\n", authenticationFailed));
						return;
					}
					Write(stream, done);

					string line;
					while ((line = reader.ReadLine()) != null)
					{
						string[] fields = line.Split('\t');
						if (fields[0] == "quit")
						{
							return;
						}
						string answer;
						lock (this._lock)
						{
							try
							{
								answer = this.Execute(fields, reader, stream);
							}
							catch (CommandException x)
							{
								answer = x.Message + "\r\n";
							}
						}
						Write(stream, answer);
					}
				}
				catch (IOException)
				{
				}
			}
		}

		private bool IsCtrlAccount(string login, string password)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(this._mailRoot, "ctrlaccounts.tab")))
			{
				string[] pair = line.Split('\t');
				if (pair.Length == 2 && pair[0] == login && pair[1] == password)
				{
					return true;
				}
			}
			return false;
		}

		private static void Write(Stream stream, string text)
		{
			byte[] buffer = Encoding.UTF8.GetBytes(text);
			stream.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Accepts a command's data: answers +00101, then reads lines up to a line holding only a dot;
		/// the command answers done after it.
		/// </summary>
		private static List<string> ReadData(StreamReader reader, Stream stream)
		{
			Write(stream, "+00101 OK\r\n");
			List<string> lines = new List<string>();
			string line;
			while ((line = reader.ReadLine()) != null && line != ".")
			{
				lines.Add(line);
			}
			return lines;
		}

		#endregion

		#region Commands

		private string Execute(string[] f, StreamReader reader, Stream stream)
		{
			User user;
			string message;
			switch (f[0])
			{
				case "domainadd":
					Fields(f, 1, 1);
					if (!this._domains.Add(f[1]))
					{
						throw Exists(f[1]);
					}
					return done;

				case "domaindel":
					Fields(f, 1, 1);
					if (!this._domains.Remove(f[1]))
					{
						throw Missing(f[1]);
					}
					this._users.RemoveAll(u => ignoreCase.Equals(u.Domain, f[1]));
					return done;

				case "domainlist":
					return List(this._domains.Where(d => f.Length == 1 || f.Skip(1).Any(p => Matches(p, d))).Select(d => new[] { d }));

				case "useradd":
					Fields(f, 4, 4);
					this.Domain(f[1]);
					if (this.FindUser(f[1], f[2]) != null)
					{
						throw Exists(f[2]);
					}
					if (f[4] != "U" && f[4] != "M")
					{
						throw Bad(f[4]);
					}
					this._users.Add(new User { Domain = f[1], Name = f[2], Password = f[3], Type = f[4] });
					return done;

				case "userdel":
					Fields(f, 2, 2);
					this._users.Remove(this.GetUser(f[1], f[2]));
					return done;

				case "userpasswd":
					Fields(f, 3, 3);
					this.GetUser(f[1], f[2]).Password = f[3];
					return done;

				case "userauth":
					Fields(f, 3, 3);
					if (this.GetUser(f[1], f[2]).Password != f[3])
					{
						throw new CommandException(authenticationFailed, "Wrong password");
					}
					return done;

				case "userstat":
					Fields(f, 2, 2);
					user = this.GetUser(f[1], f[2]);
					DirectoryInfo mailbox = new DirectoryInfo(Path.Combine(this._mailRoot, "domains", user.Domain, user.Name, "mailbox"));
					FileInfo[] messages = mailbox.Exists ? mailbox.GetFiles() : new FileInfo[0];
					List<string[]> stats = new List<string[]>();
					stats.Add(new[] { "SIZE", messages.Sum(m => m.Length).ToString() });
					stats.Add(new[] { "NMESSAGES", messages.Length.ToString() });
					if (user.Variables.ContainsKey("RealName"))
					{
						stats.Add(new[] { "REALNAME", user.Variables["RealName"] });
					}
					return List(stats);

				case "userlist":
					Fields(f, 0, 4);
					if (f.Length == 4)
					{
						throw new CommandException(wrongFields, "Start needs a count");
					}
					IEnumerable<User> users = this.MatchingUsers(f);
					if (f.Length == 5)
					{
						users = users.Skip(Number(f[3])).Take(Number(f[4]));
					}
					return List(users.Select(u => new[] { u.Domain, u.Name, u.Type }));

				case "usercount":
					Fields(f, 0, 1);
					return string.Format("+00000 \"{0}\"\r\n", this.MatchingUsers(f).Count());

				case "uservars":
					Fields(f, 2, 2);
					return List(this.GetUser(f[1], f[2]).Variables.Select(v => new[] { v.Key, v.Value }));

				case "uservarsset":
					if (f.Length < 5 || (f.Length - 3) % 2 != 0)
					{
						throw new CommandException(wrongFields, "Every variable needs a value");
					}
					user = this.GetUser(f[1], f[2]);
					for (int i = 3; i < f.Length; i += 2)
					{
						user.Variables[f[i]] = f[i + 1];
					}
					return done;

				case "aliasadd":
					Fields(f, 3, 3);
					this.Domain(f[1]);
					if (this._aliases.Any(a => ignoreCase.Equals(a[0], f[1]) && ignoreCase.Equals(a[1], f[2])))
					{
						throw Exists(f[2]);
					}
					this._aliases.Add(new[] { f[1], f[2], f[3] });
					return done;

				case "aliasdel":
					Fields(f, 2, 2);
					if (this._aliases.RemoveAll(a => ignoreCase.Equals(a[0], f[1]) && ignoreCase.Equals(a[1], f[2])) == 0)
					{
						throw Missing(f[2]);
					}
					return done;

				case "aliaslist":
					Fields(f, 0, 3);
					return List(this._aliases.Where(a => Enumerable.Range(1, f.Length - 1).All(i => Matches(f[i], a[i - 1]))));

				case "mluseradd":
					Fields(f, 3, 4);
					user = this.GetMailingList(f[1], f[2]);
					string permissions = f.Length == 5 ? f[4] : "RW";
					if (permissions != "R" && permissions != "RW" && permissions != "RA")
					{
						throw Bad(permissions);
					}
					if (user.Members.Any(m => ignoreCase.Equals(m[0], f[3])))
					{
						throw Exists(f[3]);
					}
					user.Members.Add(new[] { f[3], permissions });
					return done;

				case "mluserdel":
					Fields(f, 3, 3);
					if (this.GetMailingList(f[1], f[2]).Members.RemoveAll(m => ignoreCase.Equals(m[0], f[3])) == 0)
					{
						throw Missing(f[3]);
					}
					return done;

				case "mluserlist":
					Fields(f, 2, 2);
					return List(this.GetMailingList(f[1], f[2]).Members);

				case "usergetmproc":
					Fields(f, 2, 2);
					return Lines(this.GetUser(f[1], f[2]).MailProc);

				case "usersetmproc":
					Fields(f, 2, 2);
					user = this.GetUser(f[1], f[2]);
					user.MailProc = ReadData(reader, stream);
					return done;

				case "cfgfileget":
					Fields(f, 1, 1);
					return Lines(File.ReadAllLines(this.ExistingFile(f[1])));

				case "cfgfileset":
					Fields(f, 1, 1);
					string file = this.Root(f[1]);
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					File.WriteAllLines(file, ReadData(reader, stream));
					return done;

				case "filelist":
					Fields(f, 2, 2);
					DirectoryInfo folder = new DirectoryInfo(this.Root(f[1]));
					if (!folder.Exists)
					{
						throw Missing(f[1]);
					}
					return List(folder.GetFiles().Where(i => Matches(f[2], i.Name)).OrderBy(i => i.Name, ignoreCase).Select(i => new[] { i.Name, i.Length.ToString() }));

				case "custdomget":
					Fields(f, 1, 1);
					if (!this._customDomains.ContainsKey(f[1]))
					{
						throw Missing(f[1]);
					}
					return Lines(this._customDomains[f[1]]);

				case "custdomset":
					Fields(f, 1, 1);
					this._customDomains[f[1]] = ReadData(reader, stream);
					return done;

				case "custdomdel":
					Fields(f, 1, 1);
					if (!this._customDomains.Remove(f[1]))
					{
						throw Missing(f[1]);
					}
					return done;

				case "custdomlist":
					Fields(f, 0, 0);
					return List(this._customDomains.Keys.Select(d => new[] { d }));

				case "aliasdomainadd":
					Fields(f, 2, 2);
					this.Domain(f[1]);
					if (this._domainAliases.Any(a => ignoreCase.Equals(a[1], f[2])))
					{
						throw Exists(f[2]);
					}
					this._domainAliases.Add(new[] { f[1], f[2] });
					return done;

				case "aliasdomaindel":
					Fields(f, 1, 1);
					if (this._domainAliases.RemoveAll(a => ignoreCase.Equals(a[1], f[1])) == 0)
					{
						throw Missing(f[1]);
					}
					return done;

				case "aliasdomainlist":
					return List(this._domainAliases.Where(a => f.Length == 1 || f.Skip(1).Any(p => Matches(p, a[1]))));

				case "poplnkadd":
					Fields(f, 6, 6);
					this.GetUser(f[1], f[2]);
					if (f[6] != "CLR" && f[6] != "APOP")
					{
						throw Bad(f[6]);
					}
					if (this.MatchingLinks(f, 1).Any())
					{
						throw Exists(f[3] + "\t" + f[4]);
					}
					this._pop3Links.Add(new[] { f[1], f[2], f[3], f[4], f[5], f[6], "1" });
					return done;

				case "poplnkdel":
					Fields(f, 4, 4);
					string[] link = this.MatchingLinks(f, 1).FirstOrDefault();
					if (link == null)
					{
						throw Missing(f[3] + "\t" + f[4]);
					}
					this._pop3Links.Remove(link);
					return done;

				case "poplnklist":
					Fields(f, 0, 2);
					return List(this.MatchingLinks(f, 1).Select(l => new[] { l[0], l[1], l[2], l[3], l[5], l[6] }));

				case "poplnkenable":
					Fields(f, 3, 5);
					if (f[1] != "1" && f[1] != "0")
					{
						throw Bad(f[1]);
					}
					List<string[]> links = this.MatchingLinks(f, 2).ToList();
					if (links.Count == 0)
					{
						throw Missing(f[3]);
					}
					links.ForEach(l => l[6] = f[1]);
					return done;

				case "frozlist":
					Fields(f, 0, 0);
					DirectoryInfo frozen = new DirectoryInfo(this.Root("spool/frozen"));
					IEnumerable<FileInfo> files = frozen.Exists ? frozen.GetFiles("*", SearchOption.AllDirectories) : new FileInfo[0];
					return List(files.Where(i => i.Extension != ".log").OrderBy(i => i.FullName, StringComparer.Ordinal)
						.Select(i => new[] { i.Directory.Parent.Name, i.Directory.Name, i.Name, i.Length.ToString() }));

				case "frozsubmit":
					Fields(f, 3, 3);
					message = this.FrozenFile(f, string.Empty);
					string queue = this.Root("spool/queue");
					Directory.CreateDirectory(queue);
					File.Move(message, Path.Combine(queue, f[3]), true);
					File.Delete(message + ".log");
					return done;

				case "frozdel":
					Fields(f, 3, 3);
					message = this.FrozenFile(f, string.Empty);
					File.Delete(message);
					File.Delete(message + ".log");
					return done;

				case "frozgetmsg":
					Fields(f, 3, 3);
					return Lines(File.ReadAllLines(this.FrozenFile(f, string.Empty)));

				case "frozgetlog":
					Fields(f, 3, 3);
					return Lines(File.ReadAllLines(this.FrozenFile(f, ".log")));

				case "etrn":
					if (f.Length < 2)
					{
						throw new CommandException(wrongFields, "At least one pattern is needed");
					}
					// Only the field count is checked and nothing is flushed, unlike the XMail
					// server, which starts delivering the queued mail for the given domains.
					return done;

				default:
					throw new CommandException(unknownCommand, "Unknown command " + f[0]);
			}
		}

		#endregion

		#region Helpers

		private static void Fields(string[] f, int min, int max)
		{
			if (f.Length - 1 < min || f.Length - 1 > max)
			{
				throw new CommandException(wrongFields, "Wrong number of fields for " + f[0]);
			}
		}

		private static CommandException Missing(string item)
		{
			return new CommandException(missingItem, "Not found: " + item);
		}

		private static CommandException Exists(string item)
		{
			return new CommandException(existingItem, "Already exists: " + item);
		}

		private static CommandException Bad(string value)
		{
			return new CommandException(badValue, "Bad value: " + value);
		}

		private static int Number(string value)
		{
			int number;
			if (!int.TryParse(value, out number) || number < 0)
			{
				throw Bad(value);
			}
			return number;
		}

		/// <summary>
		/// Matches a pattern with * and ? against a value, ignoring case.
		/// </summary>
		private static bool Matches(string pattern, string value)
		{
			string expression = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return Regex.IsMatch(value, expression, RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// A list answer: each row's fields quoted and separated by tabs, ended by a dot line.
		/// </summary>
		private static string List(IEnumerable<string[]> rows)
		{
			return Lines(rows.Select(r => string.Join("\t", r.Select(v => "\"" + v + "\""))));
		}

		/// <summary>
		/// A list answer holding a file's lines as they are.
		/// </summary>
		private static string Lines(IEnumerable<string> lines)
		{
			StringBuilder sb = new StringBuilder("+00100 OK\r\n");
			foreach (string line in lines)
			{
				sb.Append(line).Append("\r\n");
			}
			return sb.Append(".\r\n").ToString();
		}

		private void Domain(string domain)
		{
			if (!this._domains.Contains(domain))
			{
				throw Missing(domain);
			}
		}

		private User FindUser(string domain, string name)
		{
			return this._users.FirstOrDefault(u => ignoreCase.Equals(u.Domain, domain) && ignoreCase.Equals(u.Name, name));
		}

		private User GetUser(string domain, string name)
		{
			User user = this.FindUser(domain, name);
			if (user == null)
			{
				throw Missing(name + "@" + domain);
			}
			return user;
		}

		private User GetMailingList(string domain, string name)
		{
			User user = this.GetUser(domain, name);
			if (user.Type != "M")
			{
				throw new CommandException(badValue, "Not a mailing list: " + name + "@" + domain);
			}
			return user;
		}

		/// <summary>
		/// Users whose domain and name match the patterns in fields 1 and 2, where given, sorted.
		/// </summary>
		private IEnumerable<User> MatchingUsers(string[] f)
		{
			return this._users
				.Where(u => (f.Length < 2 || Matches(f[1], u.Domain)) && (f.Length < 3 || Matches(f[2], u.Name)))
				.OrderBy(u => u.Domain, ignoreCase).ThenBy(u => u.Name, ignoreCase);
		}

		/// <summary>
		/// POP3 links whose domain, user, external domain and external user equal the fields given
		/// from index first on.
		/// </summary>
		private IEnumerable<string[]> MatchingLinks(string[] f, int first)
		{
			int given = Math.Min(f.Length - first, 4);
			return this._pop3Links.Where(l => Enumerable.Range(0, given).All(i => ignoreCase.Equals(l[i], f[first + i])));
		}

		private string Root(string relativePath)
		{
			return Path.Combine(this._mailRoot, relativePath);
		}

		private string ExistingFile(string relativePath)
		{
			string file = this.Root(relativePath);
			if (!File.Exists(file))
			{
				throw Missing(relativePath);
			}
			return file;
		}

		private string FrozenFile(string[] f, string extension)
		{
			return this.ExistingFile(Path.Combine("spool/frozen", f[1], f[2], f[3] + extension));
		}

		#endregion
	}
}
