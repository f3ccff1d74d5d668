using System.Net.Http.Headers;
using System.Reflection;

namespace Galvilia.Core.About;

/// <summary>Creates the HttpClients the program talks to outside services with.</summary>
public static class GalviliaHttp
{
    /// <summary>A client over <paramref name="handler"/> (owned by the client); with <paramref name="setUserAgent"/>
    /// every request names the product and its version ("Galvilia/1.4.2").</summary>
    public static HttpClient Create(HttpMessageHandler handler, bool setUserAgent)
    {
        var client = new HttpClient(handler, disposeHandler: true);
        if (setUserAgent)
        {
            var informational = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Galvilia", AppVersionText.FromInformational(informational) ?? "0"));
        }
        return client;
    }
}
