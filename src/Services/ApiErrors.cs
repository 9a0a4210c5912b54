/*
 * Turns API error responses into an ApiError and then into user-facing text for each screen. Parse
 * accepts several body shapes: a string or object "error", a top-level "code" or "errorCode", or
 * plain text. The message helpers check a known code, then a 429 status, then the server's own
 * message, then a fixed fallback. ExtractSession reads tokens and user identity from a login-style
 * response the same tolerant way, with or without a "data" envelope. The helpers accept a null
 * error or a blank body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// StatusCode is the HTTP status, 0 when there was no response. Code is a short machine code
    /// when one was found, Message the server's text, and RawBody the body as received, set to an
    /// empty string rather than null by Parse.
    /// </summary>
    public sealed class ApiError
    {
        public int StatusCode { get; set; }

        public string Code { get; set; }

        public string Message { get; set; }

        public string RawBody { get; set; }

        public bool HasCode => !string.IsNullOrEmpty(Code);

        /// <summary>
        /// Case-insensitive match of Code against any of the given codes. It is false whenever Code
        /// is empty, so callers need not check HasCode first.
        /// </summary>
        public bool Is(params string[] codes)
        {
            if (!HasCode) return false;
            foreach (var candidate in codes)
                if (string.Equals(Code, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Holds the values found by ExtractSession. Any of them may be null, and ExpiresIn holds
    /// whatever the server sent, as text.
    /// </summary>
    public sealed class SessionPayload
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string ExpiresIn { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }

        public bool HasToken => !string.IsNullOrEmpty(AccessToken);
    }

    public static class ApiErrors
    {
        /// <summary>
        /// Lookups are case-insensitive, so a server code like "invalid_otp" still maps.
        /// </summary>
        private static readonly Dictionary<string, string> OtpMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "INVALID_OTP", "Invalid or expired verification code. Please check the code and try again." },
            { "VALIDATION_ERROR", "Invalid verification code format. Please enter a 6-digit code." },
            { "MISSING_EMAIL", "Email address is required" },
            { "MISSING_OTP", "Please enter the verification code" },
            { "INVALID_OTP_FORMAT", "Please enter a valid 6-digit code" },
            { "INVALID_OTP_CODE", "Incorrect verification code. Please try again." },
            { "OTP_ATTEMPTS_EXCEEDED", "Too many incorrect attempts. That code is no longer valid - use Resend to get a new one." },
            { "OTP_EXPIRED", "Verification code has expired. Please request a new one." },
            { "OTP_NOT_FOUND", "No verification code found. Please request a new one." },
            { "USER_NOT_FOUND", "User account not found. Please sign up again." },
            { "EMAIL_ALREADY_VERIFIED", "Email is already verified. You can login now." },
            { "RATE_LIMIT_EXCEEDED", "Too many attempts. Please wait before trying again." }
        };

        private static readonly Dictionary<string, string> LoginMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "INVALID_CREDENTIALS", "Invalid email or password." },
            { "USER_NOT_FOUND", "No account was found for this email address." },
            { "ACCOUNT_LOCKED", "This account is temporarily locked. Please try again later or reset your password." },
            { "ACCOUNT_DISABLED", "This account has been disabled. Please contact support." },
            { "RATE_LIMIT_EXCEEDED", "Too many login attempts. Please wait a moment and try again." },
            { "VALIDATION_ERROR", "Please enter a valid email address and password." }
        };

        /// <summary>
        /// Reads the body itself. A failed read is ignored and parsing continues with an empty
        /// body, and a null response yields status 0.
        /// </summary>
        public static async Task<ApiError> ParseAsync(HttpResponseMessage response)
        {
            string raw = string.Empty;
            try
            {
                if (response?.Content != null)
                    raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch { }

            return Parse((int)(response?.StatusCode ?? 0), raw);
        }

        /// <summary>
        /// Fills Message and Code from the first place each is found. Example:
        /// {"error":{"code":"OTP_EXPIRED"},"message":"Expired"} gives Code OTP_EXPIRED and Message
        /// Expired. A body that is not a JSON object, such as plain text or an array, lands in the
        /// catch.
        /// </summary>
        public static ApiError Parse(int statusCode, string body)
        {
            var error = new ApiError { StatusCode = statusCode, RawBody = body ?? string.Empty };
            if (string.IsNullOrWhiteSpace(body))
                return error;

            try
            {
                var root = JObject.Parse(body);

                error.Message = root.Value<string>("message");

                var errorNode = root["error"];
                if (errorNode != null)
                {
                    if (errorNode.Type == JTokenType.String)
                    {
                        error.Code = errorNode.Value<string>();
                    }
                    else if (errorNode.Type == JTokenType.Object)
                    {
                        error.Code = errorNode.Value<string>("code") ?? errorNode.Value<string>("error");
                        error.Message = error.Message ?? errorNode.Value<string>("message");
                    }
                }

                error.Code = error.Code ?? root.Value<string>("code") ?? root.Value<string>("errorCode");

                // A code with a space or over 40 characters is treated as text. So {"error":"Email
                // already in use"} ends with Code null and Message "Email already in use", unless
                // a top-level message was already set.
                if (!string.IsNullOrEmpty(error.Code) && (error.Code.Contains(" ") || error.Code.Length > 40))
                {
                    error.Message = error.Message ?? error.Code;
                    error.Code = null;
                }
            }
            catch
            {
                // Non-JSON bodies of up to 200 characters become the message; longer ones leave
                // Message as it was.
                if (body.Length <= 200)
                    error.Message = body.Trim();
            }

            return error;
        }

        /// <summary>
        /// A mapped code wins over the 429 check, which wins over the server message, so a 429 with
        /// code OTP_EXPIRED shows the expiry text.
        /// </summary>
        public static string OtpMessage(ApiError error)
        {
            if (error != null && error.HasCode && OtpMessages.TryGetValue(error.Code, out var mapped))
                return mapped;

            if (error != null && error.StatusCode == 429)
                return OtpMessages["RATE_LIMIT_EXCEEDED"];

            return string.IsNullOrWhiteSpace(error?.Message)
                ? "Invalid verification code. Please try again."
                : error.Message;
        }

        /// <summary>
        /// Same order as OtpMessage, using the login table. With nothing usable, it falls back to
        /// the invalid-credentials text.
        /// </summary>
        public static string LoginMessage(ApiError error)
        {
            if (error != null && error.HasCode && LoginMessages.TryGetValue(error.Code, out var mapped))
                return mapped;

            if (error != null && error.StatusCode == 429)
                return LoginMessages["RATE_LIMIT_EXCEEDED"];

            return string.IsNullOrWhiteSpace(error?.Message)
                ? "Invalid email or password."
                : error.Message;
        }

        /// <summary>
        /// True for one of the listed codes, or else when the lowercased message contains any
        /// listed phrase. For example, "Please verify your email first" matches on "verify your
        /// email".
        /// </summary>
        public static bool IsUnverifiedAccount(ApiError error)
        {
            if (error == null) return false;
            if (error.Is("EMAIL_NOT_VERIFIED", "ACCOUNT_NOT_VERIFIED", "USER_NOT_VERIFIED"))
                return true;

            var message = (error.Message ?? string.Empty).ToLowerInvariant();
            return message.Contains("not verified")
                || message.Contains("verify your email")
                || message.Contains("email verification")
                || message.Contains("unverified")
                || message.Contains("please verify")
                || message.Contains("verification required")
                || message.Contains("activate your account");
        }

        /// <summary>
        /// Returns the text to show, and sets field to "email" or "username" when one input should
        /// be flagged, null otherwise. Because &amp;&amp; binds tighter than ||, each condition is
        /// (error != null &amp;&amp; Is(...)) || (message test), so the message tests still run for
        /// a null error.
        /// </summary>
        public static string RegistrationMessage(ApiError error, out string field)
        {
            field = null;
            var backend = error?.Message ?? string.Empty;
            var lower = backend.ToLowerInvariant();

            // Checks run in order; an "already exists" message that names a username is left to
            // the username check.
            if (error != null && error.Is("EMAIL_EXISTS", "EMAIL_ALREADY_EXISTS", "USER_EXISTS", "DUPLICATE_EMAIL")
                || (!lower.Contains("username")
                    && ((lower.Contains("email") && lower.Contains("already"))
                        || lower.Contains("already exists") || lower.Contains("user already"))))
            {
                field = "email";
                return "This email is already registered. Try signing in instead, or use a different email.";
            }

            // Example: "Username already exists" skips the email branch because it names a
            // username, then matches here.
            if (error != null && error.Is("USERNAME_EXISTS", "USERNAME_TAKEN", "DUPLICATE_USERNAME")
                || (lower.Contains("username") && lower.Contains("already")))
            {
                field = "username";
                return "That username is already taken. Please choose a different one.";
            }

            if (error != null && error.Is("INVALID_EMAIL") || lower.Contains("invalid email"))
            {
                field = "email";
                return "Please enter a valid email address.";
            }

            // Any message that mentions both password and length maps to the 8-character rule,
            // whatever limit the server stated.
            if (lower.Contains("password") && lower.Contains("length"))
                return "Password must be at least 8 characters long.";

            if (lower.Contains("external api") || lower.Contains("external access token"))
                return "Server is experiencing issues with the VPN service. Please try again later or contact support.";

            // A server message not matched above is shown verbatim, so the status switch is
            // reached only when the message is blank.
            if (!string.IsNullOrWhiteSpace(backend))
                return backend;

            switch (error?.StatusCode ?? 0)
            {
                case 400: return "Invalid registration data";
                // A bare 409 is treated as a duplicate email and flags the email field.
                case 409: field = "email"; return "Email already exists";
                case 429: return "Too many attempts. Please wait before trying again.";
                case 500: return "Server error. Please try again later";
                default: return "Registration failed. Please try again.";
            }
        }

        /// <summary>
        /// The specific code groups are checked first, then rate limiting by code or 429 status,
        /// then the server message, then a generic fallback.
        /// </summary>
        public static string TvLinkMessage(ApiError error)
        {
            if (error != null && error.Is("INVALID_CODE", "INVALID_TV_CODE", "CODE_NOT_FOUND", "TV_CODE_NOT_FOUND"))
                return "That code was not recognised. Check the code shown on your TV and try again.";

            if (error != null && error.Is("CODE_EXPIRED", "TV_CODE_EXPIRED"))
                return "That code has expired. Ask your TV for a new code and try again.";

            if (error != null && error.Is("ALREADY_LINKED", "TV_ALREADY_LINKED"))
                return "This TV is already linked to an account.";

            if (error != null)
            {
                if (error.Is("RATE_LIMIT_EXCEEDED") || error.StatusCode == 429)
                    return "Too many attempts. Please wait before trying again.";
            }

            return string.IsNullOrWhiteSpace(error?.Message)
                ? "Could not link the TV. Please try again."
                : error.Message;
        }

        /// <summary>
        /// Never returns null: a blank or malformed body gives an empty or partly filled payload,
        /// which callers can check with HasToken.
        /// </summary>
        public static SessionPayload ExtractSession(string json)
        {
            var session = new SessionPayload();
            if (string.IsNullOrWhiteSpace(json))
                return session;

            try
            {
                var root = JObject.Parse(json);
                var data = root["data"] as JObject ?? root;

                // Each value is looked for inside "data" first and then at the root, and
                // accessToken is tried before token.
                session.AccessToken = data.Value<string>("accessToken") ?? data.Value<string>("token")
                                   ?? root.Value<string>("accessToken") ?? root.Value<string>("token");
                session.RefreshToken = data.Value<string>("refreshToken") ?? root.Value<string>("refreshToken");
                var expires = data["expiresIn"] ?? root["expiresIn"];
                // ToString keeps the value whatever its JSON type, so the number 3600 becomes
                // "3600".
                session.ExpiresIn = expires?.ToString();

                var user = (data["user"] ?? root["user"]) as JObject;
                if (user != null)
                {
                    session.UserId = user.Value<string>("id") ?? user.Value<string>("_id") ?? user.Value<string>("userId");
                    session.Email = user.Value<string>("email");
                }

                // A top-level userId is used only when the user object gave no id.
                session.UserId = session.UserId ?? data.Value<string>("userId") ?? root.Value<string>("userId");
            }
            catch { }

            return session;
        }
    }
}
