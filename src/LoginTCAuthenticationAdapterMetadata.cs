/*
 * Describes the adapter to AD FS. It gives an admin name, one authentication method (unspecified),
 * English and French as available languages with identical names and descriptions, and the Windows
 * account name as the required identity claim. Each property builds a new array or dictionary on
 * every access.
 */
using Microsoft.IdentityServer.Web.Authentication.External;
using System.Collections.Generic;
using System.Globalization;

namespace LoginTC.ADFS {
    class LoginTCAuthenticationAdapterMetadata : IAuthenticationAdapterMetadata {

        public string AdminName => "LoginTC";

        public string[] AuthenticationMethods => new string[] {
                "http://schemas.microsoft.com/ws/2008/06/identity/authenticationmethod/unspecified"
            };

        /// <summary>
        /// LCIDs come from the neutral cultures "en" and "fr", the two languages the presentation
        /// localizes.
        /// </summary>
        public int[] AvailableLcids
            => new int[] { new CultureInfo("en").LCID, new CultureInfo("fr").LCID };

        public Dictionary<int, string> Descriptions
            => new Dictionary<int, string>() { { new CultureInfo("en").LCID, "LoginTC" }, { new CultureInfo("fr").LCID, "LoginTC" } };

        public Dictionary<int, string> FriendlyNames
            => new Dictionary<int, string>() { { new CultureInfo("en").LCID, "LoginTC" }, { new CultureInfo("fr").LCID, "LoginTC" } };

        public string[] IdentityClaims => new string[] {
                "http://schemas.microsoft.com/ws/2008/06/identity/claims/windowsaccountname"
            };

        public bool RequiresIdentity => true;
    }
}
