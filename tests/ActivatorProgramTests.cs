/*
 * Runs the built activator under Mono as a child process with --silent and checks its exit code
 * and standard error for each input case. The tests expect exit code 2 for incomplete input, 3 for
 * a missing engine, 6 for an engine that is not an assembly and 4 for a refused activation. Engine
 * cases run from a fresh temp folder that holds only the copied program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SpaceAreaProInstaller.Tests
{
	public class ActivatorProgramTests
	{
		private const string Incomplete = "اطلاعات ورود ناقص است.";

		private static readonly string OutputExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpaceAreaProActivator.exe");

		// Starts the program under Mono as its users do, and returns its exit code and standard error.
		private static int Run(string exe, out string error, params string[] args)
		{
			// Each argument is wrapped in quotes, so "--username", "alice" becomes `"exe" --silent
			// "--username" "alice"`.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" --silent \"" + string.Join("\" \"", args) + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardError = true;
			start.StandardErrorEncoding = Encoding.UTF8;
			// Without a UTF-8 locale Mono writes the Persian messages as question marks.
			start.EnvironmentVariables["LANG"] = "C.UTF-8";
			using (Process process = Process.Start(start))
			{
				// Reading standard error to the end before waiting keeps the child from blocking
				// on a full pipe.
				error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		// The test output folder holds the engine stand-in, so the engine cases get a folder of their own.
		private static string CopyExeAlone()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string exe = Path.Combine(folder, "SpaceAreaProActivator.exe");
			File.Copy(OutputExe, exe);
			return exe;
		}

		private static string WriteTempFile(string text)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void FlagWithoutValueIsIncomplete()
		{
			string error;
			// "--password" is the last argument and has no value after it, which the test expects
			// to count as incomplete input.
			Assert.Equal(2, Run(OutputExe, out error, "--username", "alice", "--password"));
			Assert.Contains(Incomplete, error);
		}

		[Fact]
		public void CredentialFileThatIsNotAProtectedBlobIsIncomplete()
		{
			string error;
			// The file text is not valid base64, which the test expects to be reported as
			// incomplete input.
			Assert.Equal(2, Run(OutputExe, out error, "--credential-file", WriteTempFile("not base64!")));
			Assert.Contains(Incomplete, error);
		}

		[Fact]
		public void MissingEngineExits3()
		{
			string error;
			Assert.Equal(3, Run(CopyExeAlone(), out error, "--username", "alice", "--password", "secret"));
		}

		[Fact]
		public void EngineThatIsNotAnAssemblyExits6()
		{
			string exe = CopyExeAlone();
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "SpaceAreaLicense.exe"), "not an assembly");
			string error;
			Assert.Equal(6, Run(exe, out error, "--username", "alice", "--password", "secret"));
		}

		[Fact]
		public void ActivationFromFlagsIsRefusedByTheStandIn()
		{
			string error;
			// The flag is upper-case, yet the test expects the activation to go through, so flag
			// names must match regardless of case.
			Assert.Equal(4, Run(OutputExe, out error, "--USERNAME", "alice", "--password", "secret"));
			Assert.Contains("فعال\u200Cسازی انجام نشد:\nNo licence server answered for user alice and product SPACE_AREA_PRO.", error);
		}

		[Fact]
		public void ActivationFromCredentialFileIsRefusedByTheStandIn()
		{
			// The blob is protected for the current user with no entropy. The assertion expects "
			// bob " on the first line to come back trimmed as the username.
			byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(" bob \nsec\nret"), null, DataProtectionScope.CurrentUser);
			string error;
			Assert.Equal(4, Run(OutputExe, out error, "--credential-file", WriteTempFile(Convert.ToBase64String(blob))));
			Assert.Contains("for user bob and product SPACE_AREA_PRO.", error);
		}
	}
}
