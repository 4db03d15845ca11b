/*
 * Exercises Nffv sessions against a scanner that takes PGM images from the folder named by
 * NFFV_SCANNER_DIR. xUnit builds a new instance for each test, so each test gets a fresh temporary
 * folder holding its database and scans; the constructor points the variable at it and Dispose
 * clears the variable and deletes the folder. PutScan writes numbered files so that scans are
 * taken in the order the test puts them. Most tests put a scan before calling Enroll or Verify,
 * which then consume it. Tests cover persistence, the status codes, limits, thresholds, matching,
 * cancelling and image export.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using Neurotec.Biometrics;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// Each test has its own database file and scanner folder; a scan is a small PGM file put there.
	/// </summary>
	public class NffvTests : IDisposable
	{
		private const string Password = "secret";
		/// <summary>
		/// Using a GUID in "N" form gives each test instance a separate folder, so no database or
		/// scan carries over between tests.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string scans;
		private readonly string db;
		private int scanCount;

		public NffvTests()
		{
			scans = Path.Combine(folder, "scans");
			db = Path.Combine(folder, "users.db");
			Directory.CreateDirectory(scans);
			Environment.SetEnvironmentVariable("NFFV_SCANNER_DIR", scans);
		}

		public void Dispose()
		{
			// The variable is process-wide, so it is cleared before the folder goes, leaving no
			// later code pointing at a deleted path.
			Environment.SetEnvironmentVariable("NFFV_SCANNER_DIR", null);
			Directory.Delete(folder, true);
		}

		/// <summary>Puts a scan in the scanner folder, after those already waiting.</summary>
		private void PutScan(int width, int height, Func<int, int, int> grey)
		{
			// Builds a binary PGM: the header "P5", width, height and maximum 255, then one byte
			// per pixel row by row. For 32×32 the header is 13 bytes, so the file is 13 + 1024 =
			// 1037 bytes.
			byte[] header = Encoding.ASCII.GetBytes(string.Format("P5\n{0} {1}\n255\n", width, height));
			byte[] data = new byte[header.Length + width * height];
			header.CopyTo(data, 0);
			for (int y = 0; y != height; y++)
				for (int x = 0; x != width; x++)
					data[header.Length + y * width + x] = (byte)grey(x, y);
			// Zero-padded names (0000.pgm, 0001.pgm, …) sort in the order they were written.
			File.WriteAllBytes(Path.Combine(scans, string.Format("{0:D4}.pgm", scanCount++)), data);
		}

		/// <summary>
		/// Finger A has horizontal stripes two pixels wide and finger B vertical ones; Verify
		/// scores A against B as 0.
		/// </summary>
		private void PutFingerA() { PutScan(32, 32, (x, y) => y % 4 < 2 ? 0 : 255); }
		private void PutFingerB() { PutScan(32, 32, (x, y) => x % 4 < 2 ? 0 : 255); }

		private NffvUser Enroll(Nffv nffv)
		{
			NffvStatus status;
			NffvUser user = nffv.Enroll(5000, out status);
			// Fails the test unless a template was made, so callers must put a usable scan first.
			Assert.Equal(NffvStatus.TemplateCreated, status);
			return user;
		}

		[Fact]
		public void DatabaseKeepsUsersAcrossSessions()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				Assert.True(File.Exists(db));
				PutFingerA();
				PutFingerB();
				Enroll(nffv);
				Enroll(nffv);
			}
			using (Nffv nffv = new Nffv(db, Password))
			{
				// Ids are given in enrollment order starting at 1, and they are kept when the
				// database is reopened.
				Assert.Equal(2, nffv.Users.Count);
				Assert.Equal(1, nffv.Users[0].Id);
				Assert.Equal(2, nffv.Users[1].Id);
			}
		}

		[Fact]
		public void OpeningChecksPasswordAndSession()
		{
			new Nffv(db, Password).Dispose();
			// A wrong password is rejected as an argument error; a second open session while one
			// is live is an invalid operation; a disposed session refuses further use.
			Assert.ThrowsAny<ArgumentException>(() => new Nffv(db, "wrong"));
			Nffv nffv = new Nffv(db, Password);
			using (nffv)
				Assert.ThrowsAny<InvalidOperationException>(() => new Nffv(db, Password));
			Assert.Throws<ObjectDisposedException>(() => nffv.Users);
		}

		[Fact]
		public void EnrollGivesUserOrStatus()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				NffvStatus status;
				PutFingerA();
				NffvUser user = nffv.Enroll(5000, out status);
				Assert.Equal(NffvStatus.TemplateCreated, status);
				Assert.Equal(1, user.Id);
				Assert.Same(user, nffv.Users[0]);

				// A flat grey image has no variation and fails the quality check.
				PutScan(32, 32, (x, y) => 128);
				Assert.Null(nffv.Enroll(5000, out status));
				Assert.Equal(NffvStatus.QualityCheckFailed, status);

				// With no scan waiting, the short wait ends with ScannerTimeout instead of an
				// exception.
				Assert.Null(nffv.Enroll(100, out status));
				Assert.Equal(NffvStatus.ScannerTimeout, status);

				// The folder is looked up again at each Enroll, so a missing folder gives
				// NoScanner even in a session that is already open. None of the failed attempts
				// added a user.
				Environment.SetEnvironmentVariable("NFFV_SCANNER_DIR", Path.Combine(folder, "missing"));
				Assert.Null(nffv.Enroll(100, out status));
				Assert.Equal(NffvStatus.NoScanner, status);
				Assert.Single(nffv.Users);
			}
		}

		[Fact]
		public void SessionWithoutScannerModuleHasNoScanner()
		{
			// The third argument names the scanner module; with "none" there is no scanner, even
			// though a scan is waiting.
			using (Nffv nffv = new Nffv(db, Password, "none"))
			{
				NffvStatus status;
				PutFingerA();
				Assert.Null(nffv.Enroll(100, out status));
				Assert.Equal(NffvStatus.NoScanner, status);
			}
		}

		[Fact]
		public void EleventhUserIsRefused()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				// The list can be filled to MaxUserCount; one more Enroll throws instead of
				// returning a status, and the list is left unchanged.
				for (int i = 0; i != Nffv.MaxUserCount; i++)
				{
					PutFingerA();
					Enroll(nffv);
				}
				PutFingerA();
				NffvStatus status;
				Assert.ThrowsAny<InvalidOperationException>(() => nffv.Enroll(100, out status));
				Assert.Equal(Nffv.MaxUserCount, nffv.Users.Count);
			}
		}

		[Fact]
		public void UsersAreFoundById()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				PutFingerA();
				PutFingerB();
				Enroll(nffv);
				NffvUser second = Enroll(nffv);
				// IndexOf and Contains take a user id, not a user object; GetUserById throws for
				// an unknown id rather than returning null.
				Assert.Equal(1, nffv.Users.IndexOf(2));
				Assert.Equal(-1, nffv.Users.IndexOf(3));
				Assert.True(nffv.Users.Contains(1));
				Assert.False(nffv.Users.Contains(3));
				Assert.Same(second, nffv.GetUserById(2));
				Assert.ThrowsAny<ArgumentException>(() => nffv.GetUserById(3));
			}
		}

		[Fact]
		public void RemoveAndClearReachTheDatabase()
		{
			NffvUser removed;
			using (Nffv nffv = new Nffv(db, Password))
			{
				PutFingerA();
				PutFingerB();
				removed = Enroll(nffv);
				Enroll(nffv);
				// RemoveAt disposes the removed user object and also deletes it from the database,
				// as the next session shows.
				nffv.Users.RemoveAt(0);
				Assert.Throws<ObjectDisposedException>(() => removed.Id);
			}
			using (Nffv nffv = new Nffv(db, Password))
			{
				Assert.Single(nffv.Users);
				NffvUser kept = nffv.Users[0];
				Assert.Equal(2, kept.Id);
				// Clear likewise disposes every listed user and empties the database.
				nffv.Users.Clear();
				Assert.Empty(nffv.Users);
				Assert.Throws<ObjectDisposedException>(() => kept.Id);
			}
			using (Nffv nffv = new Nffv(db, Password))
				Assert.Empty(nffv.Users);
		}

		[Fact]
		public void UsersCannotBeInsertedOrReplaced()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				PutFingerA();
				NffvUser user = Enroll(nffv);
				// Seen through the non-generic IList, inserting or replacing is not supported,
				// since users come only from Enroll.
				System.Collections.IList list = nffv.Users;
				Assert.Throws<NotSupportedException>(() => list.Insert(0, user));
				Assert.Throws<NotSupportedException>(() => list[0] = user);
			}
		}

		[Fact]
		public void QualityThresholdDecidesTheScan()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				NffvStatus status;
				// The scan below has a quality of 40: against 41 it fails, against 40 it passes,
				// so a scan needs a quality at least equal to the threshold.
				nffv.QualityThreshold = 41;
				Assert.Equal(41, nffv.QualityThreshold);
				// Grey levels 100 and 140: a standard deviation of 20, so a quality of 40.
				PutScan(32, 32, (x, y) => y % 4 < 2 ? 100 : 140);
				Assert.Null(nffv.Enroll(5000, out status));
				Assert.Equal(NffvStatus.QualityCheckFailed, status);

				nffv.QualityThreshold = 40;
				PutScan(32, 32, (x, y) => y % 4 < 2 ? 100 : 140);
				Assert.NotNull(nffv.Enroll(5000, out status));
				Assert.Equal(NffvStatus.TemplateCreated, status);
			}
		}

		[Fact]
		public void MatchingThresholdIsNotNegative()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				nffv.MatchingThreshold = 70;
				Assert.Equal(70, nffv.MatchingThreshold);
				// A negative value is rejected and the previous 70 stays in place.
				Assert.ThrowsAny<ArgumentOutOfRangeException>(() => nffv.MatchingThreshold = -1);
				Assert.Equal(70, nffv.MatchingThreshold);
			}
		}

		[Fact]
		public void VerifyScoresTheUsersOwnFinger()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				NffvStatus status;
				PutFingerA();
				PutFingerB();
				NffvUser a = Enroll(nffv);
				NffvUser b = Enroll(nffv);
				PutFingerA();
				// The user's own finger scores between MatchingThreshold and 100 and the other
				// finger scores 0. In both cases the status is TemplateCreated, which reports a
				// good scan, not a match.
				Assert.InRange(nffv.Verify(a, 5000, out status), nffv.MatchingThreshold, 100);
				Assert.Equal(NffvStatus.TemplateCreated, status);
				PutFingerA();
				Assert.Equal(0, nffv.Verify(b, 5000, out status));
				Assert.Equal(NffvStatus.TemplateCreated, status);
				nffv.Users.RemoveAt(0);
				// A user removed from the list is disposed, so Verify with it throws.
				Assert.Throws<ObjectDisposedException>(() => nffv.Verify(a, 5000, out status));
			}
		}

		[Fact]
		public void CancelEndsAWaitingScan()
		{
			using (Nffv nffv = new Nffv(db, Password))
			{
				NffvStatus status = NffvStatus.None;
				NffvUser user = null;
				// Enroll waits on another thread with no scan put. Cancel is repeated every 20 ms
				// until the thread ends, so the test does not depend on when the wait began.
				Thread enroll = new Thread(() => user = nffv.Enroll(60000, out status));
				enroll.Start();
				while (!enroll.Join(20))
					nffv.Cancel();
				Assert.Null(user);
				Assert.Equal(NffvStatus.UserCanceled, status);
			}
		}

		[Fact]
		public void UserGivesTheEnrolledImage()
		{
			// Gives different grey levels across the image, wrapping at 256, so a misplaced row or
			// column shows up.
			Func<int, int, int> grey = (x, y) => (x * 7 + y * 13) % 256;
			using (Nffv nffv = new Nffv(db, Password))
			{
				PutScan(30, 20, grey);
				NffvUser user = Enroll(nffv);
				uint width, height, stride;
				float horzResolution, vertResolution;
				user.GetImage(out width, out height, out horzResolution, out vertResolution, out stride);
				Assert.Equal(new uint[] { 30, 20 }, new[] { width, height });
				Assert.Equal(new float[] { 500, 500 }, new[] { horzResolution, vertResolution });
				// Stride is at least the width of 30, and the test expects at most 40, the row
				// size of the buffer below.
				Assert.InRange(stride, width, 40u);

				// 40 × 20 = 800 bytes holds 20 rows at the caller's stride of 40, and also at the
				// native stride, which is no more than 40.
				IntPtr pixels = Marshal.AllocHGlobal(40 * 20);
				try
				{
					// With an explicit stride of 40, pixel (29,19) lands at 19*40+29 = 789; the
					// overload without a stride uses the stride GetImage reported.
					user.GetImage(40, pixels);
					Assert.Equal(grey(29, 19), Marshal.ReadByte(pixels, 19 * 40 + 29));
					user.GetImage(pixels);
					Assert.Equal(grey(29, 19), Marshal.ReadByte(pixels, 19 * (int)stride + 29));
				}
				finally
				{
					Marshal.FreeHGlobal(pixels);
				}

				// Both bitmaps are 24-bit RGB with the grey copied into every channel, keep the
				// 30×20 size, and match the scan at the corners that were checked.
				using (Bitmap bitmap = user.GetBitmap())
				using (Bitmap fromHBitmap = (Bitmap)Image.FromHbitmap(user.GetHBitmap()))
				{
					Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
					Assert.Equal(new Size(30, 20), bitmap.Size);
					Assert.Equal(500, bitmap.HorizontalResolution);
					Assert.Equal(new Size(30, 20), fromHBitmap.Size);
					foreach (Point p in new[] { new Point(0, 0), new Point(29, 0), new Point(3, 19) })
					{
						Color expected = Color.FromArgb(grey(p.X, p.Y), grey(p.X, p.Y), grey(p.X, p.Y));
						Assert.Equal(expected.ToArgb(), bitmap.GetPixel(p.X, p.Y).ToArgb());
						Assert.Equal(expected.ToArgb(), fromHBitmap.GetPixel(p.X, p.Y).ToArgb());
					}
				}
			}
		}
	}
}
