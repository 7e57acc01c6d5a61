using System;

namespace dorlato.TwofishLib
{
	#region enumerations
	/// <summary>
	/// Cipher mode for combining data blocks
	/// </summary>
	public enum CipherMode
	{
		/// <summary>
		/// Cipher block chaining
		/// </summary>
		CBC = 1,

		/// <summary>
		/// Electronic codebook
		/// </summary>
		ECB = 2,

		/// <summary>
		/// Output feedback
		/// </summary>
		OFB = 3,

		/// <summary>
		/// Cipher feedback
		/// </summary>
		CFB = 4,

		/// <summary>
		/// Ciphertext stealing
		/// </summary>
		CTS = 5
	}

	/// <summary>
	/// Choice of padding mode
	/// </summary>
	public enum PaddingMode
	{
		/// <summary>
		/// No padding
		/// </summary>
		None = 1,

		/// <summary>
		/// Public Key Cryptography Standard #7
		/// </summary>
		PKCS7 = 2,

		/// <summary>
		/// Filling with zeroes at end of block
		/// </summary>
		Zeros = 3
	};
	#endregion

	/// <summary>
	/// Interface for cryptographic transforms
	/// </summary>
	public interface ICryptoTransform : IDisposable
	{
	    /// <summary>
		/// Gets whether this ICryptoTransform can be re-used
		/// </summary>
		bool CanReuseTransform
		{
			// When true, the same instance may be used for further data after TransformFinalBlock.
			get;
		}

	    /// <summary>
		/// Gets whether this instance can transform multiple blocks
		/// </summary>
		bool CanTransformMultipleBlocks
		{
			// When false, callers must pass exactly one block per TransformBlock call.
			get;
		}

	    /// <summary>
		/// Gets the size of the input data blocks in bytes
		/// </summary>
		int InputBlockSize
		{
			// Block size in bytes that TransformBlock input counts are expected to be multiples
			// of.
			get;
		}

	    /// <summary>
		/// Gets the size of the output data blocks in bytes
		/// </summary>
		int OutputBlockSize
		{
			// Size in bytes of each block written to the output buffer.
			get;
		}

	    /// <summary>
		/// Transforms the specified region of the input byte array and copies the resulting transform to the specified region of the output byte array.
		/// </summary>
		/// <param name="inputBuffer">The input for which to compute the transform.</param>
		/// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
		/// <param name="inputCount">The number of bytes in the byte array to use as data.</param>
		/// <param name="outputBuffer">The output to which to write the transform.</param>
		/// <param name="outputOffset">The offset into the output byte array from which to begin writing data.</param>
		/// <returns>The number of bytes written.</returns>
		int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

	    /// <summary>
		/// Transforms the specified region of the specified byte array.
		/// </summary>
		/// <param name="inputBuffer">The input for which to compute the transform.</param>
		/// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
		/// <param name="inputCount">The number of bytes in the byte array to use as data.</param>
		/// <returns>The computed transform.</returns>
		byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount);

	}
}
