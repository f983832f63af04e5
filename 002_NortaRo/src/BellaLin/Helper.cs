using System;
using System.Text;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Threading;
using System.Security;
using System.Security.Permissions;
using System.Linq;

namespace BellaLin
{
	public class Helper
	{
		/// <summary>
		/// Returns -1 for a non-hex character. Callers treat any negative result as "not an
		/// escape".
		/// </summary>
		protected static int HexToInt(char h)
		{
			return (h >= '0' && h <= '9') ? h - '0' :
				(h >= 'a' && h <= 'f') ? h - 'a' + 10 :
				(h >= 'A' && h <= 'F') ? h - 'A' + 10 :
				-1;
		}

		public static string UrlDecode(string s)
		{
			int l = s.Length;
			// A buffer of the input length is enough, because decoding never produces more
			// characters or bytes than it reads.
			UrlDecoder helper = new UrlDecoder(l, Encoding.UTF8);

			// go through the string's chars collapsing %XX and
			// appending each char as char, with exception of %XX
			// constructs that are appended as bytes

			for (int i = 0; i < l; i++)
			{
				char ch = s[i];

				if (ch == '+')
				{
					ch = ' ';
				}
				else if (ch == '%' && i < l - 2)
				{
					// %uXXXX needs four more characters and yields a UTF-16 char directly, not
					// bytes.
					if (s[i + 1] == 'u' && i < l - 5)
					{
						// unicode hex sequence
						int a = HexToInt(s[i + 2]);
						int b = HexToInt(s[i + 3]);
						int c = HexToInt(s[i + 4]);
						int d = HexToInt(s[i + 5]);

						if (a >= 0 && b >= 0 && c >= 0 && d >= 0)
						{
							// For example, %u00e9 gives a=0, b=0, c=14, d=9, which is 0x00E9, é.
							ch = (char)((a << 12) | (b << 8) | (c << 4) | d);
							i += 5;
							helper.AddChar(ch);
							continue;
						}
					}
					else
					{
						// 2 digit hex sequence
						int a = HexToInt(s[i + 1]);
						int b = HexToInt(s[i + 2]);

						// If either digit is not hex, the '%' falls through and is kept as a
						// literal character.
						if (a >= 0 && b >= 0)
						{
							i += 2;
							// Bytes are buffered so that a multi-byte UTF-8 sequence decodes as
							// one character. For example, %C3%A9 gives é.
							helper.AddByte((byte)((a << 4) | b));
							continue;
						}
					}
				}

				// ASCII characters go into the byte buffer so they stay in order with pending %XX
				// bytes. A wider character flushes those bytes first through AddChar.
				if ((ch & 0xFF80) == 0)
					helper.AddByte((byte)ch); // 7 bit have to go as bytes because of Unicode
				else
					helper.AddChar(ch);
			}

			return helper.GetString();
		}

		public static string UrlEncode(string input)
		{
			return UrlEncode(input, Encoding.UTF8);
		}

		/// <summary>
		/// Encode a url embedding characters.
		/// </summary>
		/// <param name="input">The string to encode</param>
		/// <param name="inputEncoding">The <see cref="T:Encoding"/></param>
		/// <returns>Encoded url</returns>
		public static string UrlEncode(string input, Encoding inputEncoding)
		{
			// A null encoding falls back to UTF-8.
			if (inputEncoding == null)
				inputEncoding = Encoding.UTF8;
			return Helper.HtmlParameterEncoder.QueryStringParameterEncode(input, inputEncoding);
		}

		protected class UrlDecoder
		{
			private int bufferSize;

			// Accumulate characters in a special array
			private int numChars;
			private char[] charBuffer;

			// Accumulate bytes for decoding into characters in a special array
			private int numBytes;
			private byte[] byteBuffer;

			// Encoding to convert chars to bytes
			private Encoding encoding;

			internal UrlDecoder(int bufferSize, Encoding encoding)
			{
				this.bufferSize = bufferSize;
				this.encoding = encoding;

				charBuffer = new char[bufferSize];
			}

			private void FlushBytes()
			{
				if (numBytes > 0)
				{
					// Decoded characters are appended at numChars. Invalid UTF-8 is replaced by
					// the encoding's fallback character.
					numChars += encoding.GetChars(byteBuffer, 0, numBytes, charBuffer, numChars);
					numBytes = 0;
				}
			}

			internal void AddChar(char ch)
			{
				FlushBytes();
				charBuffer[numChars++] = ch;
			}

			internal void AddByte(byte b)
			{
				// The byte buffer is allocated only once the first byte arrives.
				if (byteBuffer == null)
					byteBuffer = new byte[bufferSize];

				byteBuffer[numBytes++] = b;
			}

			internal string GetString()
			{
				FlushBytes();
				if (numChars > 0)
					return new String(charBuffer, 0, numChars);
				else
					return String.Empty;
			}

		}

		/// <summary>
		/// Provides high speed url parameter encoding.
		/// </summary>
		/// <remarks>Optimized for fast look-up.</remarks>
		internal static class HtmlParameterEncoder
		{

			/// <summary>
			/// Used for locking multi read/single write logic while the safe list is generated.
			/// </summary>
			private static readonly ReaderWriterLockSlim SyncLock = new ReaderWriterLockSlim();

			/// <summary>
			/// Holds the encoded value of each byte; a null entry marks a character that is exempt from encoding.
			/// </summary>
			private static char[][] characterValues;

