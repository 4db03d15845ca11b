/*
 * Wraps one native user handle of an Nffv session and reads that user's id and image from it. The
 * wrapper is live while owner is set. Once the owning collection detaches it, Handle throws
 * ObjectDisposedException, so every image or id call fails before reaching native code. Images are
 * written either into a caller's buffer or into a 24-bit Bitmap that GetBitmap fills.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace Neurotec.Biometrics
{
	public sealed class NffvUser : MarshalByRefObject
	{
		private IntPtr handle;
		private Nffv owner;

		[DllImport(Nffv.DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern int NffvUserGetImage(IntPtr hUser, out UInt32 width, out UInt32 height, out float horzResolution, out float vertResolution, ref UIntPtr stride, IntPtr pPixels);

		[DllImport(Nffv.DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern int NffvUserGetHBitmap(IntPtr hUser, out IntPtr hBitmap);

		[DllImport(Nffv.DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern int NffvUserGetBitmapData(IntPtr hUser, IntPtr pPixels, UIntPtr stride, bool isBottomUp);

		[DllImport(Nffv.DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern int NffvUserGetId(IntPtr hUser, out int value);

		internal NffvUser(IntPtr handle, Nffv owner)
			: base()
		{
			this.handle = handle;
			this.owner = owner;
		}

		private void Check()
		{
			if (owner == null)
				throw new ObjectDisposedException(null);
		}

		/// <summary>
		/// Called by UserCollection on removal, clear or session disposal; the native user itself
		/// is not touched here.
		/// </summary>
		internal void Dispose()
		{
			this.handle = IntPtr.Zero;
			owner = null;
		}

		/// <summary>
		/// Stride goes in and comes back out: the native call may rewrite it, and the result is
		/// narrowed back to 32 bits unchecked.
		/// </summary>
		public void GetImage(out UInt32 width, out UInt32 height, out float horzResolution, out float vertResolution, ref UInt32 stride, IntPtr pPixels)
		{
			UIntPtr nativeStride = new UIntPtr(stride);
			NResult.Check(NffvUserGetImage(Handle, out width, out height, out horzResolution, out vertResolution, ref nativeStride, pPixels));
			GC.KeepAlive(this);
			stride = unchecked((UInt32)nativeStride.ToUInt64());
		}

		/// <summary>
		/// Passes no pixel buffer, so the call only reports dimensions, resolution and stride,
		/// which a caller can use to size a buffer before calling an overload that takes one.
		/// </summary>
		public void GetImage(out UInt32 width, out UInt32 height, out float horzResolution, out float vertResolution, out UInt32 stride)
		{
			stride = 0; //obtain pixels stride.
			GetImage(out width, out height, out horzResolution, out vertResolution, ref stride, IntPtr.Zero);
		}

		public void GetImage(UInt32 stride, IntPtr pPixels)
		{
			UInt32 width, height;
			float horzResolution, vertResolution;
			GetImage(out width, out height, out horzResolution, out vertResolution, ref stride, pPixels);
		}

		public void GetImage(IntPtr pPixels)
		{
			GetImage(0, pPixels);//autocomputed stride
		}

		public IntPtr GetHBitmap()
		{
			IntPtr hBitmap;
			NResult.Check(NffvUserGetHBitmap(Handle, out hBitmap));
			GC.KeepAlive(this);
			return hBitmap;
		}

		/// <summary>
		/// The first native call passes no pixel buffer, to learn the size and resolution. The
		/// second writes rows straight into the locked bitmap memory at the stride GDI+ chose.
		/// </summary>
		public Bitmap GetBitmap()
		{
			UInt32 width, height;
			float horzResolution, vertResolution;
			UIntPtr stride = UIntPtr.Zero;
			NResult.Check(NffvUserGetImage(Handle, out width, out height, out horzResolution, out vertResolution, ref stride, IntPtr.Zero));
			GC.KeepAlive(this);

			if ((width > Int32.MaxValue) || (height > Int32.MaxValue))
				throw new NotSupportedException("Image with dimensions greater than maximal 32-bit integer value is not supported");

			Bitmap result = new Bitmap((Int32)width, (Int32)height, PixelFormat.Format24bppRgb);
			// A zero resolution from native code leaves the Bitmap's default resolution in place.
			if ((horzResolution != 0) && (vertResolution != 0))
				result.SetResolution(horzResolution, vertResolution);
			BitmapData bitmapData = result.LockBits(new Rectangle(0, 0, (Int32)width, (Int32)height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			int realStride = bitmapData.Stride;
			bool isBottomUp;
			// GDI+ reports a negative stride for bottom-up bitmaps. The native call gets the
			// absolute row length plus a row-order flag, so a stride of -1500 is sent as 1500 with
			// isBottomUp true.
			if (realStride < 0)
			{
				realStride = -realStride;
				isBottomUp = true;
			}
			else
				isBottomUp = false;
			try
			{
				NResult.Check(NffvUserGetBitmapData(Handle, bitmapData.Scan0, (UIntPtr)(UInt32)realStride, isBottomUp));
				GC.KeepAlive(this);
			}
			finally
			{
				// Unlocks the bits even when the native copy throws.
				result.UnlockBits(bitmapData);
			}
			return result;
		}

		public IntPtr Handle { get { Check(); return handle; } }

		/// <summary>
		/// Read from native code on every access through the checked Handle.
		/// </summary>
		public int Id
		{
			get
			{
				int value;
				NResult.Check(NffvUserGetId(Handle, out value));
				GC.KeepAlive(this);
				return value;
			}
		}
	}
}
