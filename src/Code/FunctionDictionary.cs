/*
 * Loads function signatures from an embedded resource and maps each argument position of a call to
 * a name and a value type. It also holds the activation check. ExcelFunction splits a signature
 * into alternative syntaxes separated by '|', each a comma list in which '...' repeats the last
 * numbered group, and picks a syntax by argument count. Activation derives an installation id from
 * a registry value that is checked against the install drive's volume serial. It then validates an
 * activation code against that id and sets a shared status that the dialogs read.
 */
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Resources;
using System;
using System.Windows.Forms;
using System.Globalization;

namespace CaldaRen.Code
{
	/// <summary>
	/// Keys are the names after ExcelFunction removes a trailing '$'. An unknown name returns one
	/// shared default function, whose single empty syntax gives generic argument names.
	/// </summary>
	class FunctionDictionary
	{
		private Dictionary<string, ExcelFunction> _dict = new Dictionary<string, ExcelFunction>(50);

		private ExcelFunction _default = new ExcelFunction("<default>", null);

		public FunctionDictionary()
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			Stream resource = asm.GetManifestResourceStream(asm.GetName().Name + ".ExcelFunctions.resources");
			using (ResourceReader reader = new ResourceReader(resource))
			{
				foreach (System.Collections.DictionaryEntry entry in reader)
				{
					ExcelFunction f = new ExcelFunction((string)entry.Key, (string)entry.Value);
					// Dictionary.Add throws on a duplicate key, so each function name may appear
					// only once in the resource.
					_dict.Add(f.Name, f);
				}
			}
		}

