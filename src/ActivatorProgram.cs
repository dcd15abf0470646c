/*
 * Activates a licence by taking sign-in details either from a per-user encrypted file or from
 * command-line flags, then calling the licence engine that sits beside this executable. The
 * engine's types are reached only by reflection, so no compile-time reference is needed. Every
 * outcome is reported through Report and mapped to a distinct exit code: 0 success, 2 incomplete
 * details, 3 engine missing, 4 rejected, 5 error inside Activate, 6 any other failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SpaceAreaProInstaller
{
	internal static class ActivatorProgram
	{
		/// <summary>
		/// Set once in Main before Run starts, so every Report call writes to standard error
		/// instead of showing a blocking dialog.
		/// </summary>
		private static bool silent;

		private static void Report(string message, string title, MessageBoxIcon icon)
		{
			if (silent)
			{
				Console.Error.WriteLine(title + ": " + message);
				return;
			}

			MessageBox.Show(message, title, MessageBoxButtons.OK, icon);
		}

		private static string GetArg(string[] args, string name)
		{
			// Stopping one before the end means a flag given as the last argument, with no value
			// after it, yields null instead of indexing past the array. The first match wins.
			for (int a = 0; a + 1 < args.Length; a++)
			{
				if (string.Equals(args[a], name, StringComparison.OrdinalIgnoreCase)) return args[a + 1];
			}

			return null;
		}

		private static string GetMessage(object validation)
		{
			if (validation == null) return "پاسخ خالی از سرویس لایسنس دریافت شد.";
			// Non-public properties are included. If the result has no Message property, its
			// ToString text is shown instead.
			PropertyInfo messageProperty = validation.GetType().GetProperty("Message", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
			if (messageProperty != null) return Convert.ToString(messageProperty.GetValue(validation, null));
			return validation.ToString();
		}

		private static bool IsValid(object validation)
		{
			if (validation == null) return false;
			PropertyInfo validProperty = validation.GetType().GetProperty("Valid", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
			// A result without a Valid property counts as a failed activation.
			return validProperty != null && Convert.ToBoolean(validProperty.GetValue(validation, null));
		}

		private static string GetCredentialFile(string[] args)
		{
			return GetArg(args, "--credential-file");
		}

		private static bool ReadCredentials(string path, out string username, out string password)
		{
			username = null;
			password = null;

			try
			{
				// The file must hold the Base64 text of a DPAPI blob sealed for the current
				// Windows user, so another account cannot read it.
				byte[] encrypted = Convert.FromBase64String(File.ReadAllText(path).Trim());
				byte[] raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
				// With a limit of 2, the first line is the username and everything after it is the
				// password, which may itself contain newlines. Only the username is trimmed.
				string[] parts = Encoding.UTF8.GetString(raw).Split(new char[] { '\n' }, 2);
				if (parts.Length != 2) return false;

				username = parts[0].Trim();
				password = parts[1];
				return !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password);
			}
			catch
			{
				// Any failure, such as a missing file, bad Base64 or the wrong user, ends here.
				return false;
			}
		}

		private static int Run(string[] args)
		{
			string username;
			string password;
			string credentialFile = GetCredentialFile(args);
			if (!string.IsNullOrWhiteSpace(credentialFile))
			{
				ReadCredentials(credentialFile, out username, out password);
			}
			else
			{
				username = GetArg(args, "--username");
				password = GetArg(args, "--password");
			}

			// Both credential sources meet here, so a blank value from either one gives exit 2.
			if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
			{
				Report("اطلاعات ورود ناقص است.", "Space Area Pro", MessageBoxIcon.Warning);
				return 2;
			}

			string installDir = AppDomain.CurrentDomain.BaseDirectory;
			string licenseExe = Path.Combine(installDir, "SpaceAreaLicense.exe");
			if (!File.Exists(licenseExe))
			{
				Report("فایل موتور لایسنس پیدا نشد.", "Space Area Pro", MessageBoxIcon.Error);
				return 3;
			}

			try
			{
				// The constructor gets a product code, and Activate is called with the username
				// and password in that order.
				Assembly licenseAssembly = Assembly.LoadFrom(licenseExe);
				Type serviceType = licenseAssembly.GetType("SpaceAreaLicense.LicenseService", true);
				object service = Activator.CreateInstance(serviceType, new object[] { "SPACE_AREA_PRO" });
				MethodInfo activateMethod = serviceType.GetMethod("Activate", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
				object validation = activateMethod.Invoke(service, new object[] { username, password });

				if (IsValid(validation))
				{
					Report("فعال\u200Cسازی با موفقیت انجام شد.\nاکنون اتوکد را باز یا دوباره اجرا کنید.", "Space Area Pro", MessageBoxIcon.Information);
					return 0;
				}

				Report("فعال\u200Cسازی انجام نشد:\n" + GetMessage(validation), "Space Area Pro", MessageBoxIcon.Warning);
				return 4;
			}
			catch (TargetInvocationException ex)
			{
				// Invoke wraps exceptions thrown inside Activate, so the inner message is
				// unwrapped for display.
				Exception inner = ex.InnerException != null ? ex.InnerException : ex;
				Report("خطا در ارتباط با سرویس لایسنس:\n" + inner.Message, "Space Area Pro", MessageBoxIcon.Error);
				return 5;
			}
			catch (Exception ex)
			{
				Report("خطا در فعال\u200Cسازی:\n" + ex.Message, "Space Area Pro", MessageBoxIcon.Error);
				return 6;
			}
		}

		[STAThread]
		private static int Main(string[] args)
		{
			// This is an exact, case-sensitive match anywhere in args, unlike the case-insensitive
			// lookup in GetArg.
			silent = Array.IndexOf(args, "--silent") >= 0;
			return Run(args);
		}
	}
}
