/*
 * Formats an amount string to two decimals, returning "0" for blank input.
 */
using System;

namespace SdkWsWrapper.Helpers
{
	public class AmountHelpers
	{
		public static String FixAmount(String amount)
		{
			if (String.IsNullOrWhiteSpace(amount))
			{
				return "0";
			}

			var decimalValue = Decimal.Parse(amount);
			return decimalValue.ToString("0.00");
		}
	}
}
