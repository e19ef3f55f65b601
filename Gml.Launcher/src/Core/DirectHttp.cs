using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Gml.Launcher.Core;

public static class DirectHttp
{
    /// <summary>
    /// На Windows без этого вызова .NET умеет авто-detect'ить системный прокси через WinINet и ходить через него.
    /// Если этот прокси указывает на mock, запросы лончера могут получать 404 даже при правильном URL.
    /// </summary>
    public static void DisableSystemProxy()
    {
        try
        {
            // This replaces the process-wide default, so it affects every handler that keeps
            // UseProxy on without its own Proxy. CreateSystemProxyHandler sets its own proxy and
            // is not affected.
            HttpClient.DefaultProxy = new BypassAllProxy();
        }
        catch
        {
            // В очень старых окружениях setter может отсутствовать — игнорируем.
        }
    }

    public static SocketsHttpHandler CreateHandler()
    {
        // Ignores any proxy. Pooled connections are recycled every five minutes so that DNS
        // changes are picked up.
        return new SocketsHttpHandler
        {
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = true,
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(5)
        };
    }

    public static SocketsHttpHandler CreateSystemProxyHandler()
    {
        // For networks that reach the internet only through the system proxy. The current user's
        // credentials are offered to that proxy.
        return new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = WebRequest.GetSystemWebProxy(),
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = true,
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(5)
        };
    }

    public static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        // Each call creates a new handler with its own connection pool. Without an argument the
        // timeout is 30 seconds.
        var client = new HttpClient(CreateHandler())
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ElviTra/1.0");
        return client;
    }

    private sealed class BypassAllProxy : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        /// <summary>
        /// A null proxy address together with IsBypassed returning true sends every destination
        /// directly.
        /// </summary>
        public Uri? GetProxy(Uri destination) => null;
        public bool IsBypassed(Uri host) => true;
    }
}
