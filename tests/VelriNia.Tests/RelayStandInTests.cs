using System;
using System.Threading.Tasks;
using Xunit;

namespace VelriNia.Tests
{
    /// <summary>
    /// The pairing rules of the relay stand-in that cloud mode rests on, spoken through the
    /// engines' own CloudTlsConnection.
    /// </summary>
    [Collection("stand-ins")]
    public class RelayStandInTests
    {
        private static CloudTlsConnection Login(string line)
        {
            var c = new CloudTlsConnection();
            c.Connect("relay-cloud.example", 7443);
            c.SendLine(line);
            return c;
        }

        private static string Control(string role, string s) { return "V2|" + role + "|" + s + "|" + CloudConfig.SessionToken(s); }

        [Theory]
        [InlineData("CLIENT", "SERVER")]
        [InlineData("SERVER", "CLIENT")]
        public void DataConnectionsPairInEitherOrder(string first, string second)
        {
            string s = "PAIR" + first, id = Guid.NewGuid().ToString("N");
            using (var a = Login(Control("DATA", s) + "|" + id + "|" + first))
            {
                Assert.Null(a.ReadLineWithTimeout(300));
                using (var b = Login(Control("DATA", s) + "|" + id + "|" + second))
                {
                    Assert.Equal("OK", b.ReadLine());
                    Assert.Equal("OK", a.ReadLine());
                    a.Stream.Write(new byte[] { 1, 2, 3 }, 0, 3); a.Stream.Flush();
                    var got = new byte[3];
                    int n = 0;
                    while (n < 3) n += b.Stream.Read(got, n, 3 - n);
                    Assert.Equal(new byte[] { 1, 2, 3 }, got);
                }
            }
        }

        [Fact]
        public void ControlLinesPassBetweenClientAndServer()
        {
            using (var server = Login(Control("SERVER", "LINES1")))
            using (var client = Login(Control("CLIENT", "LINES1")))
            {
                Assert.StartsWith("OK", server.ReadLine());
                Assert.StartsWith("OK", client.ReadLine());
                client.SendLine("OPEN|abc|6801");
                Assert.Equal("OPEN|abc|6801", server.ReadLine());
            }
        }

        [Fact]
        public void WrongTokenAndSecondClientAreRefused()
        {
            using (var bad = Login("V2|CLIENT|REFUSE1|" + CloudConfig.SessionToken("OTHER1")))
                Assert.StartsWith("ERROR|", bad.ReadLine());
            using (var first = Login(Control("CLIENT", "REFUSE1")))
            {
                Assert.StartsWith("OK", first.ReadLine());
                using (var second = Login(Control("CLIENT", "REFUSE1")))
                    Assert.StartsWith("ERROR|", second.ReadLine());
            }
        }
    }
}
