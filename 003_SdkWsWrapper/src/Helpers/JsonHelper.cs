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


			// Remove the character just after the first ].
			indexOfStartingBrace = parsedJson.IndexOf("]");
			if (indexOfStartingBrace != -1)
				parsedJson = parsedJson.Remove(indexOfStartingBrace + 1, 1);

			return parsedJson;
		}
	}
}
