/*
 * Tests of the remote-help parts of the dashboard that run without WPF and Windows: the
 * transport's recognition of its own connection to the sharing listener, the keys released on the
 * owner's PC when a session ends, and the preamble the helper reads before the remote screen. The
 * window's choice between retrying and stopping after a failed media attempt sits in
 * PeerAssistWindow.ConnectMedia, on a WPF Window type that Mono cannot load, so it is not run here.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace VMMonitor.Tests {
    public class DashboardDevicesTests {
        [Fact]
        public async Task TransportRecognisesOnlyItsOwnConnectionToTheSharingListener() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var invitation = new XmlDocument();
                invitation.LoadXml("<E><C><T ID=\"1\"><L P=\"" + port + "\" N=\"127.0.0.1\"/></T></C></E>");
                using (var transport = new PeerRdpTransport(new MemoryStream(), hr => { })) {
                    transport.AttachLocalSharingInvitation(invitation);
                    var accepting = listener.AcceptTcpClientAsync();
                    Assert.Same(accepting, await Task.WhenAny(accepting, Task.Delay(10000)));
                    TcpClient accepted = await accepting;
                    var dialer = (IPEndPoint)accepted.Client.RemoteEndPoint;
                    Assert.True(SpinWait.SpinUntil(() => transport.IsLocalConnector(dialer.Address, dialer.Port), 10000));
                    Assert.True(transport.IsLocalConnector(dialer.Address.MapToIPv6(), dialer.Port));
                    Assert.False(transport.IsLocalConnector(dialer.Address, dialer.Port == 65535 ? 1024 : dialer.Port + 1));
                    Assert.False(transport.IsLocalConnector(IPAddress.Parse("10.0.0.1"), dialer.Port));
                    accepted.Close();
                }
            } finally { listener.Stop(); }
        }

        [Fact]
        public void SessionEndReleasesOnlyKeysPressedDuringTheSession() {
            var before = new bool[0xff];
            var after = new bool[0xff];
            before[0xA0] = after[0xA0] = true;
            before[0x41] = true;
            after[0] = after[0x01] = after[0x42] = after[0x5B] = true;
            Assert.Equal(new[] { 0x01, 0x42, 0x5B }, PeerSessionInput.NewlyHeld(before, after));
        }

        static MemoryStream Preamble(params string[] fields) {
            var stream = new MemoryStream();
            foreach (string field in fields) {
                byte[] bytes = Encoding.UTF8.GetBytes(field);
                stream.WriteByte((byte)(bytes.Length >> 8)); stream.WriteByte((byte)bytes.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void HelperReadsTheInvitationAndRejectsBadOrCutPreambles() {
            const string invitation = "<E><A KH=\"k\" ID=\"a\"/><C><T ID=\"1\"><L P=\"49152\" N=\"192.168.1.5\"/></T></C></E>";
            var grant = PeerWindowsDesktop.ReadIdentity(Preamble(invitation, "secret"));
            Assert.Equal("secret", grant.Password);
            Assert.Equal("49152", ((XmlElement)grant.Invitation.SelectSingleNode("/E/C/T/L")).GetAttribute("P"));
            Assert.Throws<InvalidDataException>(() => PeerWindowsDesktop.ReadIdentity(Preamble("<E><C/></E>", "secret")));
            Assert.Throws<InvalidDataException>(() => PeerWindowsDesktop.ReadIdentity(Preamble("<!DOCTYPE E [<!ENTITY x \"y\">]><E/>", "secret")));
            Assert.Throws<InvalidDataException>(() => PeerWindowsDesktop.ReadIdentity(Preamble(new string('x', 8193), "secret")));
            var cut = Preamble(invitation);
            Assert.Throws<IOException>(() => PeerWindowsDesktop.ReadIdentity(cut));
        }
    }
}
