/*
 * Checks the BellaLin Helper URL codec on fixed strings. Encoding keeps unreserved characters and
 * percent-escapes the UTF-8 bytes of every other character. Decoding accepts %XX, %uXXXX and plus,
 * and leaves malformed escapes as plain text.
 */
using BellaLin;
using Xunit;

namespace BackEnd.Tests
{
    public class BellaLinTests
    {
        [Fact]
        public void UrlEncodeKeepsRfc3986SafeCharactersAndEncodesTheRestAsUtf8Bytes()
        {
            Assert.Equal("AZaz09-._~%20%2F%3F%26%3D%2B%25%C3%A9%E2%82%AC", Helper.UrlEncode("AZaz09-._~ /?&=+%é€"));
            Assert.Equal(string.Empty, Helper.UrlEncode(string.Empty));
        }

        [Fact]
        public void UrlDecodeReadsUtf8EscapesUnicodeEscapesAndPlusAndKeepsAStrayPercent()
        {
            Assert.Equal("a b c é é€ ü", Helper.UrlDecode("a+b%20c %C3%A9 %u00e9%u20AC %c3%bc"));
            Assert.Equal("100% %zz %u12 %4", Helper.UrlDecode("100% %zz %u12 %4"));
        }
    }
}
