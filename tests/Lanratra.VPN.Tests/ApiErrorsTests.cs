using Lanratra.VPN.Services;
using Xunit;

namespace Lanratra.VPN.Tests
{
    public class ApiErrorsTests
    {
        [Fact]
        public void Parse_ReadsNestedCode_AndTurnsASentenceCodeIntoTheMessage()
        {
            ApiError nested = ApiErrors.Parse(401, "{\"error\":{\"code\":\"INVALID_CREDENTIALS\",\"message\":\"bad\"}}");
            Assert.Equal("INVALID_CREDENTIALS", nested.Code);
            Assert.Equal("Invalid email or password.", ApiErrors.LoginMessage(nested));

            ApiError sentence = ApiErrors.Parse(409, "{\"error\":\"Email already in use\"}");
            Assert.Null(sentence.Code);
            Assert.Equal("Email already in use", sentence.Message);
        }
    }
}
