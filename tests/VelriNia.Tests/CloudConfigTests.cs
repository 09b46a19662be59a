/*
 * Checks that CloudConfig brings session codes and VINs to one canonical form, validates them, and
 * derives session tokens that depend only on that form.
 */
using Xunit;

namespace VelriNia.Tests
{
    public class CloudConfigTests
    {
        [Fact]
        public void SessionCodesNormaliseAndValidate()
        {
            // Lower case becomes upper case and spaces vanish, while the hyphen after MC stays.
            Assert.Equal("MC-ABCDEFGHJK", CloudConfig.NormalizeSession(" mc-abcd efgh jk "));
            // The hyphens inside ABCD-EFGH-JK are dropped here, unlike the one after the MC prefix
            // above.
            Assert.Equal("ABCDEFGHJK", CloudConfig.NormalizeSession("ABCD-EFGH-JK"));
            // Normalising an already normalised code must leave it unchanged, whatever separators
            // the first input had.
            string once = CloudConfig.NormalizeSession("ab-cd/ef");
            Assert.Equal(once, CloudConfig.NormalizeSession(once));
            Assert.Equal("", CloudConfig.NormalizeSession(null));
            Assert.True(CloudConfig.IsValidSession("MC-ABCDEFGHJK"));
            Assert.False(CloudConfig.IsValidSession(""));
            Assert.False(CloudConfig.IsValidSession("AB"));
            // The token follows the normalised code, so typing the code in lower case gives the
            // same token, while one changed final character gives a different one.
            Assert.Equal(CloudConfig.SessionToken("MC-ABCDEFGHJK"), CloudConfig.SessionToken("mc-abcdefghjk"));
            Assert.NotEqual(CloudConfig.SessionToken("MC-ABCDEFGHJK"), CloudConfig.SessionToken("MC-ABCDEFGHJL"));
        }

        [Fact]
        public void VinsNormaliseAndValidate()
        {
            Assert.Equal("WBA3A5C53CF256985", CloudConfig.NormalizeVin(" wba3a5c53cf256985 "));
            Assert.True(CloudConfig.IsValidVin("WBA3A5C53CF256985"));
            // Seventeen characters with the letter O at the end is refused, and so are the sixteen
            // characters on the next line.
            Assert.False(CloudConfig.IsValidVin("WBA3A5C53CF25698O"));
            Assert.False(CloudConfig.IsValidVin("WBA3A5C53CF25698"));
            Assert.Equal("", CloudConfig.NormalizeVin(null));
        }
    }
}
