using System;

namespace XMailAdminProxy
{
	/// <summary>
	/// XMail Administrator communication error.
	/// </summary>
	public class XMailException : ApplicationException
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="XMailException"/> class.
		/// </summary>
		public XMailException()
			: base()
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="XMailException"/> class.
		/// </summary>
		public XMailException(string message)
			: base(message)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="XMailException"/> class.
		/// </summary>
		public XMailException(string message, Exception inner)
			: base(message, inner)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="XMailException"/> class.
		/// </summary>
		public XMailException(Exception inner)
			: base((inner!=null?inner.Message:Constants.errorOccured), inner)
		{ }

		#endregion

		#region Static members
		
		/// <summary>
		/// Prepares the <see cref="XMailException"/> with friendly message.
		/// </summary>
		/// <param name="message">Friendly message.</param>
		/// <param name="ex">The exception.</param>
		/// <returns></returns>
		public static XMailException PrepareFriendlyException(string message, XMailException ex)
		{
			// The friendly text becomes the message, and the original exception stays reachable as
			// InnerException together with any server response it carries. Callers see the failed
			// operation first and can follow the chain for the cause.
			return new XMailException(message, ex);
		}

		#endregion
	}
}
