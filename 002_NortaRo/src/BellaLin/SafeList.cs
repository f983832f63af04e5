using System;
using System.Collections;
using System.Globalization;

namespace BellaLin
{
	/// <summary>
	/// Builds the look-up table of encoded values that Helper.HtmlParameterEncoder uses.
	/// </summary>
	internal static class SafeList
	{
		/// <summary>
		/// Gives the encoded form of one character value.
		/// </summary>
		internal delegate char[] GenerateSafeValue(int value);

		/// <summary>
		/// Returns entries 0 to length, entry i holding the generator's value for i.
		/// </summary>
		internal static char[][] Generate(int length, GenerateSafeValue generateSafeValue)
		{
			char[][] allCharacters = new char[length + 1][];
			for (int i = 0; i <= length; i++)
			{
				allCharacters[i] = generateSafeValue(i);
			}
			return allCharacters;
		}

		/// <summary>
		/// '%' and two uppercase hex digits, e.g. 32 gives %20.
		/// </summary>
		internal static char[] PercentThenHexValueGenerator(int value)
		{
			return string.Format(CultureInfo.InvariantCulture, "%{0:X2}", value).ToCharArray();
		}

		/// <summary>
		/// Clears the entry of each listed value, so that character is copied through unencoded.
		/// </summary>
		internal static void PunchSafeList(ref char[][] allCharacters, IEnumerable safeList)
		{
			foreach (int value in safeList)
			{
				allCharacters[value] = null;
			}
		}
	}
}
