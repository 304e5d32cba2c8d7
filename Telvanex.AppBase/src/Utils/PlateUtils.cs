namespace Telvanex.Base.Utils
{
	public static class PlateUtils
	{
		/// <summary>
		/// Names a 1-based row or column the way spreadsheet columns are named: 1 is "A", 26 is
		/// "Z", 27 is "AA".
		/// </summary>
		public static string GetNameFromNumber(int number)
		{
			string name = string.Empty;
			while (number > 0)
			{
				number--;
				name = (char)('A' + number % 26) + name;
				number /= 26;
			}
			return name;
		}
	}
}
