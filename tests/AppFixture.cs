using System.Net;
using DorvaRa.Device;
using DorvaRa.Panel;

namespace DorvaRa.Tests;

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;

public sealed class AppFixture : IDisposable
{
    private readonly PanelServer _panel = new(Path.Combine(AppContext.BaseDirectory, "panel.json"));

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("DORVARA_PANEL_URL", "http://127.0.0.1");
        _panel.Start();
        Phone = Phone.StartAsync(Path.Combine(Path.GetTempPath(), $"dorvara-tests-{Guid.NewGuid()}.json")).GetAwaiter().GetResult();
    }

    public Phone Phone { get; }

    public void Dispose() => _panel.Dispose();
}

/// <summary>Answers every request on one loopback address and port with the body its login maps to.</summary>
public sealed class CannedServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public CannedServer(string prefix, Func<string?, string> body)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var query = context.Request.QueryString;
                context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(body(query["login"] ?? query["user"])));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
