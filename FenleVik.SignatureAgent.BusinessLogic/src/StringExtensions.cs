namespace FenleVik.SignatureAgent.BusinessLogic
{
	/// <summary>
	/// Provides some string extension code workalikes that are missing in .NET 2.0.
	/// </summary>
    public static class StringExtensions
    {
		/// <summary>
		/// Determines whether the specified string is null or entirely whitespace.
		/// </summary>
		/// <param name="theString">The string.</param>
		/// <returns>
		/// 	<c>true</c> if the specified string is null or entirely whitespace; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsNullOrWhiteSpace(string theString)
		{
			return theString == null || theString.Trim().Length == 0;
		}
	}
}
