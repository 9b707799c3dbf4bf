using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace XMailAdminProxy
{
	public enum USERTYPE { Normal = 0, MailingList }
	public enum MLPERMISSIONS { Read = 0, ReadWrite, Administrator }
	public enum AUTHTYPE { CLR = 0, APOP }

	/// <summary>
	/// The base class for XMail Administrator communication layer.
	/// </summary>
	public class XMLayer
	{
		protected TcpClient _client;
		protected NetworkStream _stream;
		protected string _login = string.Empty;
		protected string _password = string.Empty;
		protected string _host = string.Empty;
		protected int _port;
		private string[] _userType = new string[] { "U", "M" };
		/// <summary>
		/// Positions must match the MLPERMISSIONS values, which are used as indexes here.
		/// </summary>
		private string[] _mlPermissions = new string[] { "R", "RW", "RA" };
		/// <summary>
		/// Positions must match the AUTHTYPE values, which are used as indexes here.
		/// </summary>
		private string[] _authType = new string[] { "CLR", "APOP" };

		#region Accessors

		/// <summary>
		/// Setting Client and Stream lets a caller work on an already open connection. Commands
		/// write to whichever stream is set, and Login or TestServerConnection replace both.
		/// </summary>
		public TcpClient Client
		{
			get { return _client; }
			set { _client = value; }
		}

		public NetworkStream Stream
		{
			get { return _stream; }
			set { _stream = value; }
		}

		public string LoginString
		{
			get { return _login; }
			set { _login = value; }
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public string Host
		{
			get { return _host; }
			set { _host = value; }
		}

		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="XMLayer"/> class.
		/// </summary>
		public XMLayer()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XMLayer"/> class.
		/// </summary>
		public XMLayer(TcpClient client, NetworkStream stream, string host, int port)
			: this(client, stream, string.Empty, string.Empty, host, port)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="XMLayer"/> class.
		/// </summary>
		public XMLayer(string login, string password, string host, int port)
			: this(null, null, login, password, host, port)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XMLayer"/> class.
		/// </summary>
		public XMLayer(TcpClient client, NetworkStream stream, string login, string password, string host, int port)
		{
			this._client = client;
			this._stream = stream;
			this._login = login;
			this._password = password;
			this._host = host;
			this._port = port;
		}

		#endregion

		#region Basic Operations

		/// <summary>
		/// Connects and returns login success
		/// </summary>
		/// <returns>login response message.</returns>
		public string TestServerConnection()
		{
			// Returns an empty string when both replies are positive and an error message
			// otherwise. Connection and protocol failures are returned as the message rather than
			// thrown.
			string error = "";
			string response = "";
			try
			{
				this._client = new TcpClient();
				this._client.Connect(this._host, this._port);
				this._stream = this._client.GetStream();
				bool isMultiLine;

				StreamReader sr = new StreamReader(this._stream, true);
				response = sr.ReadLine();
				// A negative greeting does not stop the attempt. Credentials are still sent, and a
				// negative reply to them sets the same message.
				if (!IsPositiveResponse(response, out isMultiLine))
				{
					error = "Authentication failed";
				}

				// Credentials go out as one line: login, a tab, the password, then CRLF.
				this.Send(string.Format("{0}\t{1}\r\n", CommandField(this._login), CommandField(this._password)));

				sr = new StreamReader(this._stream, true);
				response = sr.ReadLine();
				if (!IsPositiveResponse(response, out isMultiLine))
				{
					error = "Authentication failed";
				}
			}
			catch (Exception x)
			{
				error = x.Message;
			}
			finally
			{
				// The connection opened here is always closed, so this check does not leave a
				// session open for later commands.
				if (this._stream != null)
				{
					this._stream.Close();
				}
				if (this._client != null)
				{
					this._client.Close();
				}
			}
			return error;
		}

		/// <summary>
		/// Connects and logs to XMail Administrator.
		/// </summary>
		public void Login()
		{
			try
			{
				this._client = new TcpClient();
				this._client.Connect(this._host, this._port);
				this._stream = this._client.GetStream();

				// The greeting must be read before credentials are sent, and the reply to them
				// read afterwards. Each Receive throws on a negative reply, which ends the login.
				this.Receive();

				this.Send(string.Format("{0}\t{1}\r\n", CommandField(this._login), CommandField(this._password)));

				this.Receive();
			}
			catch (XMailException)
			{
				// A negative server reply leaves the socket open, so it is closed before the
				// exception is passed on unchanged.
				this._client.Close();
				throw;
			}
			catch (Exception x)
			{
				// Other failures are wrapped so callers only ever see XMailException. The null
				// check covers the case where no client was assigned.
				if (this._client != null)
				{
					this._client.Close();
				}
				throw new XMailException(x);
			}
		}

		/// <summary>
		/// Quits the session with XMail Administrator.
		/// </summary>
		public void Logout()
		{
			try
			{
				// The session ends without waiting for the server's reply to quit.
				this.Send(string.Format("quit\r\n"));
				this._stream.Close();
				this._client.Close();
			}
			catch (Exception x)
			{
				throw new XMailException(x);
			}
		}

		/// <summary>
		/// Receives the message from XMail Administrator.
		/// </summary>
		/// <returns></returns>
		protected string Receive()
		{
			try
			{
				string response = string.Empty;
				bool isMultiLine = false;

				if (this._stream == null)
				{
					throw new XMailException(Constants.streamClosed);
				}

				// Every call wraps the shared stream in a new reader that detects the encoding
				// from a byte order mark.
				StreamReader sr = new StreamReader(this._stream, true);
				response = sr.ReadLine();
				if (!IsPositiveResponse(response, out isMultiLine))
				{
					throw new XMailNegativeResponseException(Constants.negativeResponse, response);
				}

				// For a multi-line reply, lines are read up to and including a line that is
				// exactly ".". Each line is kept with a CRLF ending. The returned text is the body
				// alone, including the final ".\r\n" line, and the status line is dropped.
				if (isMultiLine)
				{
					StringBuilder sb = new StringBuilder();
					string line = string.Empty;
					do
					{
						line = sr.ReadLine();
						// ReadLine returns null when the peer closes the stream before the "."
						// terminator arrives, so the reply is incomplete.
						if (line == null)
						{
							throw new XMailException(Constants.streamClosed);
						}
						sb.Append(line + "\r\n");
					}
					while (line != ".");

					response = sb.ToString();
				}

				Trace.WriteLine(string.Format("[RECV]\t{0}", response));

				return response;
			}
			catch (XMailException)
			{
				throw;
			}
			catch (Exception x)
			{
				throw new XMailException(x);
			}
		}

		/// <summary>
		/// Determines whether the response is positive and sets whether the response is multiline.
		/// </summary>
		protected bool IsPositiveResponse(string response, out bool multiline)
		{
			// A reply is positive only when its first character is '+'. It is multi-line when
			// characters 1 to 5 read "00100" in any case, so "+00100 OK" sets multiline. Replies
			// shorter than six characters are never multi-line, and null or empty replies are
			// negative.
			multiline = false;
			if (!string.IsNullOrEmpty(response))
			{
				if (response.Length >= 6)
				{
					if (string.Compare(response.Substring(1, 5), "00100", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
					{
						multiline = true;
					}
					else
					{
						multiline = false;
					}
				}

				if (response[0] != '+')
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Sends data to XMail Administrator.
		/// </summary>
		protected void Send(string command)
		{
			try
			{
				if (this._stream == null)
				{
					throw new XMailException(Constants.streamClosed);
				}

				// Commands are written as UTF-8 exactly as given, and the caller supplies the CRLF
				// ending.
				byte[] buffer = Encoding.UTF8.GetBytes(command);
				this._stream.Write(buffer, 0, buffer.Length);

				// Only the text before the first tab is traced, so later fields such as passwords
				// stay out of the trace. For "useradd\td\tu\tpw" the trace shows "useradd". For
				// the login line the login name is traced but the password is not.
				int tabIndex = command.IndexOf('\t');
				Trace.WriteLine(string.Format("[SEND]\t{0}", tabIndex >= 0 ? command.Substring(0, tabIndex) : command));
			}
			catch (Exception x)
			{
				throw new XMailException(x);
			}
		}

		/// <summary>
		/// Returns a single protocol field value; tabs separate fields and cannot occur inside one.
		/// </summary>
		private static string CommandField(string value)
		{
			// Tabs separate fields on the wire, so a tab inside a value would shift every later
			// field. A null value passes through, and string.Format renders it as an empty field.
			// Line breaks are not checked here; ExecuteCommand strips them from the command line
			// only, not from the data block.
			if (value != null && value.IndexOf('\t') >= 0)
			{
				throw new XMailException("Command parameter must not contain a tab character.");
			}
			return value;
		}

		#endregion

		#region Aggregates

		/// <summary>
		/// Executes the specified command.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <returns>The server's response to the command</returns>
		public string ExecuteCommand(string command)
		{
			return ExecuteCommand(command, null);
		}

		/// <summary>
		/// Executes the specified command.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="data">Data as command parameter.</param>
		/// <returns>The server's response to the command</returns>
		public string ExecuteCommand(string command, string data)
		{
			string response = string.Empty;

			if (command == null)
			{
				command = string.Empty;
			}
			// Removing CR and LF keeps the command to exactly one protocol line, so a field value
			// cannot start a second command. A null command becomes an empty line.
			command = command.Replace("\r", string.Empty).Replace("\n", string.Empty);
			command += "\r\n";

			// This region executes the command: Send command and data and receive response
			try
			{
				// The data block is sent only after the command got a positive reply, because
				// Receive throws on a negative one. The returned text is the reply to the command.
				// The reply to the data is read to keep the stream in step and is then dropped.
				// Data is sent unchanged, so it must carry its own terminator.
				this.Send(command);
				response = this.Receive();
				if (data != null)
				{
					this.Send(data);
					this.Receive();
				}
			}
			catch (XMailException)
			{
				throw;
			}

			return response;
		}

		/// <summary>
		/// Executes specified command on server, using Connect-Send-Receive-Disconnect combo.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="data">Data as command parameter.</param>
		/// <returns></returns>
		public string ExecuteSingleCommand(string command, string data)
		{
			string response = string.Empty;

			// Each call opens and authenticates its own connection. A failed Login throws before
			// the try, and Login closes its own socket.
			this.Login();
			try
			{
				response = this.ExecuteCommand(command, data);
			}
			catch (XMailException)
			{
				// On failure the socket is closed without sending quit; Logout runs only on
				// success.
				this._client.Close();
				throw;
			}
			this.Logout();

			return response;
		}

		/// <summary>
		/// Executes specified command on server, using Connect-Send-Receive-Disconnect combo.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <returns></returns>
		public string ExecuteSingleCommand(string command)
		{
			return ExecuteSingleCommand(command, null);
		}

		/// <summary>
		/// The same as with XMLayer::ExecuteSingleCommand, but works without the class instance.
		/// </summary>
		public static string QuickExecuteSingleCommand(string host, int port, string login, string password, string command, string data)
		{
			// A new instance is built per call, so no connection state is shared between calls.
			XMLayer xml = new XMLayer(login, password, host, port);
			return xml.ExecuteSingleCommand(command, data);
		}

		#endregion

		#region Advanced Operations // Domain handling

		/// <summary>
		/// Adds a domain using specified parameters.
		/// </summary>
		/// <param name="domainName">Domain to add.</param>
		/// <returns></returns>
		public string AddDomain(string domainName)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("domainadd\t{0}", CommandField(domainName));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddDomain, x);
			}

			return response;
		}

		/// <summary>
		/// Deletes a domain (and users associated with it) using specified parameters.
		/// </summary>
		/// <param name="domainName">Domain to delete.</param>
		/// <returns></returns>
		public string DeleteDomain(string domainName)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("domaindel\t{0}", CommandField(domainName));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeleteDomain, x);
			}

			return response;
		}

		/// <summary>
		/// Adds using specified parameters.
		/// </summary>
		/// <param name="domainName">Domain where the user will be created.</param>
		/// <param name="userName">The user (account or mailing list) name.</param>
		/// <param name="userPassword">The password of the user being created.</param>
		/// <param name="userType">If "U", creates a normal account, otherwise, if "M", it creates a mailing list.</param>
		/// <returns></returns>
		public string AddUser(string domainName, string userName, string userPassword, string userType)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("useradd\t{0}\t{1}\t{2}\t{3}", CommandField(domainName), CommandField(userName), CommandField(userPassword), CommandField(userType));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddUser, x);
			}

			return response;
		}

		/// <summary>
		/// Adds a custom domain.
		/// </summary>
		/// <param name="domainName">Name of the domain you want to add</param>
		/// <returns></returns>
		public string AddCustomDomain(string domainName)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("custdomset\t{0}", CommandField(domainName));
				// The data block holds only the terminating "." line, so the custom domain file is
				// set with no entries.
				response = this.ExecuteCommand(inputString, ".\r\n");
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddCustomDomain, x);
			}

			return response;
		}

		/// <summary>
		/// Returns an enumeration of users inside a domain.
		/// </summary>
		/// <param name="domainName">The domain or eventually a wildcard.</param>
		/// <param name="currentPos">If you are listing a part of the total domain each time, this parameter will be the offset.</param>
		/// <param name="count">If you are listing a part of the total domain each time, this parameter will be the number of users.</param>
		/// <returns></returns>
		public string UserList(string domainName, int currentPos, int count)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("userlist\t{0}\t{1}\t{2}\t{3}", CommandField(domainName), "*", currentPos.ToString(), count.ToString());
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.UserList, x);
			}

			return response;
		}

		/// <summary>
		/// Returns an enumeration of users inside a domain.
		/// </summary>
		/// <param name="domainName">The domain or eventually a wildcard.</param>
		/// <param name="userCondition">A pattern which should be met by usernames.</param>
		/// <param name="currentPos">If you are listing a part of the total domain each time, this parameter will be the offset.</param>
		/// <param name="count">If you are listing a part of the total domain each time, this parameter will be the number of users.</param>
		/// <returns></returns>
		public string UserList(string domainName, string userCondition, int currentPos, int count)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("userlist\t{0}\t{1}\t{2}\t{3}", CommandField(domainName), "*" + CommandField(userCondition) + "*", currentPos.ToString(), count.ToString());
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.UserList, x);
			}

			return response;
		}

		/// <summary>
		/// Deletes a user account.
		/// </summary>
		/// <param name="domainName">Domain of the user to be deleted</param>
		/// <param name="userName">The name of the user to be deleted</param>
		/// <returns></returns>
		public string DeleteUser(string domainName, string userName)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("userdel\t{0}\t{1}", CommandField(domainName), CommandField(userName));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeleteUser, x);
			}

			return response;
		}

		/// <summary>
		/// Changes a user's password.
		/// </summary>
		/// <param name="domainName">The domain of the user</param>
		/// <param name="userName">The user's name</param>
		/// <param name="password">The new password of the user</param>
		/// <returns></returns>
		public string ChangePassword(string domainName, string userName, string password)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("userpasswd\t{0}\t{1}\t{2}", CommandField(domainName), CommandField(userName), CommandField(password));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ChangePassword, x);
			}

			return response;
		}

		/// <summary>
		/// Authenticates the user.
		/// </summary>
		/// <param name="domain">The domain of the user to be authenticated.</param>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <returns>-ERR if an authentication error has occured, +OK otherwise</returns>
		public string AuthenticateUser(string domain, string username, string password)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("userauth\t{0}\t{1}\t{2}", CommandField(domain), CommandField(username), CommandField(password));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AuthenticateUser, x);
			}

			return response;
		}

		/// <summary>
		/// Retrieve user statistics.
		/// </summary>
		/// <param name="domain">The domain of the user whose statistics will be retrieved</param>
		/// <param name="username">The user's name</param>
		/// <returns>
		/// "SIZE" size gives the total size of the user's mail box
		/// "VIDXSIZE" size gives the total size of the user's vfolder indexes
		/// "VMSGSIZE" size gives the total mailbox size of the user's visible messages
		/// "TSIZE" size gives the total size of the user's mail box
		/// "NMESSAGES" count gives the number of messages
		/// "NRCPTMESSAGES" count gives the number of messages where the user is a recipient
		/// "NCCMESSAGES" count gives the number of messages where the user is a cc recipient
		/// "NRMSGS" count gives the number of messages with Read flag set
		/// "REALNAME" sets the real name of the user
		/// "LASTACCESSTIME" gives in unix time format (see asctime in library) the last access of the mailbox
		/// "LASTUPDATETIME" exactly the same as LASTACCESSTIME
		/// "FINGERTIME" is the unix time format (see asctime in library) of the last time the mailbox was opened for editing
		/// "LASTPOP3DATE" is the unix time format (see asctime in library) of the last login time, both for APOP or CLR POP3 authentication
		/// "LASTPOP3IP" is the IP of the host of the last POP3 login
		/// "LASTSMTPDATE" is the unix time format (see asctime in library) of the last login time, both for APOP or CLR SMTP authentication
		/// "LASTSMTPIP" is the IP of the host of the last SMTP login
		/// "LASTHOP" is the "MAIL FROM: " connection host of the last deliver
		/// "LASTRHOP" is the "RCPT TO: " connection host of the last deliver
		/// </returns>
		public string UserStatistics(string domain, string username)
		{
			string response = string.Empty;

			try
			{
				string inputString = string.Format("userstat\t{0}\t{1}", CommandField(domain), CommandField(username));
				response = this.ExecuteCommand(inputString);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.UserStatistics, x);
			}

			return response;
		}

		#endregion

		#region Advanced Operations // Mailing

		/// <summary>
		/// Adds a mailing list user.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">User name.</param>
		/// <param name="mailingList">The mailing list address without the domain.</param>
		/// <returns></returns>
		public string AddMailingListUser(string domain, string username, string mailingList)
		{
			// Defaults to read-write permission.
			return AddMailingListUser(domain, username, mailingList, MLPERMISSIONS.ReadWrite);
		}

		/// <summary>
		/// Adds a mailing list user.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">User name.</param>
		/// <param name="mailingList">The mailing list address without the domain.</param>
		/// <param name="permissions">The user permissions.</param>
		/// <returns></returns>
		public string AddMailingListUser(string domain, string username, string mailingList, MLPERMISSIONS permissions)
		{
			string response = string.Empty;

			try
			{
				// The permission's numeric value picks its code from _mlPermissions: Read sends
				// "R", ReadWrite "RW" and Administrator "RA". An enum value outside 0 to 2 indexes
				// past the array.
				string command = string.Format("mluseradd\t{0}\t{1}\t{2}\t{3}", CommandField(domain), CommandField(username), CommandField(mailingList), this._mlPermissions[Convert.ToInt32(permissions)]);
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddMailingListUser, x);
			}

			return response;
		}

		/// <summary>
		/// Deletes a mailing list user.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">The user name.</param>
		/// <param name="mailingList">The mailing list address without the domain.</param>
		/// <returns></returns>
		public string DeleteMailingListUser(string domain, string username, string mailingList)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("mluserdel\t{0}\t{1}\t{2}", CommandField(domain), CommandField(username), CommandField(mailingList));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeleteMailingListUser, x);
			}

			return response;
		}

		/// <summary>
		/// List mailing lists in which is given user involved.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">The user name.</param>
		/// <returns></returns>
		public string ListMailingListUsers(string domain, string username)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("mluserlist\t{0}\t{1}", CommandField(domain), CommandField(username));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListMailingListUsers, x);
			}

			return response;
		}

		/// <summary>
		/// Gets the MailProcTab file in <content/> tags.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">The user name.</param>
		/// <returns>MailProcTab, enclosed in <c>&lt;content&gt;&lt;/content&gt;</c> tags</returns>
		public string GetMailProcTab(string domain, string username)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("usergetmproc\t{0}\t{1}", CommandField(domain), CommandField(username));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetMailProcTab, x);
			}

			return response;
		}

		/// <summary>
		/// Sets mailproc.tab file for user.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">The user name.</param>
		/// <param name="data">MailProcTab in <content/> tags.</param>
		/// <returns></returns>
		public string SetMailProcTab(string domain, string username, string data)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("usersetmproc\t{0}\t{1}", CommandField(domain), CommandField(username));
				// Prefixing "" turns null data into an empty body. The block always ends with
				// CRLF, a "." line and CRLF.
				response = this.ExecuteCommand(command, "" + data + "\r\n.\r\n");
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetMailProcTab, x);
			}

			return response;
		}

		#endregion

		#region Advanced Operations // Config

		/// <summary>
		/// Gets ctrlaccounts.tab
		/// </summary>
		/// <returns></returns>
		public string GetCtrlAccounts()
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("cfgfileget\t{0}", "ctrlaccounts.tab");
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetCtrlAccounts, x);
			}

			return response;
		}

		/// <summary>
		/// Sets ctrlACCOUNTs file.
		/// </summary>
		/// <returns></returns>
		public string SetCtrlAccounts(string data)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("cfgfileset\t{0}", "ctrlaccounts.tab");
				// data must not be null. Trimming removes trailing blank lines, so the terminator
				// directly follows the last entry.
				response = this.ExecuteCommand(command, data.Trim() + "\r\n.\r\n");
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetCtrlAccounts, x);
			}

			return response;
		}

		/// <summary>
		/// Gets customized domain file.
		/// </summary>
		/// <param name="customDomain">The domain you want file of.</param>
		/// <returns></returns>
		public string GetCustomDomainTab(string customDomain)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("custdomget\t{0}", CommandField(customDomain));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetCustomDomainTab, x);
			}

			return response;
		}

		/// <summary>
		/// Sets customized domain file.
		/// </summary>
		/// <param name="customDomain">The domain you want file of.</param>
		/// <param name="data">The contents of a custom domain file.</param>
		/// <returns></returns>
		public string SetCustomDomainTab(string customDomain, string data)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("custdomset\t{0}", CommandField(customDomain));
				// Null data yields a body made only of the terminator line.
				response = this.ExecuteCommand(command, data + "\r\n.\r\n");
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetCustomDomainTab, x);
			}

			return response;
		}

		public string DelCustomDomain(string customDomain)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("custdomdel\t{0}", CommandField(customDomain));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetCustomDomainTab, x);
			}

			return response;
		}

		/// <summary>
		/// Gets the customized filter file.
		/// </summary>
		public string GetFilterTab()
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("cfgfileget\t{0}", "filters.in.tab");
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetConfigFile, x);
			}

			return response;
		}

		/// <summary>
		/// Sets the customized filter file.
		/// </summary>
		public string SetFilterTab(string data)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("cfgfileset\t{0}", "filters.in.tab");
				// As in SetCtrlAccounts, data must not be null and is trimmed before the
				// terminator is added.
				response = this.ExecuteCommand(command, data.Trim() + "\r\n.\r\n");
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetConfigFile, x);
			}

			return response;
		}
		#endregion

		#region Advanced Operations // Alias

		/// <summary>
		/// Adds a mail alias.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="username">The user name.</param>
		/// <param name="alias">The alias address.</param>
		/// <returns></returns>
		public string AddAlias(string domain, string username, string alias)
		{
			string response = string.Empty;

			try
			{
				// The command carries the alias before the username, the reverse of this method's
				// parameter order.
				string command = string.Format("aliasadd\t{0}\t{1}\t{2}", CommandField(domain), CommandField(alias), CommandField(username));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddAlias, x);
			}

			return response;
		}

		/// <summary>
		/// Deletes a mail alias.
		/// </summary>
		/// <param name="domain">The domain.</param>
		/// <param name="alias">The alias name.</param>
		/// <returns></returns>
		public string DeleteAlias(string domain, string alias)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("aliasdel\t{0}\t{1}", CommandField(domain), CommandField(alias));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeleteAlias, x);
			}

			return response;
		}

		/// <summary>
		/// Gets all aliases.
		/// </summary>
		/// <returns></returns>
		public string ListAliases(string domain, string alias, string username)
		{
			string response = string.Empty;

			try
			{
				string command = "aliaslist";
				// Fields are positional, and a null field is left out rather than sent empty. So a
				// null before a non-null shifts the later value left. ListAliases(null, "a", null)
				// sends "aliaslist\ta", putting the alias where the domain goes.
				if (domain != null)
				{
					command += string.Format("\t{0}", CommandField(domain));
				}
				if (alias != null)
				{
					command += string.Format("\t{0}", CommandField(alias));
				}
				if (username != null)
				{
					command += string.Format("\t{0}", CommandField(username));
				}
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListAliases, x);
			}

			return response;
		}

		public string ListAliases(string domain, string alias)
		{
			return this.ListAliases(domain, alias, null);
		}

		public string ListAliases(string domain)
		{
			return this.ListAliases(domain, null, null);
		}

		public string ListAliases()
		{
			return this.ListAliases(null, null, null);
		}

		public string ListUserVariables(string domain, string username)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("uservars\t{0}\t{1}", CommandField(domain), CommandField(username));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListUserVariables, x);
			}

			return response;
		}

		public string SetUserVariable(string domain, string username, string[] variables, string[] values)
		{
			// Mismatched lengths are reported in the returned string instead of thrown, so callers
			// must inspect the text.
			if (variables.Length != values.Length)
			{
				return "Array index lengths must match.";
			}

			StringBuilder sb = new StringBuilder(128);
			int length = variables.Length;

			// Builds "\tv1\tx1\tv2\tx2" and then drops the leading tab. At least one pair is
			// required: with empty arrays the builder stays empty and Remove throws.
			for (int index = 0; index < length; index++)
			{
				sb.Append("\t");
				sb.Append(CommandField(variables[index]));
				sb.Append("\t");
				sb.Append(CommandField(values[index]));
			}
			sb.Remove(0, 1);

			string response = string.Empty;

			try
			{
				string command = string.Format("uservarsset\t{0}\t{1}\t{2}", CommandField(domain), CommandField(username), sb.ToString());
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetUserVariables, x);
			}

			return response;
		}

		public string ListUsers(string domain, string username)
		{
			string response = string.Empty;

			try
			{
				string command = "userlist";
				// Same positional rule as ListAliases: a null domain with a username sends the
				// username in the domain position.
				if (domain != null)
				{
					command += string.Format("\t{0}", CommandField(domain));
				}
				if (username != null)
				{
					command += string.Format("\t{0}", CommandField(username));
				}
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListUsers, x);
			}

			return response;
		}

		public string ListUsers(string domain)
		{
			return this.ListUsers(domain, null);
		}

		public string ListUsers()
		{
			return this.ListUsers(null, null);
		}

		#endregion

		#region Advanced Operations // POP3 linking

		public string AddPop3ExternalLink(string locDomain, string locUsername, string extDomain, string extUsername, string externalUserPassword, AUTHTYPE authType)
		{
			string response = string.Empty;

			try
			{
				// The AUTHTYPE value indexes _authType the same way, so CLR sends "CLR" and APOP
				// sends "APOP".
				string command = string.Format("poplnkadd\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}", CommandField(locDomain), CommandField(locUsername), CommandField(extDomain), CommandField(extUsername), CommandField(externalUserPassword), this._authType[Convert.ToInt32(authType)]);
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddPop3ExternalLink, x);
			}

			return response;
		}

		public string DeletePop3ExternalLink(string locDomain, string locUsername, string extDomain, string extUsername)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("poplnkdel\t{0}\t{1}\t{2}\t{3}", CommandField(locDomain), CommandField(locUsername), CommandField(extDomain), CommandField(extUsername));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeletePop3ExternalLink, x);
			}

			return response;
		}

		public string ListPop3ExternalLink(string locDomain, string locUsername)
		{
			string response = string.Empty;

			try
			{
				string command = "poplnklist";
				// Same positional rule: a null domain with a username moves the username into the
				// domain position.
				if (locDomain != null)
				{
					command += string.Format("\t{0}", CommandField(locDomain));
				}
				if (locUsername != null)
				{
					command += string.Format("\t{0}", CommandField(locUsername));
				}
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListPop3ExternalLink, x);
			}

			return response;
		}

		public string ListPop3ExternalLink(string locDomain)
		{
			return ListPop3ExternalLink(locDomain, null);
		}

		public string ListPop3ExternalLink()
		{
			return ListPop3ExternalLink(null, null);
		}

		protected string TogglePop3ExternalLink(bool enable, string locDomain, string locUsername, string extDomain, string extUsername)
		{
			string response = string.Empty;

			try
			{
				// The enable flag comes first, before the local account fields: "1" enables and
				// "0" disables.
				string command = string.Format("poplnkenable\t{0}\t{1}\t{2}",
					enable ? "1" : "0",
					CommandField(locDomain),
					CommandField(locUsername));

				// The external domain and user are optional and are left off when null. The same
				// positional shift applies if only the user is given.
				if (extDomain != null)
				{
					command += string.Format("\t{0}", CommandField(extDomain));
				}
				if (extUsername != null)
				{
					command += string.Format("\t{0}", CommandField(extUsername));
				}

				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.TogglePop3ExternalLink, x);
			}

			return response;
		}

		public string EnablePop3ExternalLink(string locDomain, string locUsername, string extDomain, string extUsername)
		{
			return this.TogglePop3ExternalLink(true, locDomain, locUsername, extDomain, extUsername);
		}

		public string EnablePop3ExternalLink(string locDomain, string locUsername)
		{
			return this.TogglePop3ExternalLink(true, locDomain, locUsername, null, null);
		}

		public string DisablePop3ExternalLink(string locDomain, string locUsername, string extDomain, string extUsername)
		{
			return this.TogglePop3ExternalLink(false, locDomain, locUsername, extDomain, extUsername);
		}

		public string DisablePop3ExternalLink(string locDomain, string locUsername)
		{
			return this.TogglePop3ExternalLink(false, locDomain, locUsername, null, null);
		}
		#endregion

		#region Advanced Operations / Messages

		/// <summary>
		/// Lists the files.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="wildCard">The wild card.</param>
		/// <returns></returns>
		public string ListFiles(string path, string wildCard)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("filelist\t{0}\t{1}", CommandField(path), CommandField(wildCard));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListFiles, x);
			}

			return response;
		}

		/// <summary>
		/// Gets the config file.
		/// </summary>
		/// <returns>Conents of the file in <content> tags.</returns>
		public string GetConfigFile(string filePath)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("cfgfileget\t{0}", CommandField(filePath));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetConfigFile, x);
			}

			return response;
		}

		/// <summary>
		/// Sets the config file.
		/// </summary>
		public string SetConfigFile(string filePath, string data)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("cfgfileset\t{0}", CommandField(filePath));
				// The file body is followed by CRLF and a line holding only "."; null data sends
				// just that terminator.
				response = this.ExecuteCommand(command, data + "\r\n.\r\n");
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.SetConfigFile, x);
			}

			return response;
		}

		/// <summary>
		/// Lists frozen messages.
		/// </summary>
		/// <returns></returns>
		public string ListFrozenMessages()
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("frozlist");
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListFrozenMessages, x);
			}

			return response;
		}

		/// <summary>
		/// Reschedules the frozen message for delivery in case error correction.
		/// </summary>
		/// <returns></returns>
		public string RescheduleFrozenMessage(string lev0, string lev1, string msgID)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("frozsubmit\t{0}\t{1}\t{2}", CommandField(lev0), CommandField(lev1), CommandField(msgID));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.RescheduleFrozenMessages, x);
			}

			return response;
		}

		/// <summary>
		/// Deletes the frozen message.
		/// </summary>
		/// <returns></returns>
		public string DeleteFrozenMessage(string lev0, string lev1, string msgID)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("frozdel\t{0}\t{1}\t{2}", CommandField(lev0), CommandField(lev1), CommandField(msgID));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeleteFrozenMessages, x);
			}

			return response;
		}

		/// <summary>
		/// Gets the frozen message.
		/// </summary>
		/// <returns></returns>
		public string GetFrozenMessage(string lev0, string lev1, string msgID)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("frozgetmsg\t{0}\t{1}\t{2}", CommandField(lev0), CommandField(lev1), CommandField(msgID));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetFrozenMessage, x);
			}

			return response;
		}

		/// <summary>
		/// Gets the frozen message log file.
		/// </summary>
		/// <returns></returns>
		public string GetFrozenMessageLogFile(string lev0, string lev1, string msgID)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("frozgetlog\t{0}\t{1}\t{2}", CommandField(lev0), CommandField(lev1), CommandField(msgID));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetFrozenMessageLogFile, x);
			}

			return response;
		}


		/// <summary>
		/// Initiates the queue flushing to SMTP client.
		/// </summary>
		/// <param name="wildCards">List of wild cards</param>
		/// <returns></returns>
		public string StartQueueFlush(string[] wildCards)
		{
			// Each wildcard is followed by a tab after the leading one, and the trailing tab is
			// then removed. {"a","b"} gives "\ta\tb", so the command reads "etrn\ta\tb". With an
			// empty array the lone tab is removed and the bare command is sent.
			StringBuilder sb = new StringBuilder("\t");

			for (int i = 0; i < wildCards.Length; i++)
			{
				sb.Append(string.Format("{0}\t", CommandField(wildCards[i])));
			}

			sb.Remove(sb.Length - 1, 1);

			string response = string.Empty;

			try
			{
				string command = string.Format("etrn{0}", sb.ToString());
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.StartQueueFlush, x);
			}

			return response;
		}

		#endregion

		#region Advanced Operations / Handled and alias domains

		public string ListDomains(string[] wildCards)
		{
			// Same construction as StartQueueFlush. ListDomains() relies on an empty array
			// producing a bare "domainlist".
			StringBuilder sb = new StringBuilder("\t");

			for (int i = 0; i < wildCards.Length; i++)
			{
				sb.Append(string.Format("{0}\t", CommandField(wildCards[i])));
			}

			sb.Remove(sb.Length - 1, 1);

			string response = string.Empty;

			try
			{
				string command = string.Format("domainlist{0}", sb.ToString());
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListDomains, x);
			}

			return response;
		}

		public string ListDomains()
		{
			return this.ListDomains(new string[] { });
		}

		public string AddDomainAlias(string realDomain, string aliasDomain)
		{
			return this.AddDomainAlias(realDomain, aliasDomain, false);
		}

		public string AddDomainAlias(string realDomain, string aliasDomain, bool aliasAllSubDomains)
		{
			// With aliasAllSubDomains set, the alias gets a "*." prefix unless it already has one,
			// so "example.org" becomes "*.example.org". In that case aliasDomain must not be null.
			if (aliasAllSubDomains && !aliasDomain.StartsWith("*."))
			{
				aliasDomain = "*." + aliasDomain;
			}

			string response = string.Empty;

			try
			{
				string command = string.Format("aliasdomainadd\t{0}\t{1}", CommandField(realDomain), CommandField(aliasDomain));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.AddDomainAlias, x);
			}

			return response;
		}

		public string DeleteDomainAlias(string aliasDomain)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("aliasdomaindel\t{0}", CommandField(aliasDomain));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.DeleteDomainAlias, x);
			}

			return response;
		}

		public string ListDomainAlias(string[] wildCards)
		{
			// Same construction. ListDomainAlias() relies on an empty array producing a bare
			// "aliasdomainlist".
			StringBuilder sb = new StringBuilder("\t");

			for (int i = 0; i < wildCards.Length; i++)
			{
				sb.Append(string.Format("{0}\t", CommandField(wildCards[i])));
			}

			sb.Remove(sb.Length - 1, 1);

			string response = string.Empty;

			try
			{
				string command = string.Format("aliasdomainlist{0}", sb.ToString());
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListDomainAlias, x);
			}

			return response;
		}

		public string ListDomainAlias()
		{
			return this.ListDomainAlias(new string[] { });
		}

		#endregion

		#region Advanced Operations / Custom domains

		public string GetCustomDomainFile(string domain)
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("custdomget\t{0}", CommandField(domain));
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetCustomDomainFile, x);
			}

			return response;
		}

		public string ListCustomDomains()
		{
			string response = string.Empty;

			try
			{
				string command = string.Format("custdomlist");
				response = this.ExecuteCommand(command);
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.ListCustomDomains, x);
			}

			return response;
		}

		#endregion

		#region Advanced Operations // People

		/// <summary>
		/// Gets the total number of users in the domain.
		/// </summary>
		/// <param name="domainName">Name of the domain.</param>
		/// <returns></returns>
		public int GetTotalUsers(string domainName)
		{
			string response = string.Empty;
			int totalUsers = 0;

			try
			{
				string command = "usercount";
				// A null domain sends the bare command.
				if (domainName != null)
				{
					command += string.Format("\t{0}", CommandField(domainName));
				}
				response = this.ExecuteCommand(command);

				// Parse the result value
				Regex rx = new Regex(@"\s+");
				string[] items = rx.Split(response);
				// A reply with fewer than two tokens, or a non-numeric second token, throws an
				// exception that is not XMailException, so it is not wrapped below.
				totalUsers = int.Parse(items[1].Trim(new char[]{'\"'}));
			}
			catch (XMailException x)
			{
				throw XMailException.PrepareFriendlyException(Constants.FriendlyExceptions.GetTotalUsers, x);
			}

			return totalUsers;
		}

		#endregion

	}
}
