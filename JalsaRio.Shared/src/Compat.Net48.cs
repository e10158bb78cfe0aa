/*
 * net48 only: the TLS client options type and the SslStream overload that takes it, which .NET
 * Framework lacks and no package supplies. The callback and protocols are handed to the
 * framework's own SslStream.
 */
using System.Reflection;
using System.Security.Authentication;

namespace System.Net.Security
{

public sealed class SslClientAuthenticationOptions
{
    public string TargetHost { get; set; } = string.Empty;
    public SslProtocols EnabledSslProtocols { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

public static class SslStreamCompat
{
    public static async Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options,
        CancellationToken token)
    {
        // The framework takes the callback only in the SslStream constructor; Mono's SslStream
        // sets it through this private method, which the handshake then consults.
        if (options.RemoteCertificateValidationCallback is { } callback)
            typeof(SslStream).GetMethod("SetAndVerifyValidationCallback", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(stream, [callback]);
        // The framework overload has no token, so cancelling closes the stream to end the handshake.
        using (token.Register(stream.Dispose))
        {
            try
            {
                await stream.AuthenticateAsClientAsync(options.TargetHost, null, options.EnabledSslProtocols, false)
                    .ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
        }
    }
}
}

namespace JalsaRio.Shared
{
public static class ArrayCompat
{
    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++) array[i] = value;
        }
    }
}
}