		public ExcelFunction GetFunction(string name)
		{
			if (_dict.ContainsKey(name))
				return _dict[name];
			return _default;
		}
	}

	class FunctionArgument
	{
		/// <summary>
		/// A trailing marker sets the type and is then removed: '+' means Array, '?' Inherited, '*'
		/// CanBeArray, and no marker SingleValue. With removeIndex, one trailing digit from 1 to 9
		/// is dropped as well, so number2* becomes number of type CanBeArray.
		/// </summary>
		public FunctionArgument(string text, bool removeIndex = false)
		{
			Name = text;
			Type = FunctionArgumentType.SingleValue;
			if (LastChar == '*' || LastChar == '?' || LastChar == '+')
			{
				if (LastChar == '+')
					Type = FunctionArgumentType.Array;
				else if (LastChar == '?')
					Type = FunctionArgumentType.Inherited;
				else
					Type = FunctionArgumentType.CanBeArray;

				Name = Name.Substring(0, Name.Length - 1);
			}

			if (removeIndex && "123456789".IndexOf(LastChar) >= 0)
				Name = Name.Substring(0, Name.Length - 1);
		}

		/// <summary>
		/// Builds a repeated argument with the source's type and its name suffixed by the new
		/// index.
		/// </summary>
		public FunctionArgument(FunctionArgument source, int newIndex)
		{
			Name = source.Name + newIndex.ToString();
			Type = source.Type;
		}

		public string Name	{ get; private set; }
		public FunctionArgumentType Type { get; private set; }

		/// <summary>
		/// An empty name makes this throw, since there is no last character to read.
		/// </summary>
		public char LastChar { get { return Name[Name.Length - 1]; } }
	}

	class ExcelFunction
	{
		private string _name;
		public string Name { get { return _name; } }

		private bool _singleValueFunction;
		public bool SingleValueFunction { get { return _singleValueFunction; } }

		/// <summary>
		/// A trailing '$' on the name marks a function that Element always treats as giving one
		/// value. A null or empty syntax gives one syntax without fixed arguments.
		/// </summary>
		public ExcelFunction(string name, string syntax)
		{
			if (name[name.Length - 1] == '$')
			{
				_singleValueFunction = true;
				name = name.Substring(0, name.Length - 1);
			}
			_name = name;
			if (!string.IsNullOrEmpty(syntax))
			{
				foreach (string part in syntax.Split('|'))
					_syntaxes.Add(new Syntax(part));
			}
			else
			{
				_syntaxes.Add(new Syntax(null));
			}
		}

		/// <summary>
		/// Field initializers run before the constructor body, so this list already exists when the
		/// constructor fills it.
		/// </summary>
		private List<Syntax> _syntaxes = new List<Syntax>();

		private class Syntax
		{
			private List<FunctionArgument> _args = new List<FunctionArgument>();
			public int NumArgs { get { return _args.Count; } }
			private List<FunctionArgument> _period;
			private int _lastExplicitIndex;

			/// <summary>
			/// Fixed arguments are collected until '...' is met. The run of earlier parts that end
			/// in the same digit as the part just before '...' then becomes the repeating period,
			/// with its digits removed, and that digit becomes _lastExplicitIndex. For example,
			/// x1,y1,... gives the fixed arguments x1 and y1, the period x,y and the index 1.
			/// </summary>
			public Syntax(string syntax)
			{
				if (syntax != null)
				{
					string[] parts = syntax.Split(',');
					for (int k = 0; k < parts.Length; k++)
					{
						if (parts[k] != "...")
							_args.Add(new FunctionArgument(parts[k], false));
						else if (k > 0)
						{
							int lastPart = k - 1;
							FunctionArgument lastArgument = new FunctionArgument(parts[lastPart], false);
							// When the part before '...' has no digit, no period is built and any
							// later parts are ignored.
							if ("123456789".IndexOf(lastArgument.LastChar) < 0)
								break;
							_period = new List<FunctionArgument>();
							_lastExplicitIndex = Convert.ToInt32(lastArgument.LastChar.ToString());
							int start = lastPart;
							while (start > 0 && new FunctionArgument(parts[start - 1], false).LastChar == lastArgument.LastChar)
								start--;
							for (int i = start; i <= lastPart; i++)
								_period.Add(new FunctionArgument(parts[i], true));
							break;
						}

					}
				}
			}

			/// <summary>
			/// Past the fixed arguments, the period repeats with its index counted on from the last
			/// explicit one. For period x,y after x1,y1, index 2 gives x2, 3 gives y2 and 4 gives
			/// x3. Without a period, the argument is named "arg n", with n one-based, and has type
			/// CanBeArray.
			/// </summary>
			public FunctionArgument GetArgument(int index)
			{
				if (index < _args.Count)
					return _args[index];
				else if (index >= _args.Count && _period != null)
				{
					int k;
					int q = Math.DivRem(index - _args.Count, _period.Count, out k);
					return new FunctionArgument(_period[k], q + _lastExplicitIndex + 1);
				}
				else
				{
					return new FunctionArgument("arg " + (index + 1).ToString() + "*");
				}
			}
		}

		/// <summary>
		/// The first syntax whose fixed count covers the total is used, otherwise the last one. For
		/// syntaxes of 2 and 4 arguments, a 3-argument call uses the second, and every argument of
		/// that call uses the same syntax.
		/// </summary>
		public FunctionArgument GetArgument(int index, int total)
		{
			if (_syntaxes.Count > 1)
			{
				for (int k = 0; k < _syntaxes.Count; k++)
				{
					if (total <= _syntaxes[k].NumArgs || k == _syntaxes.Count - 1)
						return _syntaxes[k].GetArgument(index);
				}
			}
			return _syntaxes[0].GetArgument(index);
		}
	}

	/// <summary>
	/// Holds the activation status in a static field. CheckActivation recomputes it from the stored
	/// code, and ValidateActivationCode from a code the user types.
	/// </summary>
	static class Activation
	{
		const int myrD = 211;
		const int myrSerialMod = 89;
		const string RequestSuffix = "-T";
		const int Version = 9;
		const int myrPad = 13;
		const int myrN = 9881;
		const int myrRequestId = 74;
		const int myrResponseId = 90;

		private static EActivationStatus _activationStatus = EActivationStatus.NotActivated;
		public static EActivationStatus ActivationStatus { get { return _activationStatus; } }

		private static string _installationId;
		public static string InstallationId
		{
			get
			{
				// The id is built once and cached. An empty result is not cached, so the registry
				// is read again on the next access.
				if (string.IsNullOrEmpty(_installationId))
				{
					string keyword = GetKeywordString();
					if (string.IsNullOrEmpty(keyword))
						return string.Empty;
					// GetKeywordString returns either empty text or text that already passed
					// int.TryParse, so this parse succeeds.
					int k = int.Parse(keyword);
					_installationId = GenerateRequest(k);
					log.InfoFormat("Installation id: {0}", _installationId);
				}
				return _installationId;
			}
		}

		private static string GetKeywordString()
		{
			string s = GL.GetApplicationRegistryValueLMCU("Installation");
			if (string.IsNullOrEmpty(s))
			{
				return "";
			}

			if (log.IsDebugEnabled)
				log.DebugFormat("Read installation code from registry: {0}", s);

			// Each character is shifted down by ten times its position to recover the plain text
			// that is checked and parsed below.
			char[] chars = new char[s.Length];
			for (int k = 0; k < s.Length; k++)
				chars[k] = Convert.ToChar(Convert.ToInt32(s[k]) - 10 * k);

			string s1 = new string(chars);

			const bool validate = true;

			if (validate)
			{
				if (s == "0:DNXbl")
					return "";

				// The drive is the part of the installation path before the first backslash, such
				// as C:. The recovered first and third characters must equal the two digits of
				// that volume's serial modulo myrSerialMod, formatted as 00.
				string drive = GL.InstallationPath.Split('\\')[0];
				int serial = GetVolumeSerial(drive);
				string sCheck = (serial % myrSerialMod).ToString("00");
				if (s1[0] != sCheck[0] || s1[2] != sCheck[1])
				{
					log.Warn("Invalid installation code: " + s);
					return string.Empty;
				}
			}


			int k1;
			if (!int.TryParse(s1, out k1))
				return "";

			return s1;
		}

		public static string ActivationCode { get { return GL.GetApplicationRegistryValueLMCU("Activation"); } }

		private static string FilterNumbers(string source)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(source.Length);
			for (int k = 0; k < source.Length; k++)
				if ("0123456789".IndexOf(source[k]) >= 0)
					sb.Append(source[k]);
			return sb.ToString();
		}

		/// <summary>
		/// Gives the digits least significant first, zero-padded to len, so 123 with len 4 gives
		/// {3,2,1,0}. A longer number keeps only its low len digits.
		/// </summary>
		private static int[] IntToDigitArray(int source, int len)
		{

			string s = source.ToString();
			int[] res = new int[len];
			for (int k = 0; k < Math.Min(s.Length, len); k++)
				res[k] = Convert.ToInt32(s[s.Length - 1 - k]) - Convert.ToInt32('0');
			return res;
		}

		/// <summary>
		/// Reverses IntToDigitArray, so {3,2,1,0} gives 123.
		/// </summary>
		private static int DigitArrayToInt(int[] arr)
		{
			int res = arr[arr.Length - 1];
			for (int k = arr.Length - 2; k >= 0; k--)
				res = res * 10 + arr[k];
			return res;
		}

		/// <summary>
		/// Raises code to the power myrD, takes the remainder modulo myrN and subtracts myrPad.
		/// </summary>
		private static int DecodeNumber(int code)
		{

			System.Numerics.BigInteger bi = System.Numerics.BigInteger.Pow(code, myrD);
			System.Numerics.BigInteger rem;
			System.Numerics.BigInteger.DivRem(bi, myrN, out rem);
			return (int)rem - myrPad;
		}

		/// <summary>
		/// Splits the keyword into decimal fields: D is the millions digit, B1 the next two digits
		/// and G2 the last four. For example, 3451234 gives D 3, B1 45 and G2 1234; D must be 0 to
		/// 8, B1 at most 97 and G2 at most 9867.
		/// </summary>
		private static bool AnalyseKeyword(int keyword, out int B1, out int G2, out int D)
		{
			D = keyword / 1000000;
			B1 = (keyword % 1000000) / 10000;
			G2 = keyword % 10000;
			return D >= 0 && D <= 8 && G2 >= 0 && G2 <= 9867 && B1 >= 0 && !(B1 > 97);
		}

		private static string GenerateRequest(int keyword)
		{
			int B1, G2, D;
			if (!AnalyseKeyword(keyword, out B1, out G2, out D))
				return string.Empty;

			// For B1 45, C is (74+45)%100 = 19, which gives B 4519.
			int C = (myrRequestId + B1) % 100;
			int B = B1 * 100 + C;
			int[] BA = IntToDigitArray(B, 4);
			int[] G2A = IntToDigitArray(G2, 4);
			int[] T = IntToDigitArray(Activation.Version, 4);
			T[3] = D;
			// Each of T's low three digits gets the matching digits of G2 and B added modulo 10,
			// and the top digit is D. With Version 9, G2 1234, B 4519 and D 3, T is {2,4,7,3}, so
			// the id is 4519-1234-3742-T.
			for (int k = 0; k < 3; k++)
				T[k] = ((T[k] + G2A[k]) % 10 + BA[k]) % 10;

			return B.ToString("0000") + "-" + G2.ToString("0000") + "-" + DigitArrayToInt(T).ToString("0000") + RequestSuffix;
		}

		/// <summary>
		/// The status is reset first, so any failed check leaves NotActivated. Both strings are
		/// reduced to digits and must have 12 each, read as three 4-digit groups. Each response
		/// group goes through DecodeNumber. The first decoded group must satisfy (C1 - Y) mod 100 =
		/// myrResponseId and match the request's first group in its top two digits; the other two
		/// groups must match exactly.
		/// </summary>
		private static bool ValidateResponse(string request, string response)
		{
			_activationStatus = EActivationStatus.NotActivated;
			if (string.IsNullOrEmpty(response))
				return false;

            request = FilterNumbers(request);
			response = FilterNumbers(response);

			if (request.Length != 12 || response.Length != 12)
				return false;

			int G2 = Convert.ToInt32(request.Substring(0, 4));
			int G = Convert.ToInt32(request.Substring(4, 4));
			int D = Convert.ToInt32(request.Substring(8, 4));

			int B2 = DecodeNumber(Convert.ToInt32(response.Substring(0, 4)));
			int G1 = DecodeNumber(Convert.ToInt32(response.Substring(4, 4)));
			int D1 = DecodeNumber(Convert.ToInt32(response.Substring(8, 4)));

			int Y = B2 / 100;
			int C1 = B2 % 100;

			if ((C1 - Y + 100) % 100 != myrResponseId)
				return false;

			if (D1 == D && G1 == G && B2 / 100 == G2 / 100)
				_activationStatus = EActivationStatus.Activated;

			return B2 / 100 == G2 / 100 && G1 == G && D1 == D;
		}

		private static int GetVolumeSerial(string drive)
		{
			var dsk = new System.Management.ManagementObject(@"win32_logicaldisk.deviceid=""" + drive + @"""");
			dsk.Get();
			string volumeSerial = dsk.Properties["VolumeSerialNumber"].Value.ToString();
			// Parsing the hex serial into an int gives a negative value when the top bit is set,
			// so the absolute value keeps the modulo check non-negative.
			return Math.Abs(int.Parse(volumeSerial, System.Globalization.NumberStyles.HexNumber));
		}

		public static bool ValidateActivationCode(string code)
		{
			bool ok = ValidateResponse(InstallationId, code);
			// Only a code that passes is stored in the registry, where CheckActivation reads it at
			// the next check.
			if (ok)
				GL.SetApplicationRegistryValueLMCU("Activation", code);

			return ok;
		}

		/// <summary>
		/// A missing id marks the installation bad. Otherwise the stored code decides:
		/// ValidateResponse sets Activated when it matches, and the status is NotActivated when it
		/// does not.
		/// </summary>
		public static void CheckActivation(Manager manager)
		{
			_activationStatus = EActivationStatus.NotActivated;
			if (manager.Ribbon != null)
				manager.Ribbon.InvalidateControl("aex2Activate");

			if (string.IsNullOrEmpty(InstallationId))
			{
				log.Warn("Bad installation: missing or invalid installation id");
				_activationStatus = EActivationStatus.BadInstallation;
			}
			else if (!ValidateResponse(InstallationId, ActivationCode))
			{
				_activationStatus = EActivationStatus.NotActivated;
			}
		}

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

	}


}
