/*
 * Base type for OAuth errors, carrying the protocol "error" code and "error_description" alongside
 * a local message. The static Create factory picks the subclass that matches the error code.
 * Message combines the local text with a JSON rendering of both fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TalviTec.Belvatec.OAuth2 {
    /// <exclude />
    public abstract class OAuth2Exception : Exception {
        private readonly string message;
        public string Error { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// Composes the text from the stored message, not the base message, so it is consistent
        /// whichever constructor ran.
        /// </summary>
        public override string Message {
            get {
                Dictionary<string, string> data = new Dictionary<string, string>() {
                    {"error", Error},
                    {"error_description", Description}
                };

                // For example "Refresh
                // failed\n{"error":"invalid_grant","error_description":null}"; constructors that
                // do not set Error or Description leave them as JSON nulls.
                return string.Format("{0}\n{1}", message, JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// An empty message makes Message start directly with the newline.
        /// </summary>
        protected OAuth2Exception() {
            message = string.Empty;
        }

        protected OAuth2Exception(string message) {
            this.message = message;
        }

        protected OAuth2Exception(string message, Exception original): base(message, original) {
            this.message = message;
        }

        public OAuth2Exception(string error, string description, string message) {
            this.Error = error;
            this.Description = description;
            this.message = message;
        }

        /// <summary>
        /// Matches the error code exactly and case-sensitively; a null error is not matched by any
        /// case and falls to default.
        /// </summary>
        public static OAuth2Exception Create(string error, string description, string message) {
            switch (error) {
            case "invalid_request":
                return new InvalidRequestException(error, description, message);
            case "unauthorized_client":
                return new UnauthorizedClientException(error, description, message);
            case "access_denied":
                return new AccessDeniedException(error, description, message);
            case "unsupported_response_type":
                return new UnsupportedResponseTypeException(error, description, message);
            case "invalid_scope":
                return new InvalidScopeException(error, description, message);
            case "invalid_grant":
                return new InvalidGrantException(error, description, message);
            case "server_error":
                return new ServerErrorException(error, description, message);
            case "temporarily_unavailable":
                return new TemporarilyUnavaliableException(error, description, message);
            case "invalid_client":
                return new InvalidClientException(error, description, message);
            case "unsupported_grant_type":
                return new UnsupportedGrantTypeException(error, description, message);
            // Any unrecognised code, including null, yields UnknownOAuth2Exception with the
            // original values kept.
            default:
                return new UnknownOAuth2Exception(error, description, message);
            }
        }
    }
}
