/*
 * Entry point: it enables TLS 1.2 for .NET's ServicePointManager connections, picks up an OAuth
 * completion link from the arguments, and opens the main window.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace DrariTia
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Each argument goes through OAuthCompletion, which returns null unless the argument
            // is a well-formed completion link. The first rebuilt URL is kept, or null when no
            // argument qualifies.
            var oauthCompletion = args.Select(UrlPolicy.OAuthCompletion).FirstOrDefault(url => url != null);
            Application.Run(new MainWindow(args.Contains("--smoke-test"), oauthCompletion));
        }
    }
}
