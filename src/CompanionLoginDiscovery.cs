/*
 * Answers local-network discovery broadcasts for companion login. OfferAsync listens for UDP
 * packets on port 5012 until cancelled. For each small JSON request from a private address with
 * the matching kind and a GUID nonce, it replies with the nonce, the given flow id and this
 * machine's name.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RenviRex.Licensing;

namespace RenviRex;

internal sealed record CompanionLoginOffer(string Kind, string Nonce, string FlowId, string DeviceName);

internal static class CompanionLoginDiscovery
{
    internal const int Port = 5012;
    internal const string Kind = "citadel-companion-login-v1";

    internal static async Task OfferAsync(string flowId, CancellationToken token)
    {
        using UdpClient client = new(new IPEndPoint(IPAddress.Any, Port));
        while (!token.IsCancellationRequested)
        {
            // Cancelling the token ends the loop by throwing out of ReceiveAsync.
            UdpReceiveResult received = await client.ReceiveAsync(token).ConfigureAwait(false);
            // Packets over 512 bytes and packets from public addresses are dropped before any
            // parsing.
            if (received.Buffer.Length > 512 || !PrivateAddress(received.RemoteEndPoint.Address)) continue;
            try
            {
                using JsonDocument request = JsonDocument.Parse(received.Buffer);
                if (request.RootElement.GetProperty("kind").GetString() != Kind) continue;
                string nonce = request.RootElement.GetProperty("nonce").GetString() ?? "";
                if (!Guid.TryParseExact(nonce, "N", out _)) continue;
                CompanionLoginOffer offer = new(Kind, nonce, flowId, Environment.MachineName);
                byte[] response = JsonSerializer.SerializeToUtf8Bytes(offer, LicenseCrypto.Json);
                await client.SendAsync(response, received.RemoteEndPoint, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// True for loopback and the IPv4 private ranges 10/8, 172.16/12 and 192.168/16. Other IPv6
    /// addresses have 16 bytes and are rejected.
    /// </summary>
    internal static bool PrivateAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        byte[] bytes = address.GetAddressBytes();
        return bytes.Length == 4 && (bytes[0] == 10 || bytes[0] == 192 && bytes[1] == 168 || bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

}