			/// <summary>
			/// Byte array representing the Html '%20' encoding technique for high speed array join operation.
			/// </summary>
			private static readonly char[] QueryStringSpace = "%20".ToCharArray();

			/// <summary>
			/// Byte array representing the Form (POST) '+' encoding technique for high speed array join operation.
			/// </summary>
			private static readonly char[] FormStringSpace = "+".ToCharArray();

			/// <summary>
			/// Encodes unsafe parameter characters using Url encoding technique.
			/// </summary>
			/// <param name="s">A <see cref="T:String"/> fragment to encode.</param>
			/// <param name="encoding">The target character <see cref="T:encoding"/>.</param>
			/// <returns>A Url encoded <see cref="T:String"/> fragment.</returns>
			internal static string QueryStringParameterEncode(string s, Encoding encoding)
			{
				return FormQueryEncode(s, encoding, Helper.EncodingType.QueryString);
			}

			/// <summary>
			/// Encodes unsafe parameter characters using Hexidecimal encoding technique.
			/// </summary>
			/// <param name="s">A <see cref="T:String"/> fragment to encode.</param>
			/// <param name="encoding">The target character <see cref="T:encoding"/>.</param>
			/// <returns>A HTML (Hexidecimal) encoded <see cref="T:String"/> fragment.</returns>
			internal static string FormStringParameterEncode(string s, Encoding encoding)
			{
				return FormQueryEncode(s, encoding, Helper.EncodingType.HtmlForm);
			}

			/// <summary>
			/// Encodes unsafe parameter characters using Hexidecimal encoding technique.
			/// </summary>
			/// <param name="s">A <see cref="T:String"/> fragment to encode.</param>
			/// <param name="encoding">The target character <see cref="T:encoding"/>.</param>
			/// <param name="encodingType">An <see cref="T:Helper.EncodingType">EncodingType</see> in order to determine whether to use '+' or '%20' encoding method for [space] characters.</param>
			/// <returns>A Url encoded <see cref="T:String"/> fragment.</returns>
			/// <remarks>Optimized for speed.</remarks>
			private static string FormQueryEncode(string s, Encoding encoding, Helper.EncodingType encodingType)
			{
				// Null or empty input is returned unchanged, even if the encoding is null.
				if (string.IsNullOrEmpty(s)) return s;
				if (encoding == null)
				{
					throw new ArgumentNullException("encoding");
				}

				// The lookup table is built on first use.
				if (characterValues == null)
					InitialiseSafeList();

				byte[] bytes = encoding.GetBytes(s.ToCharArray());
				// Each byte expands to at most three characters ("%XX"), so three times the byte
				// count is an upper bound.
				var result = new char[bytes.Length * 3];
				int idx = 0;
				int i = 0;
				for (; i < bytes.Length; i++)
				{
					byte c = bytes[i];

					// space is a special case that gets encoded by convention
					// space can be encoded as '%20' in querystring and as '+' as a form argument
					if (c == 0 || c == 0x20 || c > characterValues.Length
						|| characterValues[c] != null)
					{
						char[] encoded;
						if (c == 0x20)
						{
							switch (encodingType)
							{
								case Helper.EncodingType.QueryString:
									encoded = QueryStringSpace;
									break;
								case Helper.EncodingType.HtmlForm:
									encoded = FormStringSpace;
									break;
								default:
									// An unknown encodingType is detected only when the input
									// contains a space.
									throw new ArgumentOutOfRangeException("encodingType");
							}
						}
						else
						{
							encoded = characterValues[c];
						}
						for (int j = 0; j < encoded.Length; j++)
						{
							result[idx++] = encoded[j];
						}
						continue;
					}

					// A byte with a null table entry is copied through as its own character.
					result[idx++] = (char)c;
				}

				// Prepare the bytes into a string and 
				// don't send what we don't have to down the
				// wire.
				return new string(result, 0, idx);
			}

			/// <summary>
			/// Creates an array for all the valid Url parameter (RFC 3986) characters.
			/// </summary>
			private static void InitialiseSafeList()
			{
				SyncLock.EnterWriteLock();

				try
				{
					// -_~. as stipulated as safe in RFC 3986
					// 0-9 as safe - don't encode
					// A-Z as safe as per RFC 3986 - don't encode
					// a-z as safe as per RFC3986 - don't encode
					characterValues = SafeList.Generate(255, new SafeList.GenerateSafeValue(SafeList.PercentThenHexValueGenerator));
					SafeList.PunchSafeList(ref characterValues, UrlParameterSafeList());
				}
				finally
				{
					SyncLock.ExitWriteLock();
				}
			}

			private static IEnumerable UrlParameterSafeList()
			{
				// Yields 66 values: - . 0-9 A-Z _ a-z ~.
				yield return 0x2d;
				yield return 0x2e;
				for (int i = 0x30; i <= 0x39; i++)
				{
					yield return i;
				}
				for (int i = 0x41; i <= 0x5a; i++)
				{
					yield return i;
				}
				yield return 0x5f;
				for (int i = 0x61; i <= 0x7a; i++)
				{
					yield return i;
				}
				yield return 0x7e;
			}
		}
		internal enum EncodingType
		{
			/// <summary>
			/// Values start at 1, so default(EncodingType) matches neither encoding case.
			/// </summary>
			QueryString = 1,
			HtmlForm = 2,
		}
	}
}
