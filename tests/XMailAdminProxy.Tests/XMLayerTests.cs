using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using XMailStub;

namespace XMailAdminProxy.Tests
{
	/// <summary>
	/// Tests of each job of XMLayer against the stand-in CTRL server, started anew for each test.
	/// </summary>
	public class XMLayerTests : IDisposable
	{
		/// <summary>
		/// This must stay the loopback address, because CtrlServer.Start listens only on 127.0.0.1.
		/// </summary>
		private const string host = "127.0.0.1";
		/// <summary>
		/// The CtrlServer constructor writes this pair into ctrlaccounts.tab of the fresh mail
		/// root, which makes it the login the layer uses.
		/// </summary>
		private const string login = "admin";
		private const string password = "secret";
		private readonly string _mailRoot;
		private readonly CtrlServer _server;
		private readonly int _port;
		private readonly XMLayer _layer;

		public XMLayerTests()
		{
			this._mailRoot = Directory.CreateTempSubdirectory("xmailtest").FullName;
			this._server = new CtrlServer(this._mailRoot, login, password);
			// Port 0 lets the system pick a free port, so no fixed port has to be free; Start
			// returns the one it bound.
			this._port = this._server.Start(0);
			// The layer is not connected yet: ExecuteCommand before Login throws streamClosed, as
			// a test below checks.
			this._layer = new XMLayer(login, password, host, this._port);
		}

		public void Dispose()
		{
			// Stop ends the accept loop; sessions that are still open run on background threads
			// and don't keep the test host alive.
			this._server.Stop();
			Directory.Delete(this._mailRoot, true);
		}

		/// <summary>
		/// Logs in; a server that never answers fails the test instead of stopping it.
		/// </summary>
		private void Login()
		{
			this._layer.Login();
			// The value is in milliseconds. Because it is set after Login, the greeting and login
			// reads themselves have no such limit.
			this._layer.Client.ReceiveTimeout = 5000;
		}

		/// <summary>
		/// Logs in, adds the domain a.com and the user alice of type U in it.
		/// </summary>
		private void LoginWithUser()
		{
			this.Login();
			this._layer.AddDomain("a.com");
			this._layer.AddUser("a.com", "alice", "pw", "U");
		}

		#region Session

		[Fact]
		public void TestServerConnectionGivesEmptyOrTheError()
		{
			Assert.Equal(string.Empty, this._layer.TestServerConnection());
			Assert.Equal("Authentication failed", new XMLayer(login, "wrong", host, this._port).TestServerConnection());
		}

		[Fact]
		public void RawCommandsRunInASessionAndSingly()
		{
			this.Login();
			// A plain success answer comes back as its first line, without the line end.
			Assert.Equal("+00000 OK", this._layer.ExecuteCommand("domainadd\ta.com"));
			Assert.Contains("\"a.com\"", this._layer.ExecuteCommand("domainlist"));
			Assert.StartsWith("+00101", this._layer.ExecuteCommand("cfgfileset\traw.tab", "line one\r\n.\r\n"));
			this._layer.Logout();

			// The static call opens its own connection and logs in on it, so it works after
			// Logout; domainlist takes no data, and null is passed in that place.
			Assert.Contains("\"a.com\"", XMLayer.QuickExecuteSingleCommand(host, this._port, login, password, "domainlist", null));
			Assert.Equal("line one\r\n.\r\n", this._layer.ExecuteSingleCommand("cfgfileget\traw.tab"));
		}

