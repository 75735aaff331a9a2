/*
 * Shared by every test in the "app" collection: starts the panel server from panel.json, points
 * DORVARA_PANEL_URL at loopback and then starts the phone host with a settings file unique to the
 * run. Tests resolve services from the app, run code and commands on the phone, and wait for idle
 * so async work is done before asserting. WithPanel switches the panel URL only while a new
 * ApiService is being built. CannedServer answers every request on a prefix with a body built from
 * its query string.
 */
using System.Collections.Specialized;
using System.Net;
using System.Windows.Input;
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
        // A fresh file in the temp folder for each run keeps settings from earlier runs out; the
        // constructor cannot await, so it blocks on startup.
        Phone = Phone.StartAsync(Path.Combine(Path.GetTempPath(), $"dorvara-tests-{Guid.NewGuid()}.json")).GetAwaiter().GetResult();
    }

    public Phone Phone { get; }

    public T Get<T>() where T : notnull => (T)App.Services.GetService(typeof(T))!;

    public async Task ExecuteAsync(ICommand command, object? parameter = null)
    {
        await Phone.RunAsync(() =>
        {
            command.Execute(parameter);
            return Task.CompletedTask;
        });
        // Execute may return before an async command finishes, so the wait makes its results
        // visible to the caller.
        await Phone.WhenIdleAsync();
    }

    /// <summary>Builds a view model of type T on an ApiService whose panel is at panelUrl.</summary>
    public T WithPanel<T>(string panelUrl, Func<Services.ApiService, T> create)
    {
        // The ApiService reads the URL as it is built, so resetting in finally leaves later
        // services on loopback even if create throws.
        Environment.SetEnvironmentVariable("DORVARA_PANEL_URL", panelUrl);
        try
        {
            return create(new Services.ApiService());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORVARA_PANEL_URL", "http://127.0.0.1");
        }
    }

    public void Dispose() => _panel.Dispose();
}

/// <summary>Answers every request on one loopback prefix with the body made from its query.</summary>
public sealed class CannedServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public CannedServer(string prefix, Func<NameValueCollection, string> body)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        // The loop serves requests one at a time until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(body(context.Request.QueryString)));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
