using System;

namespace SdkWsWrapper.Helpers
{
	public class JsonHelper
	{
		/// <summary>
		/// Strips the quote characters that wrap a serialized array, for example {"a":"[1]"}
		/// becomes {"a":[1]}.
		/// </summary>
		public static string FixJson(string sourceJson)
		{
			string parsedJson = sourceJson;

			// Remove the character just before the first [.
			var indexOfStartingBrace = parsedJson.IndexOf("[");
			// Only the first '[' is handled. Later arrays are left quoted.
			if (indexOfStartingBrace != -1)
				parsedJson = parsedJson.Remove(indexOfStartingBrace - 1, 1);


			// Remove the character just after the ] that closes the first [.
			int depth = 0;
			var indexOfClosingBrace = -1;
			for (int i = Math.Max(indexOfStartingBrace - 1, 0); i < parsedJson.Length && indexOfClosingBrace == -1; i++)
			{
				if (parsedJson[i] == '[')
					depth++;
				else if (parsedJson[i] == ']' && --depth == 0)
					indexOfClosingBrace = i;
			}
			if (indexOfClosingBrace != -1)
				parsedJson = parsedJson.Remove(indexOfClosingBrace + 1, 1);

			return parsedJson;
		}
	}
}
