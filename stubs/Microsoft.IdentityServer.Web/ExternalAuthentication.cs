// Stand-in for AD FS's external authentication interfaces (assembly Microsoft.IdentityServer.Web).
// AD FS is not rebuilt: these are only the members that the adapter and the example use.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;

namespace Microsoft.IdentityServer.Web.Authentication.External {
    /// <summary>
    /// The plug-in that AD FS creates and calls for a second factor.
    /// </summary>
    public interface IAuthenticationAdapter {
        IAuthenticationAdapterMetadata Metadata { get; }
        IAdapterPresentation BeginAuthentication(Claim identityClaim, HttpListenerRequest request, IAuthenticationContext context);
        bool IsAvailableForUser(Claim identityClaim, IAuthenticationContext context);
        void OnAuthenticationPipelineLoad(IAuthenticationMethodConfigData configData);
        void OnAuthenticationPipelineUnload();
        IAdapterPresentation OnError(HttpListenerRequest request, ExternalAuthenticationException ex);
        IAdapterPresentation TryEndAuthentication(IAuthenticationContext context, IProofData proofData, HttpListenerRequest request, out Claim[] claims);
    }

    /// <summary>
    /// What AD FS reads when the adapter is registered.
    /// </summary>
    public interface IAuthenticationAdapterMetadata {
        string AdminName { get; }
        string[] AuthenticationMethods { get; }
        int[] AvailableLcids { get; }
        Dictionary<int, string> Descriptions { get; }
        Dictionary<int, string> FriendlyNames { get; }
        string[] IdentityClaims { get; }
        bool RequiresIdentity { get; }
    }

    public interface IAdapterPresentation {
        string GetPageTitle(int lcid);
    }

    /// <summary>
    /// A page that AD FS serves: the pre-render HTML goes in the head, the form HTML in the body.
    /// </summary>
    public interface IAdapterPresentationForm : IAdapterPresentation {
        string GetFormHtml(int lcid);
        string GetFormPreRenderHtml(int lcid);
    }

    /// <summary>
    /// Per-sign-in data that AD FS keeps between BeginAuthentication and TryEndAuthentication.
    /// </summary>
    public interface IAuthenticationContext {
        Dictionary<string, object> Data { get; }
    }

    /// <summary>
    /// The fields that the page posted back.
    /// </summary>
    public interface IProofData {
        Dictionary<string, object> Properties { get; }
    }

    public interface IAuthenticationMethodConfigData {
    }

    public class ExternalAuthenticationException : Exception {
        public ExternalAuthenticationException(string message, IAuthenticationContext context)
            : base(message) {
        }

        public ExternalAuthenticationException(string message, Exception innerException, IAuthenticationContext context)
            : base(message, innerException) {
        }
    }
}
