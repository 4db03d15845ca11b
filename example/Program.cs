/*
 * Runs one enroll-then-verify session against the database and password given on the command line,
 * printing each step's result. Library info and scanner modules are printed before the session
 * opens, and the session is disposed when the using block ends. Verify runs only if Enroll
 * returned a user, but the stored users are listed either way. The exit code is 2 for a wrong
 * argument count, 1 when any exception is caught (its message goes to stderr), and 0 otherwise.
 */
using System;
using Neurotec;
using Neurotec.Biometrics;

namespace NffvExample
{
	/// <summary>
	/// Enrolls a finger from the scanner, verifies the next scan against it and lists the stored
	/// users: NffvExample.exe database password
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// The wait passed to both Enroll and Verify.
		/// </summary>
		private const UInt32 Timeout = 10000;

		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: NffvExample.exe <database> <password>");
				return 2;
			}
			try
			{
				NLibraryInfo info = Nffv.GetInfo();
				Console.WriteLine("Library: {0} {1} ({2})", info.Title, info.Version, info.Product);
				Console.WriteLine("Scanner modules: {0}", Nffv.GetAvailableScannerModules());
				using (Nffv nffv = new Nffv(args[0], args[1]))
				{
					NffvStatus status;
					Console.WriteLine("Place a finger on the scanner to enroll...");
					NffvUser user = nffv.Enroll(Timeout, out status);
					Console.WriteLine("Enroll: {0}", status);
					// Enroll returns null when no template was made; the status printed above says
					// why.
					if (user != null)
					{
						Console.WriteLine("Enrolled user {0}; place the finger again to verify...", user.Id);
						int score = nffv.Verify(user, Timeout, out status);
						Console.WriteLine("Verify: {0}, score {1}", status, score);
					}
					// The database persists between runs, so this also lists users enrolled by
					// earlier runs.
					foreach (NffvUser stored in nffv.Users)
						Console.WriteLine("User {0}", stored.Id);
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
