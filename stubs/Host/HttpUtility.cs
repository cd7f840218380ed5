// Stand-in for the browser plug-in runtime's System.Windows.Browser.HttpUtility, which this
// machine lacks. It holds only what FilesystemClient calls and hands on to the framework.
namespace System.Windows.Browser
{
    /// <summary>
    /// Encodes the form fields that FilesystemClient posts.
    /// </summary>
    public static class HttpUtility
    {
        /// <summary>
        /// URL-encodes a string with the framework's lowercase escapes, so "/a b" gives "%2fa+b".
        /// </summary>
        public static string UrlEncode(string str)
        {
            return System.Web.HttpUtility.UrlEncode(str);
        }
    }
}
