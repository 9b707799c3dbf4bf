/*
 * Exception that Receive throws when a reply line does not start with '+', keeping that raw line.
 */
namespace XMailAdminProxy
{
	/// <summary>
	/// XMail negative response exception.
	/// </summary>
	public class XMailNegativeResponseException : XMailException
	{
		public XMailNegativeResponseException(string message, string serverResponse)
			: base(message)
		{
			// The raw reply is kept in Data, so callers read it by this key rather than from
			// Message.
			this.Data.Add(Constants.serverResponseExceptionKey, serverResponse);
		}
	}
}
