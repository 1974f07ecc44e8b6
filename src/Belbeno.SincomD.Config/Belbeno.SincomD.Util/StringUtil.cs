/*
 * Returns text without its first character; an empty string throws.
 */
namespace Belbeno.SincomD.Util
{
    public static class StringUtil
    {
        public static string RemoveFirstChar(string text)
        {
            return text.Substring(1);
        }
    }
}
