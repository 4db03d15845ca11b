using System;

namespace Neurotec.Biometrics
{
	/// <summary>
	/// Outcome of turning a fingerprint scan into a template. The gap before 100 separates quality
	/// failures from acquisition and cancel results, so stored numbers must not be renumbered.
	/// </summary>
	[Serializable]
	public enum NffvStatus
	{
		/// <summary>
		/// No detailed status available.
		/// </summary>
		None = 0,

		/// <summary>
		/// The scanned image successfully converted to a template.
		/// </summary>
		TemplateCreated = 1,

		/// <summary>
		/// <para>The operation did not succeed because the occured an error while acquiring an image from a
		/// fingerprint scanner.</para>
		/// </summary>
		NoScanner = 2,

		/// <summary>
		/// <para>The operation did not succeed mainly because a fingerprint scanner timed out while waiting for a
		/// finger to be placed on it to acquire a new image.</para>
		/// </summary>
		ScannerTimeout = 3,

		/// <summary>
		/// <para>The operation was canceled by the user.</para>
		/// </summary>
		UserCanceled = 4,

		/// <summary>
		/// <para>The operation did not succeed because the acquired image did not meet the defined minimal quality
		/// threshold</para>
		/// </summary>
		QualityCheckFailed = 100,
	}
}
