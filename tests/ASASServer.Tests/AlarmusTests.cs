/*
 * Test the Alarmus link of ASASServer through Session, which runs Run against a local test
 * Alarmus: the accepted Welcome and keep-alive, refused Welcomes and the retry, reconnecting after
 * a lost link, and packet 0x6101 opening and closing the client port.
 */
using System.Net.Sockets;
using Xunit;

namespace ASASServer.Tests
{
    public class AlarmusTests
    {
        [Fact]
        public void AcceptedWelcomeIsConfirmedAndKeptAlive()
        {
            using (Session session = new Session("AlarmSourceName=Test source\nAlarmusKeepAliveInterval=1"))
            {
                // Every field ends with a zero byte, so splitting leaves an empty last item after
                // the source name.
                Assert.Equal(new[] { "12290", "12290", "Test source", "" }, session.Alarmus.Welcome(12290, 1));
                Assert.Equal(new[] { "0", "" }, session.Alarmus.Expect(0x7300));
                // With a keep-alive interval of 1 s, a 0x6000 packet must come within
                // Host.Timeout.
                session.Alarmus.Expect(0x6000);
            }
        }

        /// <summary>
        /// A maximum version below 12290 or a welcome id of 0 refuses; Session's reconnect interval
        /// of 1 s brings the next Welcome within the timeout.
        /// </summary>
        [Theory]
        [InlineData(12290, 0)]
        [InlineData(12289, 1)]
        public void RefusedWelcomeClosesTheLinkUntilTheNextTry(int iMaxVersion, int iWelcomeId)
        {
            using (Session session = new Session())
            {
                session.Alarmus.Welcome(iMaxVersion, iWelcomeId);
                Assert.True(session.Alarmus.IsClosed());

                session.Alarmus.Accept();
                session.Alarmus.Expect(0x7100);
            }
        }

        [Fact]
        public void LostLinkClosesTheClientServerAndReconnects()
        {
            using (Session session = new Session())
            using (Client client = session.StartClient())
            {
                session.Alarmus.Link.Close();

                // Null means ASASServer closed the client connection when the Alarmus link
                // dropped.
                Assert.Null(client.Read());
                session.Alarmus.Accept();
                session.Alarmus.Expect(0x7100);
            }
        }

        [Fact]
        public void ModifyConfigRequestOpensAndClosesTheClientPort()
        {
            using (Session session = new Session())
            {
                session.Alarmus.Negotiate();
                session.Alarmus.Send(0x6101, "1");
                // Client's constructor only returns once a connection succeeds, so this proves the
                // port opened.
                new Client(session.iClientPort).Dispose();

                session.Alarmus.Send(0x6101, "0");
                // Waiting for the stop log keeps the refused connect from racing the port's
                // closing.
                Host.WaitForLog("Alarmus - Stopped Alarm Source");
                Assert.Throws<SocketException>(() => new TcpClient("localhost", session.iClientPort));
            }
        }
    }
}
