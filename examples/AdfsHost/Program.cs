/*
 * Stores the adapter's settings in the registry, or runs one sign-in through the adapter,
 * depending on the first argument. The install path writes the API host, application ID,
 * DPAPI-protected API key and locale toggle under the key that ConfigurationFactory reads. The
 * sign-in path calls BeginAuthentication, writes the page it returns to page.html, takes the
 * request token out of that HTML, and has SignInService answer it. SignInService uses the API key
 * that ConfigurationFactory reads back, so install must have run first. The answer goes to
 * TryEndAuthentication in the same Context, and any claims it returns are printed.
 */
using LoginTC.ADFS;
using Microsoft.IdentityServer.Web.Authentication.External;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AdfsHost {
    /// <summary>
    /// Does AD FS's part, and no more: stores the adapter's settings as its installer does, or runs
    /// one sign-in through the adapter as AD FS does.
    /// </summary>
    class Program {

        /// <summary>
        /// The key that ConfigurationFactory reads.
        /// </summary>
        private const string RegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannomex\LoginTC AD FS Connector";

        /// <summary>
        /// BeginAuthentication and TryEndAuthentication must get the same instance, because
        /// whatever the adapter keeps between the two calls lives in this dictionary.
        /// </summary>
        private class Context : IAuthenticationContext {
            public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Holds the posted fields; only the response token field is ever filled.
        /// </summary>
        private class ProofData : IProofData {
            public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Exit codes are 0 for success, 1 when the adapter refuses the sign-in, and 2 for bad
        /// usage.
        /// </summary>
        static int Main(string[] args) {
            if (args.Length >= 4 && args[0] == "install") {
                Registry.SetValue(RegistryPath, "API Host", args[1]);
                Registry.SetValue(RegistryPath, "Application ID", args[2]);
                // Stored as DPAPI machine-scope bytes, which GetProtectedRegistryValue unprotects.
                // ASCII turns any non-ASCII character of the key into '?'.
                Registry.SetValue(RegistryPath, "Application API Key", ProtectedData.Protect(Encoding.ASCII.GetBytes(args[3]), null, DataProtectionScope.LocalMachine));
                // A missing fifth argument stores 1; int.Parse throws on a value that is not a
                // number.
                Registry.SetValue(RegistryPath, "Locale Toggle Enabled", args.Length > 4 ? int.Parse(args[4]) : 1);
                Console.WriteLine("Settings stored under " + RegistryPath);
                return 0;
            }
            // Reaching here with "install" means fewer than four arguments were given.
            if (args.Length == 0 || args[0] == "install") {
                Console.WriteLine("usage: AdfsHost install API_HOST APPLICATION_ID API_KEY [LOCALE_TOGGLE]\n       AdfsHost USERNAME [LCID]");
                return 2;
            }
            // With no second argument the LCID is 1033, so "AdfsHost alice" renders the English
            // page.
            return signIn(args[0], args.Length > 1 ? int.Parse(args[1]) : 1033);
        }

        private static int signIn(string username, int lcid) {
            LoginTCAuthenticationAdapter adapter = new LoginTCAuthenticationAdapter();
            Console.WriteLine("Admin name: " + adapter.Metadata.AdminName);
            Console.WriteLine("Authentication method: " + adapter.Metadata.AuthenticationMethods[0]);

            Context context = new Context();
            try {
                // The request is null because no HTTP listener is involved; the cast works only if
                // the adapter returns a form page.
                IAdapterPresentationForm page = (IAdapterPresentationForm) adapter.BeginAuthentication(
                    new Claim(ClaimTypes.WindowsAccountName, username), null, context);
                // The pre-render HTML goes in the head and the form HTML in the body, as AD FS
                // lays the page out.
                string html = "<html><head><title>" + page.GetPageTitle(lcid) + "</title>" + page.GetFormPreRenderHtml(lcid) +
                    "</head><body>" + page.GetFormHtml(lcid) + "</body></html>";
                File.WriteAllText("page.html", html);

                // The page hands its request token to the iframe, and posts back what the iframe answers.
                string requestToken = Regex.Match(html, "requestToken: '([^']*)'").Groups[1].Value;
                ProofData proofData = new ProofData();
                // The adapter reads the token back under exactly this property name.
                proofData.Properties.Add("LoginTCResponseToken", new SignInService(ConfigurationFactory.Make().ApiKey).SignIn(requestToken));

                Claim[] claims;
                // A refused token ends in the exception caught below, so the loop runs only after
                // success.
                adapter.TryEndAuthentication(context, proofData, null, out claims);
                foreach (Claim claim in claims) {
                    Console.WriteLine("Claim: " + claim.Type + " = " + claim.Value);
                }
                return 0;
            } catch (ExternalAuthenticationException ex) {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