		[Fact]
		public void ExecuteCommandWithoutConnectionOrWithAListCutShortRaisesXMailException()
		{
			XMailException x = Assert.Throws<XMailException>(() => this._layer.ExecuteCommand("domainlist"));
			Assert.Equal(Constants.streamClosed, x.Message);

			// A server that closes the connection in the middle of a list.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient client = new TcpClient(host, ((IPEndPoint)listener.LocalEndpoint).Port);
			// This constructor takes a client and stream that are already open, so the test can
			// play the server over the peer socket.
			XMLayer layer = new XMLayer(client, client.GetStream(), host, 0);
			Task<string> reply;
			using (TcpClient peer = listener.AcceptTcpClient())
			{
				// The command runs on another task, because ExecuteCommand blocks reading the
				// answer while this thread plays the server.
				reply = Task.Run(() => layer.ExecuteCommand("domainlist"));
				// This waits until the domainlist line has arrived, so the answer follows the
				// command as it would from a server.
				new StreamReader(peer.GetStream()).ReadLine();
				// These bytes are a list header and one row with no closing dot line. Leaving the
				// using block then closes the peer, so the layer hits the end of the stream in the
				// middle of the list.
				byte[] cut = Encoding.ASCII.GetBytes("+00100 OK\r\n\"a.com\"\r\n");
				peer.GetStream().Write(cut, 0, cut.Length);
			}
			listener.Stop();
			// Wait rethrows the task's failure wrapped in AggregateException. If the layer never
			// noticed the close, Wait would return false after 5000 ms, throw nothing, and fail
			// Assert.Throws.
			AggregateException cutShort = Assert.Throws<AggregateException>(() => reply.Wait(5000));
			Assert.Equal(Constants.streamClosed, cutShort.InnerException.Message);
		}

		#endregion

		#region Domains and users

		[Fact]
		public void DomainsAreAddedListedAndDeleted()
		{
			this.Login();
			this._layer.AddDomain("a.com");
			this._layer.AddDomain("b.org");

			string all = this._layer.ListDomains();
			Assert.Contains("\"a.com\"", all);
			Assert.Contains("\"b.org\"", all);
			string some = this._layer.ListDomains(new string[] { "*.org" });
			Assert.DoesNotContain("a.com", some);
			Assert.Contains("\"b.org\"", some);

			this._layer.DeleteDomain("a.com");
			Assert.DoesNotContain("a.com", this._layer.ListDomains());
		}

		[Fact]
		public void UsersAreAddedListedPagedCountedAuthenticatedAndDeleted()
		{
			this.LoginWithUser();
			this._layer.AddUser("a.com", "news", "pw", "M");

			string all = this._layer.ListUsers("a.com");
			Assert.Contains("\"alice\"\t\"U\"", all);
			Assert.Contains("\"news\"\t\"M\"", all);
			// UserList takes a start and a count. Users come sorted by domain and then by name, so
			// start 0 gives alice and start 1 gives news.
			string first = this._layer.UserList("a.com", 0, 1);
			string second = this._layer.UserList("a.com", 1, 1);
			Assert.Contains("\"alice\"", first);
			Assert.Contains("\"news\"", second);
			Assert.DoesNotContain("\"news\"", first);
			// A bare ew still finds news, so the name is matched as a part of it, not as the whole
			// name.
			string named = this._layer.UserList("a.com", "ew", 0, 10);
			Assert.Contains("\"news\"", named);
			Assert.DoesNotContain("\"alice\"", named);
			// The count arrives quoted, as "+00000 \"2\"", and is returned as a number.
			Assert.Equal(2, this._layer.GetTotalUsers("a.com"));

			this._layer.ChangePassword("a.com", "alice", "new");
			Assert.Equal("+00000 OK", this._layer.AuthenticateUser("a.com", "alice", "new"));
			// With the old password the layer throws XMailException carrying its own text for this
			// job, not the server's line.
			XMailException x = Assert.Throws<XMailException>(() => this._layer.AuthenticateUser("a.com", "alice", "pw"));
			Assert.Equal(Constants.FriendlyExceptions.AuthenticateUser, x.Message);

			this._layer.DeleteUser("a.com", "news");
			Assert.Equal(1, this._layer.GetTotalUsers("a.com"));
		}

