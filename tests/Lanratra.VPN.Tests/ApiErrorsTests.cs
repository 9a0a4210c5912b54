/*
 * Checks how ApiErrors reads error responses and which user messages it builds from them. Parse
 * finds a code or a message in several JSON shapes. The message builders turn codes, HTTP statuses
 * and phrases in the text into fixed sentences, and for registration they also name the form field
 * at fault. ExtractSession reads session tokens from a nested data object and from the root. Every
 * case passes a raw status and body straight to Parse, so no server is involved.
 */
using Lanratra.VPN.Services;
using Xunit;

namespace Lanratra.VPN.Tests
{
    public class ApiErrorsTests
    {
        [Fact]
        public void Parse_ReadsNestedCode_AndTurnsASentenceCodeIntoTheMessage()
        {
            // Here the code sits inside an error object. The login message comes from that code,
            // not from the body's own text.
            ApiError nested = ApiErrors.Parse(401, "{\"error\":{\"code\":\"INVALID_CREDENTIALS\",\"message\":\"bad\"}}");
            Assert.Equal("INVALID_CREDENTIALS", nested.Code);
            Assert.Equal("Invalid email or password.", ApiErrors.LoginMessage(nested));

            // When error is a plain string, there is no code and the string becomes the message,
            // so a sentence is not taken for a code.
            ApiError sentence = ApiErrors.Parse(409, "{\"error\":\"Email already in use\"}");
            Assert.Null(sentence.Code);
            Assert.Equal("Email already in use", sentence.Message);
        }

        [Fact]
        public void RegistrationMessage_NamesTheFieldAtFault()
        {
            // The out parameter names the field to mark. These first three cases reach it through
            // a code under "code", a code under "error" and a phrase under "message".
            Assert.Equal("This email is already registered. Try signing in instead, or use a different email.",
                ApiErrors.RegistrationMessage(ApiErrors.Parse(400, "{\"code\":\"EMAIL_EXISTS\"}"), out var field));
            Assert.Equal("email", field);
            ApiErrors.RegistrationMessage(ApiErrors.Parse(400, "{\"error\":\"USERNAME_TAKEN\"}"), out field);
            Assert.Equal("username", field);
            // "Already exists" naming a username is the username field, not the email.
            ApiErrors.RegistrationMessage(ApiErrors.Parse(409, "{\"message\":\"Username already exists\"}"), out field);
            Assert.Equal("username", field);
            // Without a message the status decides; a 409 is the email.
            Assert.Equal("Email already exists", ApiErrors.RegistrationMessage(ApiErrors.Parse(409, ""), out field));
            Assert.Equal("email", field);
            // Any other server message is shown as it is, with no field.
            Assert.Equal("Password too weak", ApiErrors.RegistrationMessage(ApiErrors.Parse(400, "{\"message\":\"Password too weak\"}"), out field));
            Assert.Null(field);
        }

        [Fact]
        public void OtpMessage_AndUnverifiedAccount_ReadCodesThenStatusThenPhrases()
        {
            Assert.Equal("Verification code has expired. Please request a new one.", ApiErrors.OtpMessage(ApiErrors.Parse(400, "{\"errorCode\":\"otp_expired\"}")));
            Assert.Equal("Too many attempts. Please wait before trying again.", ApiErrors.OtpMessage(ApiErrors.Parse(429, "")));
            // A 500 whose body is 201 characters of non-JSON text matches no code or phrase, so it
            // falls back to the generic invalid-code sentence.
            Assert.Equal("Invalid verification code. Please try again.", ApiErrors.OtpMessage(ApiErrors.Parse(500, new string('x', 201))));

            // An unverified account is recognised either by its code or by a sentence asking to
            // verify the email. A 401 credentials error is not one.
            Assert.True(ApiErrors.IsUnverifiedAccount(ApiErrors.Parse(403, "{\"error\":\"USER_NOT_VERIFIED\"}")));
            Assert.True(ApiErrors.IsUnverifiedAccount(ApiErrors.Parse(403, "{\"error\":\"Please verify your email first\"}")));
            Assert.False(ApiErrors.IsUnverifiedAccount(ApiErrors.Parse(401, "{\"error\":\"INVALID_CREDENTIALS\"}")));
        }

        [Fact]
        public void ExtractSession_ReadsDataThenRoot()
        {
            // The token, expiry and user id come from the data object, while refreshToken is found
            // at the root, so both levels are read. The JSON number 3600 comes back as the string
            // "3600".
            SessionPayload nested = ApiErrors.ExtractSession("{\"data\":{\"token\":\"t\",\"expiresIn\":3600,\"userId\":\"u\"},\"refreshToken\":\"r\"}");
            Assert.Equal(("t", "r", "3600", "u"), (nested.AccessToken, nested.RefreshToken, nested.ExpiresIn, nested.UserId));
            // Text that is not JSON gives a payload with no token rather than an exception.
            Assert.False(ApiErrors.ExtractSession("not json").HasToken);
        }
    }
}
