// Stand-in for QuariVik's licence server, a sign-in service that is not rebuilt here. It listens
// on loopback only and refuses every activation and validation with 403 Forbidden, so no key is
// ever accepted through it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuariVik.Stubs;

internal sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener listener = new();

    internal RefusingLicenseServer()
    {
        // A free loopback port, taken from the system.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = ServeAsync();
    }

    internal Uri Address { get; }

    private async Task ServeAsync()
    {
        var refusal = Encoding.UTF8.GetBytes("{\"error\":\"This key is not active.\"}");
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(refusal);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
