namespace HealthyPlusCore.Helpers
{
    public static class ArabicNumbers
    {
        /// <summary>
        /// The text with each digit 0-9 written as its Arabic-Indic digit (٠-٩).
        /// </summary>
        public static string ToArabicNumbers(string text)
        {
            return string.Concat(text.Select(c => c >= '0' && c <= '9' ? (char)('٠' + (c - '0')) : c));
        }
    }
}
