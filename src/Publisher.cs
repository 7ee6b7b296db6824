/*
 * Fetches the publisher's key file with one HTTPS GET under a single deadline that covers name
 * lookup, connect and reply. The host is resolved once, and every address must pass IsPublic. Each
 * connection is pinned to one of those vetted addresses, and the next address is tried only after
 * a connect failure. A 3xx reply returns its raw Location, any other reply returns its capped
 * body, and transport failures become AltevioDiscoveryException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace Altevio;

/// <summary>The publisher HTTPS GET behind <see cref="FetchHttpsKey"/>: public addresses only, each
/// connection made to an address that was vetted before it, no proxy, redirects handed back.</summary>
internal static partial class Doh {
    private static (int Status, string? Location, byte[]? Body) PublisherGet(string host, string path, DateTime deadline) {
        PublicHost(host);
        var remaining = deadline - DateTime.UtcNow;
        // CancellationTokenSource rejects a negative delay, so a deadline that has already passed
        // must become the discovery error here.
        if (remaining <= TimeSpan.Zero) throw new AltevioDiscoveryException("Publisher HTTPS deadline exceeded");
        using var cts = new CancellationTokenSource(remaining);
        try {
            var addresses = Dns.GetHostAddressesAsync(host, cts.Token).GetAwaiter().GetResult();
            // Every address must be public, so a name that also points inward is refused whole.
            if (addresses.Length == 0 || !addresses.All(IsPublic))
                throw new AltevioDiscoveryException("Publisher host " + host + " does not resolve to public addresses only");
            // The loop needs no bound: continue runs only while another address remains, so i
            // never passes the last index and the last failure propagates.
            for (int i = 0; ; i++) {
                var address = addresses[i];
                using var handler = new SocketsHttpHandler {
                    AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseProxy = false,
                    ConnectCallback = async (context, ct) => {
                        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                        try {
                            // The request's own host name is ignored here; only its port is used,
                            // paired with the vetted address captured for this pass.
                            await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), ct);
                            return new NetworkStream(socket, ownsSocket: true);
                        } catch {
                            socket.Dispose();
                            throw;
                        }
                    },
                };
                using var client = Client(handler);
                using var req = new HttpRequestMessage(HttpMethod.Get, "https://" + host + path);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
                // Together with AutomaticDecompression set to None, this keeps the body bytes as
                // sent, so the size cap applies to what actually arrives.
                req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                HttpResponseMessage response;
                try {
                    // A timeout is never retried: once the token is cancelled the filter fails and
                    // the error goes to the outer handler.
                    response = client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                } catch (Exception ex) when (i + 1 < addresses.Length && !cts.IsCancellationRequested && IsConnectFailure(ex)) {
                    continue;
                }
                using (response) {
                    int status = (int)response.StatusCode;
                    // A redirect goes back with its raw Location for FetchHttpsKey to judge.
                    if (status is >= 300 and < 400)
                        return (status, response.Headers.NonValidated.TryGetValues("Location", out var location) ? location.ToString() : null, null);
                    return (status, null, ResponseBytes(response, "text/plain", Core.MaxHttpsBody, deadline, cts.Token));
                }
            }
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or SocketException) {
            throw new AltevioDiscoveryException("Publisher HTTPS fetch failed: " + HttpErrorText(ex), ex);
        }
    }
}
