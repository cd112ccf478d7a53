using System;
using System.Text;

namespace Elrolix.Common.Primitive.Logging
{
	public static class LoggingUtilities
	{
		/// <summary>
		/// Replaces the elements in any JSON arrays in the jsonString that are more than longArrayStringLength characters long
		/// so that only itemCountToKeepInArrays elements remain in each JSON array. The elements that need to be removed are
		/// replaced with a string that says how many additional items have been removed.
		/// </summary>
		/// <param name="jsonString"></param>
		/// <param name="longJsonStringLength">The minimum number of characters a string must have before the process of truncating arrays in the string is worth it</param>
		/// <param name="longArrayStringLength">The minimum length a JSON array must have before it gets truncated</param>
		/// <param name="itemCountToKeepInArrays">The duplicative items to keep in JSON arrays</param>
		/// <returns></returns>
		public static string TruncateArraysInJsonString(string jsonString, long longJsonStringLength = 400, int longArrayStringLength = 70, int itemCountToKeepInArrays = 5)
		{
			// Inputs no longer than longJsonStringLength are returned unchanged without scanning.
			if (jsonString.Length > longJsonStringLength)
			{
				StringBuilder jsonStringBuilder = new(jsonString.Length);
				int progressionIndex = 0; // This will hold the index up to which jsonString has been copied to the jsonStringBuilder so far
				int nextIndexToCheck = 0; // This will hold the index in jsonString from which to check for the next JSON array to truncate

				// TruncateNextArray returns -1 once no further '[' exists, which ends the loop.
				while (nextIndexToCheck >= 0)
				{
					nextIndexToCheck = TruncateNextArray(jsonString, jsonStringBuilder, nextIndexToCheck, longArrayStringLength,
						itemCountToKeepInArrays, ref progressionIndex);
				}

				// Copies whatever follows the last truncated array; untouched arrays are copied
				// here too.
				if (progressionIndex < jsonString.Length)
				{
					jsonStringBuilder.Append(jsonString.Substring(progressionIndex, jsonString.Length - progressionIndex));
				}

				return jsonStringBuilder.ToString();
			}

			return jsonString;
		}

		private static int TruncateNextArray(string jsonString, StringBuilder stringBuilder,
			int indexToCheckForNextArray, int longArrayStringLength, int itemCountToKeepInArrays,
			ref int progressionIndex)
		{
			// Brackets are found by plain character search, so a '[' or ']' inside a string value,
			// or a nested array, is treated as an array boundary.
			int indexOfOpeningBracket = jsonString.IndexOf('[', indexToCheckForNextArray); // This should be the index of the start of a JSON array
			if (indexOfOpeningBracket >= 0)
			{
				int indexOfClosingBracket = jsonString.IndexOf(']', indexOfOpeningBracket); // This should be the index of the end of a JSON array
				// Length is measured in characters between brackets, not in items; with the
				// default 70 a short array is kept whole.
				if (indexOfClosingBracket - indexOfOpeningBracket > longArrayStringLength) // Check the length of the array
				{
					int numberOfItems = GetNumberOfItemsInArray(jsonString, indexOfOpeningBracket, indexOfClosingBracket, itemCountToKeepInArrays, out int indexOfCommaToKeep);

					if (numberOfItems > itemCountToKeepInArrays) // If there is only itemCountToKeepInArrays or less in the array, then we just leave it intact
					{
						// Copies up to and including the comma after the kept items, then closes
						// with a count. Example: 8 items, keep 5 gives "[a,b,c,d,e,+3 more]".
						stringBuilder.Append(jsonString.Substring(progressionIndex, (indexOfCommaToKeep + 1) - progressionIndex));
						stringBuilder.Append($"+{numberOfItems - itemCountToKeepInArrays} more]"); // Insert the message that says how many items we have cut from the array
						
						progressionIndex = indexOfClosingBracket + 1; // Update our progressionIndex to keep track which part of the string has been copied already
					}
				}

				// Scanning resumes at the closing bracket whether or not the array was truncated.
				return indexOfClosingBracket;
			}

			return -1;
		}

		private static int GetNumberOfItemsInArray(string jsonString, int indexOfOpeningBracket, int indexOfClosingBracket, int itemCountToKeepInArrays, out int indexOfCommaToKeep)
		{
			int itemCount = 0;
			int indexOfComma = indexOfOpeningBracket;
			indexOfCommaToKeep = 0;

			// Find the first itemCountToKeepInArrays number of commas:
			// this marks the index of comma we will keep, all of the others up to the closing bracket we will remove
			do
			{
				// Counts commas, so item count is commas plus one; commas inside string values are
				// counted as separators.
				indexOfComma = jsonString.IndexOf(',', indexOfComma + 1);
				itemCount++;

				// Records the comma ending the last kept item.
				if (itemCount == itemCountToKeepInArrays)
				{
					indexOfCommaToKeep = indexOfComma;
				}
			}
			while (indexOfComma >= 0 && indexOfComma < indexOfClosingBracket);

			return itemCount;
		}
	}
}
