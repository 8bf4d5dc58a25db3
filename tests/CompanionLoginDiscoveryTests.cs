/*
 * Tests the UDP login discovery offer. A helper sends raw datagrams to the discovery port on
 * loopback and reads one JSON reply. The tests check that the main window answers until it closes,
 * that only well-formed requests get a reply echoing the nonce and flow id, and which addresses
 * count as private.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using RenviRex;
using Xunit;

// The main window's test is here too, so that it never runs beside another test on the discovery port.
public sealed class CompanionLoginDiscoveryTests
{
    // Sends each request to the discovery port and returns the first reply.
    private static JsonDocument Ask(params string[] requests)
    {
        using UdpClient client = new();
        // After five seconds with no reply, Receive throws SocketException, which is how the test
        // after closing shows that a request went unanswered.
        client.Client.ReceiveTimeout = 5000;
        // A connected UDP client only accepts datagrams from that endpoint, so the reply comes
        // from the discovery service.
        client.Connect(IPAddress.Loopback, CompanionLoginDiscovery.Port);
        foreach (string request in requests)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            client.Send(bytes, bytes.Length);
        }
        IPEndPoint? sender = null;
        return JsonDocument.Parse(client.Receive(ref sender));
    }

    [Fact]
    public void MainWindowShowsVersionAndContentAndOffersDiscoveryUntilClosed()
    {
        using MainForm window = new();
        window.Show();
        Assert.Equal($"Citadel {AppUpdater.CurrentVersion}", window.Text);
        Assert.Contains(window.Controls.Cast<Control>(), control => control.Text.Contains(CitadelLaunch.ContentDirectory));
        // The nonce is 32 hex digits, and the reply's flowId must parse as a GUID in "N" form,
        // like the id MainForm makes.
        string request = $$"""{"kind":"citadel-companion-login-v1","nonce":"{{Guid.NewGuid():N}}"}""";
        using (JsonDocument reply = Ask(request))
            Assert.True(Guid.TryParseExact(reply.RootElement.GetProperty("flowId").GetString(), "N", out _));

        window.Close();
        // Closing cancels the offer, so the same request then goes unanswered.
        Assert.Throws<SocketException>(() => Ask(request));
    }

    [Fact]
    public async Task OfferAsyncAnswersOnlyWellFormedRequestsUntilCancelled()
    {
        using CancellationTokenSource cancel = new();
        Task offering = CompanionLoginDiscovery.OfferAsync("flow-1", cancel.Token);
        // Only the first reply is read, so getting one that carries the last nonce shows that the
        // wrong kind, the malformed nonce and the invalid JSON got no answer.
        string nonce = Guid.NewGuid().ToString("N");
        using JsonDocument reply = Ask(
            $$"""{"kind":"other","nonce":"{{Guid.NewGuid():N}}"}""",
            """{"kind":"citadel-companion-login-v1","nonce":"not-32-hex-digits"}""",
            "{not json",
            $$"""{"kind":"citadel-companion-login-v1","nonce":"{{nonce}}"}""");
        Assert.Equal(CompanionLoginDiscovery.Kind, reply.RootElement.GetProperty("kind").GetString());
        Assert.Equal(nonce, reply.RootElement.GetProperty("nonce").GetString());
        Assert.Equal("flow-1", reply.RootElement.GetProperty("flowId").GetString());
        Assert.Equal(Environment.MachineName, reply.RootElement.GetProperty("deviceName").GetString());

        cancel.Cancel();
        // Cancelling ends the loop, either at its check or by cancelling the pending receive.
        Assert.Same(offering, await Task.WhenAny(offering, Task.Delay(5000)));
        Assert.False(offering.IsFaulted, offering.Exception?.ToString());
    }

    [Fact]
    public void PrivateAddressAcceptsLoopbackAndPrivateRangesOnly()
    {
        // These checks mark the 172.16 to 172.31 range boundaries on both sides, and they accept
        // IPv6 loopback while rejecting the IPv6 address fd00::1.
        foreach (string address in new[] { "127.0.0.1", "::1", "10.1.2.3", "172.16.0.1", "172.31.255.255", "192.168.1.1" })
            Assert.True(CompanionLoginDiscovery.PrivateAddress(IPAddress.Parse(address)), address);
        foreach (string address in new[] { "172.15.0.1", "172.32.0.1", "8.8.8.8", "fd00::1" })
            Assert.False(CompanionLoginDiscovery.PrivateAddress(IPAddress.Parse(address)), address);
    }
}
