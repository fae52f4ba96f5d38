/*
 * URL checks for the application. Every predicate starts from an absolute https URI on the default
 * port with no user info, then requires exact host names and, where needed, exact paths. The OAuth
 * helpers accept custom-scheme links and return either a rebuilt URL or null, so callers treat
 * null as rejection. MeetingLink accepts a full meeting URL or a bare meeting code.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Text.RegularExpressions;

namespace DrariTia
{
    internal static class UrlPolicy
    {
        public const string Home = "https://www.pelravo.com/";
        public const string ReleaseEndpoint = "https://www.pelravo.com/api/windows/release";
        public const string RuntimePage = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";

        private static bool Https(string value, out Uri uri)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
        }

        public static bool IsOfficial(string value)
        {
            // Hosts must match exactly: subdomains other than the listed ones fail. Uri normalizes
            // host names to lower case, so letter case in the input does not matter.
            return Https(value, out var uri) &&
                (uri.Host == "www.pelravo.com" || uri.Host == "pelravo.com"
                 || uri.Host == "www.draritia.site" || uri.Host == "draritia.site");
        }
        public static bool IsPayment(string value)
        {
            return Https(value, out var uri) &&
                (uri.Host == "checkout.saspay.me" || uri.Host == "pay.saspay.me");
        }
        public static bool IsMeeting(string value)
        {
            // Creating the Uri here cannot throw, because IsOfficial has already parsed the value.
            return IsOfficial(value) && new Uri(value).AbsolutePath.StartsWith("/room/", StringComparison.Ordinal);
        }

        public static bool IsDownload(string value)
        {
            return IsOfficial(value) || (value != null && value.StartsWith("blob:", StringComparison.Ordinal) && IsOfficial(value.Substring(5)));
        }

        public static bool IsInstaller(string value, string version)
        {
            if (!IsOfficial(value)) return false;
            // Parse checks the version before calling this, so the version only contributes digits
            // and dots. For "2.1.0", the path must end in "-setup-2.1.0-x64.exe" under
            // /downloads/windows/.
            var uri = new Uri(value);
            // Accept only the two installer filenames; never arbitrary files under a download directory.
            return string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
                (uri.AbsolutePath == "/downloads/windows/draritia-setup-" + version + "-x64.exe"
                 || uri.AbsolutePath == "/downloads/windows/pelravo-setup-" + version + "-x64.exe");
        }

        public static string OAuthAuthorize(string value)
        {
            // Host, path and absence of a fragment must all match exactly. The normalized
            // AbsoluteUri is returned rather than the raw input.
            if (!Https(value, out var uri) || uri.Host != "your_project_ref.supabase.co"
                || uri.AbsolutePath != "/auth/v1/authorize" || !string.IsNullOrEmpty(uri.Fragment)) return null;
            if (HttpUtility.ParseQueryString(uri.Query)["provider"] != "google") return null;
            return uri.AbsoluteUri;
        }

        public static string OAuthStart(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "draritia-native"
                || uri.Host != "google") return null;
            // ParseQueryString decodes the url parameter, and the decoded value must pass
            // OAuthAuthorize.
            return OAuthAuthorize(HttpUtility.ParseQueryString(uri.Query)["url"]);
        }

        public static string OAuthCompletion(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "draritia-native"
                || uri.Host != "auth-complete") return null;
            NameValueCollection values = HttpUtility.ParseQueryString(uri.Query);
            var code = values["code"];
            // The code must be 8 to 512 characters of letters, digits, "_" or "-".
            if (code == null || !Regex.IsMatch(code, "^[A-Za-z0-9_-]{8,512}$")) return null;
            var suite = values["suite"] ?? "/application";
            // suite must be a local path: it starts with a single slash, and contains no backslash
            // or line break. A value like "//other.host" would be protocol-relative, so it falls
            // back to "/application".
            if (!suite.StartsWith("/", StringComparison.Ordinal) || suite.StartsWith("//", StringComparison.Ordinal)
                || suite.IndexOfAny(new[] { '\\', '\r', '\n' }) >= 0) suite = "/application";
            // Both values are escaped, so neither can add query parameters or break out of its
            // place in the URL.
            return Home + "auth/confirm?code=" + Uri.EscapeDataString(code) + "&suite=" + Uri.EscapeDataString(suite);
        }

        public static string MeetingLink(string value)
        {
            // A null value becomes an empty string, which matches neither form and yields null.
            value = (value ?? "").Trim();
            if (IsMeeting(value)) return new Uri(value).AbsoluteUri;
            // A bare code is three, four and three lowercase letters joined by hyphens. For
            // example, "abc-defg-hij" becomes the room URL for that code.
            return Regex.IsMatch(value, "^[a-z]{3}-[a-z]{4}-[a-z]{3}$") ? "https://www.pelravo.com/room/" + value : null;
        }
    }
}
