/*
 * Holds the add-in's shared constants and global state: command-string mapping, version text and
 * comparison, and access to its registry key. InitGlobals is meant to run first; it writes the
 * current version into the per-user key and stores the path that InstallationPath returns. The
 * LMCU pair reads and writes a named value in the machine hive's 64-bit view when they can, and
 * fall back to the current user's key. The two key properties return open keys that the caller
 * must close.
 */
using System;
using Microsoft.Win32;
using log4net;

namespace CaldaRen.Code
{
	static class GL
	{
		public const string VBAInit = "CaldaRenInit";
		public const string VBAExplore = "CaldaRenExplore";
		public const string VBAGoBack = "CaldaRenGoBack";

		/// <summary>
		/// Null until InitGlobals has run.
		/// </summary>
		public static string InstallationPath { get { return _installationPath; } }

		public const string CommandExplore = "aex2Explore";
		public const string CommandExploreFormula = "aex22Explore";
		public const string CommandSettings = "aex2Options";
		public const string CommandActivate = "aex2Activate";
		public const string CommandHelp = "aex2Help";
		public const string CommandAbout = "aex2About";

		public const bool      IsBeta = false;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


		
		/// <summary>
		/// Turns the current year and month into one running month count (year × 12 + month − 1),
		/// so the comparison with the fixed cutoff holds across year boundaries. It is true only
		/// from the month after the cutoff month.
		/// </summary>
		public static bool IsBetaExpired
		{
			get
			{
				DateTime n = DateTime.Now;
				return(n.Year * 12 + DateTime.Now.Month - 1 > 2014 * 12 + 4 - 1);
			}
		}
		
		public static string ApplicationVersion
		{
			get
			{
				string v;
				Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				v = ver.Major + "." + ver.Minor;
				if (ver.Build > 0)
					v += " build " + ver.Build;
				return v;
			}
		}
		
		/// <summary>
		/// Both explore strings map to Command.Explore. Any other string, null included, falls to
		/// the default and gives Command.Unknown.
		/// </summary>
		public static Command CommandFromString(string command)
		{
			switch (command)
			{
				case CommandExplore:
				case CommandExploreFormula:
					return Command.Explore;
				case CommandSettings:
					return Command.Settings;
				case CommandActivate:
					return Command.Activate;
				case CommandHelp:
					return Command.Help;
				case CommandAbout:
					return Command.About;
				default:
					return Command.Unknown;
			}
		}


