using System;
using System.IO;

/// <summary>
/// Decodes the legacy API's hidden strings and constants. This build holds no decoder, so every
/// use fails plainly.
/// </summary>
internal static class StreamDecoder
{
	public static Stream Decode(Stream stream)
	{
		throw new NotSupportedException("The legacy API's strings and constants are hidden: this build holds no string table.");
	}
}
