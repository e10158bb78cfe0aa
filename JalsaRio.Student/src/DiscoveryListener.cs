/*
 * Answers discovery datagrams from the teacher on the configured UDP port. Start binds the socket
 * and launches a receive loop. The loop ignores any request that lacks the expected magic, a
 * nonce, a valid TCP port or an Auth that verifies under the shared key, and any request whose
 * nonce was already answered, since only the nonce is signed. A valid request gets a signed
 * reply, tied to its nonce and this machine's name, sent back to the sender, and the teacher's
 * address is then reported together with the TCP port from the request. DisposeAsync
 * stops the loop and frees the socket.
 */
using System.Net;
using System.Net.Sockets;
using JalsaRio.Shared;

namespace JalsaRio.Student;

public sealed class DiscoveryListener : IAsyncDisposable
{
    private readonly AppConfig _config;
    private UdpClient? _udp;
    private Task? _listenTask;
    private readonly CancellationTokenSource _stopping = new();
    private readonly HashSet<string> _answeredNonces = new();
    public DiscoveryListener(AppConfig config)
    {
        _config = config;
    }

    public event Action<IPEndPoint>? TeacherFound;
    public event Action<string>? StatusChanged;

    public void Start()
    {
        _udp = new UdpClient(AddressFamily.InterNetwork);
        // These options are set before Bind, where they take effect, so other sockets can share
        // the discovery port.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.ExclusiveAddressUse = false;
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, _config.DiscoveryPort));
        _listenTask = ListenAsync();
    }

    private async Task ListenAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                var result = await _udp!.ReceiveAsync(_stopping.Token);
                var request = DiscoveryJson.Deserialize<DiscoveryRequest>(result.Buffer);
                // Rejected datagrams get no reply and no status message, so a wrong key looks the
                // same as silence.
                if (request is null
                    || request.Magic != "JalsaRio-LAN-V1"
                    || string.IsNullOrWhiteSpace(request.Nonce)
                    || request.TcpPort is < 1 or > 65535
                    || !Security.Verify(_config.SharedKey, Security.DiscoveryRequestMessage(request.Nonce), request.Auth)
                    || !_answeredNonces.Add(request.Nonce))
                {
                    continue;
                }

                var response = new DiscoveryResponse
                {
                    MachineName = Environment.MachineName,
                    Auth = Security.Sign(_config.SharedKey, Security.DiscoveryResponseMessage(request.Nonce, Environment.MachineName))
                };
                var payload = DiscoveryJson.Serialize(response);
                await _udp.SendAsync(payload, result.RemoteEndPoint);
                // The reported endpoint pairs the sender's IP with the port named in the request,
                // not the datagram's source port.
                TeacherFound?.Invoke(new IPEndPoint(result.RemoteEndPoint.Address, request.TcpPort));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException) when (_stopping.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke($"发现服务提示：{ex.Message}");
                // The pause keeps a recurring error from flooding StatusChanged; a cancellation
                // during it escapes the loop and ends the task.
                await Task.Delay(TimeSpan.FromMilliseconds(500), _stopping.Token);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and closing the socket both unblock a pending ReceiveAsync. Any exception
        // from the awaited task is then discarded.
        _stopping.Cancel();
        _udp?.Close();
        if (_listenTask is not null)
        {
            try { await _listenTask; }
            catch { }
        }
        _udp?.Dispose();
        _stopping.Dispose();
    }
}
