using DorvaRa.Pages;
using DorvaRa.Services;
using DorvaRa.ViewModels;

namespace DorvaRa.Tests;

[Collection("app")]
public sealed class DashboardTests(AppFixture app)
{
    private readonly DashboardViewModel _dashboard = app.Get<DashboardViewModel>();

    [Fact]
    public async Task FirstAppearingLoadsAccountServerAndRemainingTime()
    {
        await app.Phone.RunAsync(async () =>
        {
            Preferences.Set("login", "mini@host.dw");
            await SecureStorage.Default.SetAsync("authkey", "mini-key-7f3a");
            ((IPageController)new DashboardPage()).SendAppearing();
        });
        await app.Phone.WhenIdleAsync();

        // The balance is compared with 120.5m.ToString(), so the expected text follows the current
        // culture's decimal format.
        Assert.Equal(("mini@host.dw", 120.5m.ToString(), "mini", "start", "online", "online"),
            (_dashboard.UserLogin, _dashboard.Balance, _dashboard.Tariff, _dashboard.ServerStatus, _dashboard.ServerOnOff, _dashboard.ServerConnection));
        Assert.Equal(("2", "10", "127.0.0.1", "25601"), (_dashboard.PlayersOnline, _dashboard.PlayersMax, _dashboard.ServerIp, _dashboard.ServerPortApi));
        // Remaining time is expected as a day count followed by two-digit hours and minutes.
        Assert.Matches(@"^\d+ дн \d\d:\d\d$", _dashboard.RemainingTime);
    }

    [Fact]
    public async Task ToggleSwitchesTheServerAndReloads()
    {
        await LoadAsync("mini@host.dw", "mini-key-7f3a");
        Assert.Equal("Выключить сервер", _dashboard.ToggleButtonText);
        // Turning Mini off takes both onoff and connection offline and flips the button text; the
        // second toggle brings it back online for later tests.
        await app.ExecuteAsync(_dashboard.ToggleServerCommand);
        Assert.Equal(("offline", "offline", "Включить сервер"), (_dashboard.ServerOnOff, _dashboard.ServerConnection, _dashboard.ToggleButtonText));
        await app.ExecuteAsync(_dashboard.ToggleServerCommand);
        Assert.Equal("online", _dashboard.ServerOnOff);
    }

    [Fact]
    public async Task RefreshIsBusyThenShowsTheNewState()
    {
        await LoadAsync("std@host.dw", "std-key-21c9");
        await app.Get<ApiService>().SwitchServerAsync("127.0.0.1", "std@host.dw", "std-key-21c9", "online");
        try
        {
            await app.Phone.RunAsync(() =>
            {
                // IsNotBusy must already be false right after Execute on the phone thread, before
                // the refresh completes.
                _dashboard.RefreshCommand.Execute(null);
                Assert.False(_dashboard.IsNotBusy);
                return Task.CompletedTask;
            });
            await app.Phone.WhenIdleAsync();
            Assert.Equal(("online", true), (_dashboard.ServerOnOff, _dashboard.IsNotBusy));
        }
        finally
        {
            // Runs even when an assertion fails, so Standart stays offline for the other tests.
            await app.Get<ApiService>().SwitchServerAsync("127.0.0.1", "std@host.dw", "std-key-21c9", "offline");
        }
    }

    [Fact]
    public async Task ConsoleSendsWithTheServerTokenAndRefusesAnEmptyCommand()
    {
        await LoadAsync("mini@host.dw", "mini-key-7f3a");
        await SendAsync("say привет");
        Assert.Equal("[Server] привет", _dashboard.ConsoleResponse);
        await SendAsync("  ");
        Assert.Equal("Введите команду.", _dashboard.ErrorMessage);
    }

    [Fact]
    public async Task NoConnectionShowsItsMessageOnBothPages()
    {
        // Nothing is expected to listen on port 9, so both view models fail to connect and must
        // show the same message, with the dashboard leaving its busy state.
        var dashboard = app.WithPanel("http://127.0.0.1:9", api => new DashboardViewModel(api));
        var accounts = app.WithPanel("http://127.0.0.1:9", api => new LoginViewModel(api));
        await app.Phone.RunAsync(async () =>
        {
            await dashboard.LoadAsync(true, false);
            accounts.NewLogin = "mini@host.dw";
            accounts.NewCredential = "mini-key-7f3a";
        });
        await app.ExecuteAsync(accounts.AddAccountCommand);
        Assert.Equal(("Нет соединения с сервером.", true), (dashboard.ErrorMessage, dashboard.IsNotBusy));
        Assert.Equal("Нет соединения с сервером.", accounts.ErrorMessage);
    }

    [Fact]
    public async Task RemainingTimeIsReadFromLeftAndEnddayLeftEndOrRawText()
    {
        // The user query chooses the body: both fields give "3 дн 05:00", left alone stays as it
        // is, end is used when left is missing, a blank body becomes "-", and any other text is
        // trimmed.
        using var timer = new CannedServer("http://127.0.0.2:3303/", query => query["user"] switch
        {
            "both" => """{"left":"05:00","endday":3}""",
            "left" => """{"left":"05:00"}""",
            "end" => """{"end":"2030-01-01 00:00"}""",
            "empty" => " ",
            _ => " tariff ended "
        });
        var api = app.Get<ApiService>();
        var answers = new List<string>();
        foreach (var user in new[] { "both", "left", "end", "empty", "raw" })
        {
            answers.Add(await api.GetRemainingTimeAsync("127.0.0.2", user));
        }

        Assert.Equal(["3 дн 05:00", "05:00", "2030-01-01 00:00", "-", "tariff ended"], answers);
    }

    private async Task LoadAsync(string login, string authKey)
    {
        await app.Phone.RunAsync(async () =>
        {
            Preferences.Set("login", login);
            await SecureStorage.Default.SetAsync("authkey", authKey);
            await _dashboard.LoadAsync(false, false);
        });
    }

    private async Task SendAsync(string command)
    {
        await app.Phone.RunAsync(() =>
        {
            _dashboard.ConsoleCommand = command;
            return Task.CompletedTask;
        });
        await app.ExecuteAsync(_dashboard.SendConsoleCommand);
    }
}
