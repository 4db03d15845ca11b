/*
 * Checks three things: the library's static info and scanner list, how NResult turns failing codes
 * into typed exceptions, and how NObject frees the handles it owns. Each mapped exception keeps
 * its code in INeurotecException.Code and formats its message as text followed by " Code: n". That
 * code also survives a binary serialization round trip.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Neurotec;
using Neurotec.Biometrics;
using Xunit;

// The native session is one per process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
	public class LibraryTests
	{
		/// <summary>
		/// Counts FreeHandle calls instead of releasing anything, so a test can see how many times
		/// disposal freed the handle.
		/// </summary>
		private sealed class Handle : NObject
		{
			public int FreeCount;

			public Handle(IntPtr handle, bool ownsHandle)
				: base(handle, ownsHandle)
			{
			}

			protected override void FreeHandle(IntPtr handle)
			{
				FreeCount++;
			}
		}

		[Fact]
		public void LibraryInfoReachesTheCaller()
		{
			NLibraryInfo info = Nffv.GetInfo();
			Assert.Equal("Nffv stand-in", info.Title);
			Assert.Equal("Security", info.Product);
			Assert.Equal(new Version(1, 2, 3, 4), info.Version);
			Assert.Equal("NCore stand-in", NCore.GetInfo().Title);
		}

		[Fact]
		public void ScannerModulesListTheFolderScanner()
		{
			Assert.Equal("ImageFolderScanner", Nffv.GetAvailableScannerModules());
		}

		[Theory]
		[InlineData(NResult.EInvalidOperation, typeof(InvalidOperationException), "Invalid operation. Code: -7")]
		[InlineData(NResult.EParameter, typeof(ParameterException), "Invalid parameter. Code: -100")]
		[InlineData(NResult.EParameterReadOnly, typeof(ParameterReadOnlyException), "Parameter is read only. Code: -101")]
		[InlineData(NResult.ENotRegistered, typeof(NotRegisteredException), "Not registered. Code: -200")]
		public void FailedResultThrowsTheMappedType(int code, Type type, string message)
		{
			// ThrowsAny accepts subclasses, and IsAssignableFrom then checks the mapped type; for
			// example, -7 gives an InvalidOperationException subtype with the message "Invalid
			// operation. Code: -7".
			Exception e = Assert.ThrowsAny<Exception>(() => NResult.Check(code));
			Assert.IsAssignableFrom(type, e);
			Assert.Equal(message, e.Message);
			Assert.Equal(code, ((INeurotecException)e).Code);
		}

		[Fact]
		public void UnknownCodeKeepsItsCodeWithoutNativeMessage()
		{
			// A code with no mapping yields the base NeurotecException with .NET's default
			// message, yet the code is still kept.
			NeurotecException e = Assert.Throws<NeurotecException>(() => NResult.Check(-1000));
			Assert.Equal(-1000, e.Code);
			Assert.Equal("Exception of type 'Neurotec.NeurotecException' was thrown.", e.Message);
		}

		[Fact]
		public void SuccessIsNoError()
		{
			// Ok is not an error, so RaiseError rejects it as out of range instead of building an
			// exception.
			Assert.Throws<ArgumentOutOfRangeException>(() => NResult.RaiseError(NResult.Ok));
		}

		[Fact]
		public void ExceptionSurvivesSerialization()
		{
			// The type, message and Code must all come back from BinaryFormatter, so Code has to
			// be part of the exception's serialized data.
			Exception e = Assert.ThrowsAny<Exception>(() => NResult.Check(NResult.EArgumentOutOfRange));
			BinaryFormatter formatter = new BinaryFormatter();
			using (MemoryStream stream = new MemoryStream())
			{
				formatter.Serialize(stream, e);
				stream.Position = 0;
				Exception copy = (Exception)formatter.Deserialize(stream);
				Assert.Equal(e.GetType(), copy.GetType());
				Assert.Equal(e.Message, copy.Message);
				Assert.Equal(NResult.EArgumentOutOfRange, ((INeurotecException)copy).Code);
			}
		}

		[Fact]
		public void OwnedHandleIsFreedOnceAndBorrowedNever()
		{
			Handle owned = new Handle(new IntPtr(1), true);
			// A second Dispose must not free the handle again, and reading Handle after disposal
			// throws.
			owned.Dispose();
			owned.Dispose();
			Assert.Equal(1, owned.FreeCount);
			Assert.Throws<ObjectDisposedException>(() => owned.Handle);

			// With ownsHandle false the handle is only borrowed, so disposing never frees it.
			Handle borrowed = new Handle(new IntPtr(2), false);
			borrowed.Dispose();
			Assert.Equal(0, borrowed.FreeCount);
		}
	}
}
