/*
 * Handles exceptions in one place. User cancels are only logged, a MessageException's text is
 * shown as information, and anything else is logged as an error and shown with its message.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace CaldaRen.Code
{
	static class ErrorHandler
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ErrorHandler));
		private static bool _registered;

		public static void RegisterToExceptionEvents()
		{
			// The flag makes a second registration do nothing, so each unhandled exception is
			// reported only once.
			if (_registered)
				return;
			_registered = true;
			System.Windows.Forms.Application.ThreadException += (sender, e) => Handle(e.Exception);
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => Handle(e.ExceptionObject as Exception);
		}

		public static void Handle(Exception e)
		{
			if (e is UserCancelException)
			{
				log.Info("Cancelled by the user");
			}
			else if (e is MessageException)
			{
				log.Info("Message shown: " + e.Message);
				MessageBox.Show(e.Message, GL.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				log.Error("Unexpected error", e);
				// ExceptionObject may not be an Exception, which gives null here, so the message
				// is read only when the exception is present.
				MessageBox.Show("An unexpected error occurred:\n" + (e == null ? "" : e.Message), GL.ApplicationName,
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