		[Fact]
		public void UserStatisticsCountTheMailbox()
		{
			this.LoginWithUser();
			string mailbox = Path.Combine(this._mailRoot, "domains", "a.com", "alice", "mailbox");
			Directory.CreateDirectory(mailbox);
			File.WriteAllText(Path.Combine(mailbox, "1"), "12345");
			File.WriteAllText(Path.Combine(mailbox, "2"), "123");

			string statistics = this._layer.UserStatistics("a.com", "alice");

			// SIZE adds the file lengths, 5 + 3 = 8 bytes, and NMESSAGES counts the files, giving
			// 2.
			Assert.Contains("\"NMESSAGES\"\t\"2\"", statistics);
			Assert.Contains("\"SIZE\"\t\"8\"", statistics);
		}

		[Fact]
		public void UserVariablesAreSetAndListed()
		{
			this.LoginWithUser();

			// Names and values are two parallel arrays, paired by index.
			this._layer.SetUserVariable("a.com", "alice", new string[] { "RealName", "HomePage" }, new string[] { "Alice A", "a.com/alice" });

			string variables = this._layer.ListUserVariables("a.com", "alice");
			Assert.Contains("\"RealName\"\t\"Alice A\"", variables);
			Assert.Contains("\"HomePage\"\t\"a.com/alice\"", variables);
			// Arrays of unequal length are not thrown as an error; the text comes back as the
			// result.
			Assert.Equal("Array index lengths must match.", this._layer.SetUserVariable("a.com", "alice", new string[] { "a", "b" }, new string[] { "1" }));
		}

		[Fact]
		public void AliasesAreAddedListedAndDeleted()
		{
			this.LoginWithUser();
			// AddAlias takes the account before the alias, while list rows show the alias and then
			// the account, as the asserts below expect.
			this._layer.AddAlias("a.com", "alice", "al");
			this._layer.AddAlias("a.com", "alice", "ally");

			string all = this._layer.ListAliases("a.com");
			Assert.Contains("\"al\"\t\"alice\"", all);
			Assert.Contains("\"ally\"\t\"alice\"", all);
			// The alias pattern is matched whole, so al does not take in ally.
			Assert.DoesNotContain("ally", this._layer.ListAliases("a.com", "al"));

			this._layer.DeleteAlias("a.com", "al");
			Assert.DoesNotContain("\"al\"", this._layer.ListAliases("a.com"));
		}

		[Fact]
		public void MailingListUsersAreAddedListedAndDeleted()
		{
			this.LoginWithUser();
			this._layer.AddUser("a.com", "news", "pw", "M");
			this._layer.AddMailingListUser("a.com", "news", "x@b.org");
			this._layer.AddMailingListUser("a.com", "news", "y@b.org", MLPERMISSIONS.Read);

			string members = this._layer.ListMailingListUsers("a.com", "news");
			// A member added without permissions is listed as RW, and MLPERMISSIONS.Read shows as
			// R.
			Assert.Contains("\"x@b.org\"\t\"RW\"", members);
			Assert.Contains("\"y@b.org\"\t\"R\"", members);

			this._layer.DeleteMailingListUser("a.com", "news", "x@b.org");
			Assert.DoesNotContain("x@b.org", this._layer.ListMailingListUsers("a.com", "news"));
			// alice is of type U, not a mailing list, so adding a member to her fails.
			Assert.Throws<XMailException>(() => this._layer.AddMailingListUser("a.com", "alice", "x@b.org"));
		}

		[Fact]
		public void MailProcTabIsSetAndGot()
		{
			this.LoginWithUser();

			this._layer.SetMailProcTab("a.com", "alice", "\"mailbox\"\r\n\"redirect\"\t\"x@b.org\"");

			// The tab is given without a final line end, while the answer has one after each line
			// plus the closing dot line.
			Assert.Equal("\"mailbox\"\r\n\"redirect\"\t\"x@b.org\"\r\n.\r\n", this._layer.GetMailProcTab("a.com", "alice"));
		}

		#endregion

		#region Files and domains

