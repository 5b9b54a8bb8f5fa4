using System;

namespace CaldaRen.Code
{
	/// <summary>
	/// An error meant for the user: ErrorHandler shows its text as it is.
	/// </summary>
	public class MessageException : Exception
	{
		public MessageException(string message) : base(message) { }
	}

	public class UnexpectedException : Exception
	{
		public UnexpectedException(string message) : base(message) { }
	}

	/// <summary>
	/// The user cancelled the command: ErrorHandler only logs it.
	/// </summary>
	public class UserCancelException : Exception
	{
		public UserCancelException() : base("Cancelled by the user") { }
	}
}
