/*
 * Checks that OAuth2Exception.Create picks an exception subclass from an OAuth2 error code and
 * keeps the code, description and message.
 */
using System;
using Xunit;

namespace TalviTec.Belvatec.OAuth2.Tests {
    public class OAuth2ExceptionTests {
        /// <summary>
        /// Each row pairs an error code with its expected type; the last row shows that an
        /// unrecognised code yields UnknownOAuth2Exception.
        /// </summary>
        [Theory]
        [InlineData("invalid_request", typeof(InvalidRequestException))]
        [InlineData("unauthorized_client", typeof(UnauthorizedClientException))]
        [InlineData("access_denied", typeof(AccessDeniedException))]
        [InlineData("unsupported_response_type", typeof(UnsupportedResponseTypeException))]
        [InlineData("invalid_scope", typeof(InvalidScopeException))]
        [InlineData("invalid_grant", typeof(InvalidGrantException))]
        [InlineData("server_error", typeof(ServerErrorException))]
        [InlineData("temporarily_unavailable", typeof(TemporarilyUnavaliableException))]
        [InlineData("invalid_client", typeof(InvalidClientException))]
        [InlineData("unsupported_grant_type", typeof(UnsupportedGrantTypeException))]
        [InlineData("no_such_error", typeof(UnknownOAuth2Exception))]
        public void CreateMapsEachErrorCodeToItsClass(string error, Type expected) {
            OAuth2Exception e = OAuth2Exception.Create(error, "the description", "the message");

            Assert.IsType(expected, e);
            Assert.Equal(error, e.Error);
            Assert.Equal("the description", e.Description);
            // Message is the given message, a newline, then a JSON object; for "invalid_scope" the
            // JSON is {"error":"invalid_scope","error_description":"the description"}.
            Assert.Equal("the message\n{\"error\":\"" + error + "\",\"error_description\":\"the description\"}", e.Message);
        }
    }
}
