using System.Threading.Tasks;

namespace Vuplex.WebView {

    /// <summary>
    /// Manages cookies.
    /// </summary>
    public interface ICookieManager {

        /// <summary>
        /// Deletes cookies. If <paramref name="cookieName"/> is not null,
        /// then only cookies that match the URL and name are deleted.
        /// Note: Cookies with a `null` or empty value are not deleted.
        /// To delete a cookie for a URL, call SetCookie() for that
        /// URL with the cookie name and empty string for its value.
        /// </summary>
        /// <param name="url">The cookie URL.</param>
        /// <param name="cookieName">The cookie name.</param>
        Task<bool> DeleteCookies(string url, string cookieName = null);

        /// <summary>
        /// Gets cookies associated with a given URL.
        /// </summary>
        /// <param name="url">The cookie URL.</param>
        /// <param name="cookieName">Optional cookie name.</param>
        Task<Cookie[]> GetCookies(string url, string cookieName = null);

        /// <summary>
        /// <para>Sets a cookie. Returns `true` if the cookie was set successfully.</para>
        /// <para>Notes:</para>
        /// <para>- the domain is deduced from the URL</para>
        /// <para>- the path defaults to "/"</para>
        /// <para>- non-session cookies expire after 5 years</para>
        /// </summary>
        /// <param name="cookie">The cookie.</param>
        Task<bool> SetCookie(Cookie cookie);
    }
}
