/*
 * Runs a browser sign-in that comes back through a local HTTP listener. SignInWithBrowserAsync
 * reserves a free loopback port and listens there. It then opens the sign-in page through
 * SystemBrowser.Open with that return address and a random state value. It answers each request
 * that arrives until one carries the matching state and a non-blank id_token. The wait is bounded:
 * once the given span passes, the listener is stopped and the pending wait ends in a
 * TimeoutException.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuickSet.Auth
{
    /// <summary>Opens an address in the user's default browser ($BROWSER names another program to use).</summary>
    internal static class SystemBrowser
    {
        /// <summary>
        /// With no BROWSER variable the URL goes to the shell, which picks the default handler.
        /// Otherwise the named program is started directly with the URL as its single argument, so
        /// no shell quoting applies. Disposing the Process only releases the handle, not the
        /// started program.
        /// </summary>
        public static void Open(string url)
        {
            string browser = Environment.GetEnvironmentVariable("BROWSER");
            var start = string.IsNullOrWhiteSpace(browser)
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(browser) { ArgumentList = { url }, UseShellExecute = false };
            using Process process = Process.Start(start);
        }
    }

    /// <summary>
    /// Desktop sign-in: the QuickSet sign-in page opens in the system browser with a loopback return address on
    /// 127.0.0.1; the page sends the browser back there with the account's ID token.
    /// </summary>
    internal static class QuickSetFirebaseAuth
    {
        // QUICKSET_SIGNIN_URL points the sign-in at another address (tries use this machine).
        private static string SignInAddress =>
            Environment.GetEnvironmentVariable("QUICKSET_SIGNIN_URL") is { Length: > 0 } address
                ? address
                : "https://quickset.example/desktop-signin";

        public static async Task<DesktopSignInResult> SignInWithBrowserAsync(TimeSpan wait)
        {
            // Binding to port 0 lets the OS pick a free loopback port; the probe is stopped right
            // away so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string returnAddress = $"http://127.0.0.1:{port}/";
            // Sixteen random bytes become 32 hex characters. The returning request must bring this
            // value back unchanged, which ties the answer to this sign-in.
            string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            using var listener = new HttpListener();
            listener.Prefixes.Add(returnAddress);
            listener.Start();

            SystemBrowser.Open($"{SignInAddress}?redirect_uri={Uri.EscapeDataString(returnAddress)}&state={state}");
            Logger.Log("Desktop sign-in opened in the browser.");

            // When the span passes, stopping the listener makes the pending GetContextAsync throw;
            // the filter below turns only that case into a TimeoutException, and any other failure
            // propagates.
            using var timeout = new CancellationTokenSource(wait);
            using CancellationTokenRegistration stop = timeout.Token.Register(listener.Stop);
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    throw new TimeoutException("The sign-in was not completed in time.");
                }

                string token = context.Request.QueryString["id_token"];
                // A request with the wrong state or no token gets a 400 page and the loop keeps
                // waiting, so a stray hit on the port does not end the sign-in.
                bool accepted = context.Request.QueryString["state"] == state && !string.IsNullOrWhiteSpace(token);
                byte[] page = Encoding.UTF8.GetBytes(accepted
                    ? "<html><body>You are signed in to QuickSet. You can return to Rhino.</body></html>"
                    : "<html><body>This sign-in link is not valid.</body></html>");
                context.Response.StatusCode = accepted ? 200 : 400;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(page, 0, page.Length).ConfigureAwait(false);
                context.Response.Close();

                if (accepted)
                    return new DesktopSignInResult(token);
            }
        }
    }
}
