/*
 * Checks the parsing and address rules the shell's jobs depend on, each test feeding literal
 * inputs to static methods and asserting whether they are accepted or refused. The release tests
 * start from one valid release document and break it one field at a time, so each refusal is set
 * against an input that otherwise parses. The address tests call the UrlPolicy classifiers and
 * translators directly. The last test builds an OfflineView on the shared UI thread through Ui.Run
 * and reads its labels and highlighted tab.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DrariTia;
using Xunit;

namespace PelraVo.Tests
{
    /// <summary>The rules the jobs rest on, one test a rule family.</summary>
    public class RulesTests
    {
        /// <summary>
        /// A release document that parses. Its hash is 64 lowercase characters (4 + 56 zeros + 4),
        /// its size is 2048 bytes, its minimum is 1.1.0, and it lists five published versions in
        /// ascending order, ending with its own versionName. The cases below each swap one
        /// substring of this text, so they depend on these substrings appearing exactly as written.
        /// </summary>
        private static readonly string Release =
            "{\"versionName\":\"1.4.0\",\"url\":\"https://www.pelravo.com/downloads/windows/pelravo-setup-1.4.0-x64.exe\"," +
            "\"sha256\":\"ab12" + new string('0', 56) + "ab12\",\"bytes\":2048," +
            "\"minimumSupportedVersion\":\"1.1.0\",\"publishedVersions\":[\"1.0.0\",\"1.1.0\",\"1.2.0\",\"1.3.0\",\"1.4.0\"]," +
            "\"releaseNotes\":[\"Fenêtres arrondies.\"]}";

        /// <summary>
        /// Each row pairs a valid substring with its broken form. Parse refuses: a two-part
        /// versionName, an installer name for another version, another download host, an uppercase
        /// hash, sizes of 1023 and 52428801, a minimum above the release or not dotted, versions
        /// out of order or duplicated, a list missing 1.4.0, an empty list, seven notes, and a null
        /// note.
        /// </summary>
        [Theory]
        [InlineData("\"versionName\":\"1.4.0\"", "\"versionName\":\"1.4\"")]
        [InlineData("pelravo-setup-1.4.0-x64.exe", "pelravo-setup-1.3.0-x64.exe")]
        [InlineData("https://www.pelravo.com/downloads", "https://cdn.pelravo.com/downloads")]
        [InlineData("\"sha256\":\"ab12", "\"sha256\":\"AB12")]
        [InlineData("\"bytes\":2048", "\"bytes\":1023")]
        [InlineData("\"bytes\":2048", "\"bytes\":52428801")]
        [InlineData("\"minimumSupportedVersion\":\"1.1.0\"", "\"minimumSupportedVersion\":\"1.5.0\"")]
        [InlineData("\"minimumSupportedVersion\":\"1.1.0\"", "\"minimumSupportedVersion\":\"v1\"")]
        [InlineData("[\"1.0.0\",\"1.1.0\"", "[\"1.1.0\",\"1.0.0\"")]
        [InlineData("[\"1.0.0\",\"1.1.0\"", "[\"1.0.0\",\"1.0.0\"")]
        [InlineData(",\"1.4.0\"]", "]")]
        [InlineData("[\"1.0.0\",\"1.1.0\",\"1.2.0\",\"1.3.0\",\"1.4.0\"]", "[]")]
        [InlineData("[\"Fenêtres arrondies.\"]", "[\"1\",\"2\",\"3\",\"4\",\"5\",\"6\",\"7\"]")]
        [InlineData("[\"Fenêtres arrondies.\"]", "[null]")]
        public void ReleaseInfoParse_RefusesEachInvalidField(string valid, string invalid)
        {
            // Parsing the untouched text first shows that the refusal comes from the replaced
            // substring and not from the base document.
            Assert.NotNull(ReleaseInfo.Parse(Release));
            // Replace changes every occurrence, but each valid substring appears only once in
            // Release, so exactly one field changes.
            Assert.Throws<FormatException>(() => ReleaseInfo.Parse(Release.Replace(valid, invalid)));
        }

        [Fact]
        public void ReleaseInfoParse_RefusesOversizedInputAndLongNotes()
        {
            // A single note of 221 characters is refused, so Parse limits the length of each note.
            Assert.Throws<FormatException>(() => ReleaseInfo.Parse(Release.Replace("Fenêtres arrondies.", new string('x', 221))));
            // Trailing whitespace alone keeps JSON valid, so this refusal shows a limit on the raw
            // text size, here exceeded by 16 KiB of spaces.
            Assert.Throws<FormatException>(() => ReleaseInfo.Parse(Release + new string(' ', 16 * 1024)));
            // Null input also surfaces as FormatException rather than a different exception type.
            Assert.Throws<FormatException>(() => ReleaseInfo.Parse(null));
        }

        [Fact]
        public void ReleaseInfo_IsRequiredFourBehindOrBelowTheMinimum()
        {
            var release = ReleaseInfo.Parse(Release);
            // VersionsBehind counts the published versions newer than the installed one. From
            // 1.0.0 that is 1.1.0 through 1.4.0, four; from 1.1.0 it is three, and 1.1.0 equals
            // the minimum, so the update is not required.
            Assert.Equal(4, release.VersionsBehind(new Version(1, 0, 0)));
            Assert.True(release.IsRequired(new Version(1, 0, 0)));
            Assert.Equal(3, release.VersionsBehind(new Version(1, 1, 0)));
            Assert.False(release.IsRequired(new Version(1, 1, 0)));
            // Raising the writable minimum to 1.2.0 makes 1.1.0 required while still only three
            // behind, because it is now below the minimum.
            release.minimumSupportedVersion = "1.2.0";
            Assert.True(release.IsRequired(new Version(1, 1, 0)));
        }

        [Fact]
        public void ReleaseInfoMatches_ComparesTheLowercaseSha256()
        {
            var bytes = Encoding.UTF8.GetBytes("abc");
            // Matches returns true for this digest of "abc" but false for the same digest in
            // uppercase and for "abd", so the comparison is against the lowercase hex form and is
            // case-sensitive.
            const string hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.True(ReleaseInfo.Matches(bytes, hash));
            Assert.False(ReleaseInfo.Matches(bytes, hash.ToUpperInvariant()));
            Assert.False(ReleaseInfo.Matches(Encoding.UTF8.GetBytes("abd"), hash));
        }

        [Fact]
        public void UrlPolicy_ClassifiesAddresses()
        {
            // An official address needs https, the default port, no user info, and one of the
            // listed hosts; a different subdomain of the same domain fails. Payment needs the pay
            // subdomain, meeting needs a /room/ path, and a blob download counts only if its inner
            // origin is official.
            Assert.True(UrlPolicy.IsOfficial("https://www.pelravo.com/application"));
            Assert.True(UrlPolicy.IsOfficial("https://draritia.site/"));
            Assert.False(UrlPolicy.IsOfficial("https://app.pelravo.com/"));
            Assert.False(UrlPolicy.IsOfficial("http://www.pelravo.com/"));
            Assert.False(UrlPolicy.IsOfficial("https://www.pelravo.com:8443/"));
            Assert.False(UrlPolicy.IsOfficial("https://user@www.pelravo.com/"));
            Assert.True(UrlPolicy.IsPayment("https://pay.saspay.me/x"));
            Assert.False(UrlPolicy.IsPayment("https://saspay.me/x"));
            Assert.True(UrlPolicy.IsMeeting("https://pelravo.com/room/abc-defg-hij"));
            Assert.False(UrlPolicy.IsMeeting("https://www.pelravo.com/rooms/abc"));
            Assert.True(UrlPolicy.IsDownload("blob:https://www.pelravo.com/1"));
            Assert.False(UrlPolicy.IsDownload("blob:https://example.org/1"));
            // IsInstaller accepts a setup file name carrying the given version under
            // downloads/windows, even with the other prefix, but refuses a query string and an
            // unrelated file name.
            Assert.True(UrlPolicy.IsInstaller("https://www.pelravo.com/downloads/windows/draritia-setup-1.2.3-x64.exe", "1.2.3"));
            Assert.False(UrlPolicy.IsInstaller("https://www.pelravo.com/downloads/windows/pelravo-setup-1.2.3-x64.exe?x=1", "1.2.3"));
            Assert.False(UrlPolicy.IsInstaller("https://www.pelravo.com/downloads/windows/other.exe", "1.2.3"));
        }

        [Fact]
        public void MeetingLink_AcceptsRoomLinksAndCodesOnly()
        {
            // MeetingLink trims the input and turns a lowercase code into a room URL on the www
            // host. It returns an official room link unchanged, and gives null for an uppercase
            // code, a foreign host or null.
            Assert.Equal("https://www.pelravo.com/room/abc-defg-hij", UrlPolicy.MeetingLink("  abc-defg-hij "));
            Assert.Equal("https://pelravo.com/room/x", UrlPolicy.MeetingLink("https://pelravo.com/room/x"));
            Assert.Null(UrlPolicy.MeetingLink("ABC-DEFG-HIJ"));
            Assert.Null(UrlPolicy.MeetingLink("https://example.org/room/abc-defg-hij"));
            Assert.Null(UrlPolicy.MeetingLink(null));
        }

        [Fact]
        public void OAuthStart_PassesOnlyTheGoogleAuthorizeUrlOfTheProject()
        {
            // Wraps an authorize URL the way the page hands it over: escaped, in the url parameter
            // of the google callback address.
            string Start(string authorize) => UrlPolicy.OAuthStart("draritia-native://google?url=" + Uri.EscapeDataString(authorize));
            const string authorize = "https://your_project_ref.supabase.co/auth/v1/authorize?provider=google&redirect_to=x";
            // Only an authorize URL on that project host, with the /auth/v1/authorize path,
            // provider google and no fragment, passes back unchanged. Any other callback host
            // yields null.
            Assert.Equal(authorize, Start(authorize));
            Assert.Null(Start(authorize.Replace("your_project_ref", "other")));
            Assert.Null(Start(authorize.Replace("/authorize", "/token")));
            Assert.Null(Start(authorize.Replace("google", "github")));
            Assert.Null(Start(authorize + "#fragment"));
            Assert.Null(UrlPolicy.OAuthStart("draritia-native://other?url=" + Uri.EscapeDataString(authorize)));
        }

        [Fact]
        public void OAuthCompletion_ChecksTheCodeAndKeepsTheSuiteLocal()
        {
            // The confirm URL keeps the code and always carries an escaped suite. An unsafe or
            // missing suite falls back to /application rather than failing the whole completion.
            const string confirm = "https://www.pelravo.com/auth/confirm?code=abcd1234&suite=";
            Assert.Equal(confirm + "%2Fprofil", UrlPolicy.OAuthCompletion("draritia-native://auth-complete?code=abcd1234&suite=/profil"));
            Assert.Equal(confirm + "%2Fapplication", UrlPolicy.OAuthCompletion("draritia-native://auth-complete?code=abcd1234"));
            // A suite must be a single leading slash followed by a local path. Protocol-relative,
            // relative, backslash and line-feed forms all fall back.
            foreach (var suite in new[] { "//evil.example", "profil", "/a%5Cb", "/a%0Ab" })
                Assert.Equal(confirm + "%2Fapplication", UrlPolicy.OAuthCompletion("draritia-native://auth-complete?code=abcd1234&suite=" + suite));
            // An escaped query in the suite is decoded once and escaped again, so its ? and & stay
            // inside the suite parameter instead of adding parameters.
            Assert.Equal(confirm + "%2Fa%3Fx%3D1%26y", UrlPolicy.OAuthCompletion("draritia-native://auth-complete?code=abcd1234&suite=%2Fa%3Fx%3D1%26y"));
            // A six-character code or a code that decodes to include & is refused outright, as is
            // another callback host or a plain command-line flag.
            Assert.Null(UrlPolicy.OAuthCompletion("draritia-native://auth-complete?code=abc123"));
            Assert.Null(UrlPolicy.OAuthCompletion("draritia-native://auth-complete?code=abcd1234%26x"));
            Assert.Null(UrlPolicy.OAuthCompletion("draritia-native://other?code=abcd1234"));
            Assert.Null(UrlPolicy.OAuthCompletion("--smoke-test"));
        }

        [Fact]
        public void OfflineViewDisplay_HighlightsTheSectionOfTheAddress()
        {
            // Nothing here awaits, so the body returns a completed task. The ignored callback is
            // the view's action when a tab is clicked.
            Ui.Run(() =>
            {
                using var offline = new OfflineView(_ => { });
                string Shown(string url, bool disconnected = false)
                {
                    offline.Display(url, disconnected);
                    // Find walks the controls depth-first, so labels[0] is the section title and
                    // labels[1] the reason. Exactly one tab may have the highlight color, and its
                    // text must match the title.
                    var labels = Ui.Find<Label>(offline).Select(label => label.Text).ToArray();
                    var selected = Ui.Find<Button>(offline).Where(tab => tab.BackColor.ToArgb() == Color.FromArgb(233, 236, 252).ToArgb()).Single();
                    Assert.Equal(labels[0], selected.Text);
                    return labels[0] + " | " + labels[1];
                }
                // Room and reunion paths map to the meetings section, contact to help, and the
                // root or unknown paths to home. The second argument chooses between the
                // no-Internet and service-unreachable reasons.
                Assert.Equal("Mes réunions | Connexion à PelraVo indisponible", Shown("https://www.pelravo.com/room/abc-defg-hij"));
                Assert.Equal("Mes réunions | Connexion à PelraVo indisponible", Shown("https://www.pelravo.com/reunion/abc"));
                Assert.Equal("Aide et service client | Pas de connexion Internet", Shown("https://www.pelravo.com/contact", true));
                Assert.Equal("Accueil | Connexion à PelraVo indisponible", Shown("https://www.pelravo.com/"));
                Assert.Equal("Accueil | Connexion à PelraVo indisponible", Shown("https://www.pelravo.com/inconnu/page"));
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }
    }
}
