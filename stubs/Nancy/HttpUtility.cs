// Stand-in for Nancy's Nancy.Helpers.HttpUtility: hands on to System.Net.WebUtility.
namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlDecode(string value) => System.Net.WebUtility.UrlDecode(value);
    }
}
