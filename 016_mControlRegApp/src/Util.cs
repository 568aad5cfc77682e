/*
 * Tests whether a string is null or empty, used for registration file names.
 */
namespace mControlRegApp
{
    class Util
    {
        public static bool IsBlankStr(string str)
        {
            return (str == null || str.Length == 0);
        }
    }
}
