/*
 * Carries the ID token from a desktop sign-in, set once at construction and read-only afterwards.
 */
using System.Text.Json;
using System.Web;
using QuickSet;

namespace QuickSet.Auth
{
    internal sealed class DesktopSignInResult
    {
        public DesktopSignInResult(string idToken)
        {
            IdToken = idToken;
        }

        public string IdToken { get; }
    }
}