		[Fact]
		public void ConfigurationFilesAreSetGotAndListed()
		{
			this.Login();

			this._layer.SetConfigFile("some/folder/file.tab", "one\r\ntwo");
			Assert.Equal("one\r\ntwo\r\n.\r\n", this._layer.GetConfigFile("some/folder/file.tab"));
			Assert.Contains("\"file.tab\"", this._layer.ListFiles("some/folder", "*.tab"));

			this._layer.SetCtrlAccounts("admin\tsecret\r\nsecond\tpass2");
			Assert.Contains("second\tpass2", this._layer.GetCtrlAccounts());
			Assert.Equal(string.Empty, new XMLayer("second", "pass2", host, this._port).TestServerConnection());

			this._layer.SetFilterTab("\"*\"\t\"*\"\t\"filter\"");
			Assert.Equal("\"*\"\t\"*\"\t\"filter\"\r\n.\r\n", this._layer.GetFilterTab());
		}

		[Fact]
		public void CustomDomainsAreAddedSetGotAndDeleted()
		{
			this.Login();

			this._layer.AddCustomDomain("c.org");
			Assert.Contains("\"c.org\"", this._layer.ListCustomDomains());
			this._layer.SetCustomDomainTab("c.org", "\"smtp\"\t\"relay.c.org\"\r\n\"lmtp\"\t\"local\"");
			Assert.Equal("\"smtp\"\t\"relay.c.org\"\r\n\"lmtp\"\t\"local\"\r\n.\r\n", this._layer.GetCustomDomainTab("c.org"));
			// For this domain, both getters return the same text.
			Assert.Equal(this._layer.GetCustomDomainTab("c.org"), this._layer.GetCustomDomainFile("c.org"));

			this._layer.DelCustomDomain("c.org");
			Assert.DoesNotContain("c.org", this._layer.ListCustomDomains());
		}

		[Fact]
		public void DomainAliasesAreAddedListedAndDeleted()
		{
			this.Login();
			this._layer.AddDomain("a.com");
			this._layer.AddDomainAlias("a.com", "b.org");
			// Passing true makes the alias cover subdomains, which shows in the list as *.c.org.
			this._layer.AddDomainAlias("a.com", "c.org", true);

			string aliases = this._layer.ListDomainAlias();
			Assert.Contains("\"a.com\"\t\"b.org\"", aliases);
			Assert.Contains("\"a.com\"\t\"*.c.org\"", aliases);

			// Only the alias is needed to delete it.
			this._layer.DeleteDomainAlias("b.org");
			Assert.DoesNotContain("b.org", this._layer.ListDomainAlias());
		}

		[Fact]
		public void Pop3LinksAreAddedToggledAndDeleted()
		{
			this.LoginWithUser();
			this._layer.AddPop3ExternalLink("a.com", "alice", "pop.b.org", "al", "x", AUTHTYPE.CLR);
			this._layer.AddPop3ExternalLink("a.com", "alice", "pop.c.org", "ali", "y", AUTHTYPE.APOP);

			string links = this._layer.ListPop3ExternalLink("a.com", "alice");
			// Each row gives the domain, user, external domain, external user, auth type and the
			// enabled flag, which is 1 for a new link; the password is left out.
			Assert.Contains("\"pop.b.org\"\t\"al\"\t\"CLR\"\t\"1\"", links);
			Assert.Contains("\"pop.c.org\"\t\"ali\"\t\"APOP\"\t\"1\"", links);

			// With only domain and user given, every link of alice is disabled, so no row keeps
			// the flag 1.
			this._layer.DisablePop3ExternalLink("a.com", "alice");
			Assert.DoesNotContain("\"1\"", this._layer.ListPop3ExternalLink("a.com"));
			// With the external domain and user also given, only the pop.c.org link is enabled
			// again, leaving CLR at 0 and APOP at 1.
			this._layer.EnablePop3ExternalLink("a.com", "alice", "pop.c.org", "ali");
			links = this._layer.ListPop3ExternalLink();
			Assert.Contains("\"CLR\"\t\"0\"", links);
			Assert.Contains("\"APOP\"\t\"1\"", links);

			this._layer.DeletePop3ExternalLink("a.com", "alice", "pop.b.org", "al");
			Assert.DoesNotContain("pop.b.org", this._layer.ListPop3ExternalLink());
		}