		/// <summary>
		/// Compare versions
		/// </summary>
		/// <returns>0 on equal, -1 when A is older, +1 when A is newer</returns>
		public static int CompareVersions(string versionA, string versionB)
		{
			// expected format a.b.c
			// e.g. 1.0.1234 build 3
			versionA = versionA.Replace("build", ".");
			// ApplicationVersion text such as "2.3 build 15" becomes "2.3 . 15" here, so "build"
			// acts as one more part separator before filtering.
			versionB = versionB.Replace("build", ".");
			
			versionA = Helper.FilterChars(versionA, "1234567890.", false);
			versionB = Helper.FilterChars(versionB, "1234567890.", false);

			string[] partsA = versionA.Split('.');
			string[] partsB = versionB.Split('.');
			// A missing part counts as 0, so "1.2" is older than "1.2.5" and equal to "1.2.0". An
			// empty part, as from "1..2" or an empty string, makes Convert.ToInt32 throw
			// FormatException.
			for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); ++i)
			{
				int a = i < partsA.Length ? Convert.ToInt32(partsA[i]) : 0;
				int b = i < partsB.Length ? Convert.ToInt32(partsB[i]) : 0;
				// The first differing part decides, and it is compared as a number. For "1.10"
				// against "1.9", 10 > 9 gives +1, not the textual order.
				if (a > b)
					return +1;
				else if (a < b)
					return -1;
			}
			// equal
			return 0;
		}


		public struct RegValueName
		{
			public const string Company = "Lormevia";
			public const string Application = "Explorer2";
			public const string Settings = "Settings";
			public const string ActivationCode = "Activation";
			public const string InstallationCode = "Installation";
			public const string Version = "Version";
			public const string UpdateCheck = "UpdateCheck";
		};

		/// <summary>
		/// Used as a subkey path under both HKCU and HKLM.
		/// </summary>
		private const string AppKeyPath = @"Software\" + RegValueName.Company + @"\" + RegValueName.Application; // HKCU

		// Top registry subkey for Lormevia, and write version info.
		private static void InitRegistry()
		{
			// CreateSubKey creates the key when it is missing, so this also sets up the key on
			// first run.
			using (RegistryKey key = RegistryKeyApplication)
			{
				if (key == null)
					throw new UnexpectedException(@"Cannot access Windows registry for writing: HKCU/" + AppKeyPath);
				key.SetValue(RegValueName.Version, ApplicationVersion);
			}
		}

		public static RegistryKey RegistryKeyApplication
		{
			get
			{
				// Opens the key writable, creating the path when it is absent.
				return Registry.CurrentUser.CreateSubKey(AppKeyPath);
			}
		}

		public static RegistryKey RegistryKeySettings
		{
			get
			{
				// The parent key is closed here; the returned subkey stays open for the caller.
				using (RegistryKey key = RegistryKeyApplication)
					return key.CreateSubKey(RegValueName.Settings);
			}
		}

		// HKLM/HKCU combined registry value
		public static string GetApplicationRegistryValueLMCU(string valueName)
		{
			// read from HKLM if exists, or from HKCU otherwise
			RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(AppKeyPath);
			// An HKLM key that exists but lacks the value is closed and dropped, so the lookup
			// moves to HKCU. A value missing from both gives "". A value that is not a string
			// makes the cast throw InvalidCastException.
			if (key != null)
				if (key.GetValue(valueName) == null)
				{
					key.Close();
					key = null;
				}
			if (key == null)
				key = RegistryKeyApplication;
			string valueValue = (string)key.GetValue(valueName, "");
			key.Close();
			return valueValue;
		}

		// HKLM/HKCU combined registry value
		public static void SetApplicationRegistryValueLMCU(string valueName, string valueValue)
		{
			RegistryKey key = null;

			// preferred way is write to HKLM, but be ready for exceptions in permission, so fallback to HKCU
			try
			{
				// A missing key returns null. A permission failure here or in SetValue lands in
				// the catch. Either way the write ends up in HKCU.
				key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(AppKeyPath, true);
				if (key == null)
				{
					log.InfoFormat("Key {0} does not exist in HKLM", AppKeyPath);
				}
				else
				{
					log.InfoFormat("Opened registry key {0} in HKLM for writing", AppKeyPath);
					key.SetValue(valueName, valueValue);
					log.InfoFormat("Written in HKLM\\{0}: {1}={2}", AppKeyPath, valueName, valueValue);
				}
			}
			catch (Exception e)
			{
				// Only permission errors trigger the fallback, and any key that did open is closed
				// first. Every other exception propagates.
				if (e is System.Security.SecurityException || e is UnauthorizedAccessException)
				{
					log.InfoFormat("Failed with registry key {0} in HKLM", AppKeyPath);
					if (key != null)
						key.Close();
					key = null;
				}
				else
					throw;
			}
			if (key == null)
			{
				key = RegistryKeyApplication;
				key.SetValue(valueName, valueValue);
				log.InfoFormat("Written in HKCU\\{0}: {1}={2}", AppKeyPath, valueName, valueValue);
			}
			
			// Closes whichever key was written: the HKLM one, or the HKCU one after the fallback.
			key.Close();
		}



		private static string _installationPath;


		public static void InitGlobals(string installationPath)
		{
			// The registry is set up before the path is stored. If it throws, InstallationPath
			// keeps its previous value.
			InitRegistry();

			_installationPath = installationPath;
		}

		public const string AddinName = "CaldaRen.xlam";
		public const string HelpName = "CaldaRen.chm";
		public const string ApplicationName = "Lormevia Explorer";

	}






}