		#endregion

		#region Queue

		[Fact]
		public void FrozenMessagesAreListedReadRescheduledAndDeleted()
		{
			string frozen = Path.Combine(this._mailRoot, "spool", "frozen", "0");
			Directory.CreateDirectory(Path.Combine(frozen, "1"));
			Directory.CreateDirectory(Path.Combine(frozen, "2"));
			File.WriteAllText(Path.Combine(frozen, "1", "m1"), "Subject: one\r\n");
			File.WriteAllText(Path.Combine(frozen, "1", "m1.log"), "failed once\r\n");
			File.WriteAllText(Path.Combine(frozen, "2", "m2"), "Subject: two\r\n");
			File.WriteAllText(Path.Combine(frozen, "2", "m2.log"), "failed twice\r\n");
			this.Login();

			string list = this._layer.ListFrozenMessages();
			Assert.Contains("\"0\"\t\"1\"\t\"m1\"", list);
			Assert.Contains("\"0\"\t\"2\"\t\"m2\"", list);
			// Log files are left out of the list.
			Assert.DoesNotContain(".log", list);
			Assert.Equal("Subject: two\r\n.\r\n", this._layer.GetFrozenMessage("0", "2", "m2"));
			Assert.Equal("failed twice\r\n.\r\n", this._layer.GetFrozenMessageLogFile("0", "2", "m2"));

			// Rescheduling moves m1 into spool/queue and deletes its log, so it drops out of the
			// frozen list.
			this._layer.RescheduleFrozenMessage("0", "1", "m1");
			Assert.True(File.Exists(Path.Combine(this._mailRoot, "spool", "queue", "m1")));
			Assert.DoesNotContain("m1", this._layer.ListFrozenMessages());
			this._layer.DeleteFrozenMessage("0", "2", "m2");
			Assert.DoesNotContain("m2", this._layer.ListFrozenMessages());
		}

		[Fact]
		public void QueueFlushNeedsPatterns()
		{
			this.Login();

			Assert.Equal("+00000 OK", this._layer.StartQueueFlush(new string[] { "a.com", "*.org" }));
			// With no patterns the server answers with an error, which the layer turns into its
			// own text for this job.
			XMailException x = Assert.Throws<XMailException>(() => this._layer.StartQueueFlush(new string[] { }));
			Assert.Equal(Constants.FriendlyExceptions.StartQueueFlush, x.Message);
		}

		#endregion

		#region Errors

		[Fact]
		public void ErrorsCarryTheFriendlyTextAndTheServerAnswer()
		{
			this.Login();
			this._layer.AddDomain("a.com");

			// Adding a domain that exists gets an error answer from the server, and the layer
			// wraps it in XMailException.
			XMailException x = Assert.Throws<XMailException>(() => this._layer.AddDomain("a.com"));
			Assert.Equal(Constants.FriendlyExceptions.AddDomain, x.Message);
			XMailNegativeResponseException inner = Assert.IsType<XMailNegativeResponseException>(x.InnerException);
			// The server's raw answer line is kept in the inner exception's Data under
			// Constants.serverResponseExceptionKey; an error line starts with "-".
			Assert.StartsWith("-", (string)inner.Data[Constants.serverResponseExceptionKey]);

			// A tab would split the name into two fields, while domainadd takes one; either way
			// the call must end in XMailException.
			Assert.Throws<XMailException>(() => this._layer.AddDomain("a\tb.com"));
			// A failed Login throws the negative-response exception itself, not wrapped in
			// XMailException as the job methods above are.
			Assert.Throws<XMailNegativeResponseException>(() => new XMLayer(login, "wrong", host, this._port).Login());
		}

		#endregion
	}
}
