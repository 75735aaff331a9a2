using System.Text.Json;
using DorvaRa.Models;
using DorvaRa.Pages;
using DorvaRa.Services;
using DorvaRa.ViewModels;

namespace DorvaRa.Tests;

[Collection("app")]
public sealed class AccountsTests(AppFixture app)
{
    /// <summary>
    /// Mini and Premium carry only an auth key and Standart only a password, so loading covers both
    /// kinds of credential.
    /// </summary>
    private static readonly AccountProfile Mini = new() { Login = "mini@host.dw", AuthKey = "mini-key-7f3a" };
    private static readonly AccountProfile Standart = new() { Login = "std@host.dw", Password = "std-pass" };
    private static readonly AccountProfile Premium = new() { Login = "prem@host.dw", AuthKey = "prem-key-90bd" };
    /// <summary>
    /// Resolved from the app's service provider, so it is the instance the login page works with,
    /// not a private copy.
    /// </summary>
    private readonly LoginViewModel _accounts = app.Get<LoginViewModel>();

    [Fact]
    public async Task StartShowsShellWithRoutesAndStoredTariff()
    {
        await app.Phone.RunAsync(async () =>
        {
            Assert.IsType<AppShell>(app.Phone.Shell);
            await app.Phone.Shell.GoToAsync("//main");
            Assert.IsType<DashboardPage>(app.Phone.Shell.CurrentPage);
            await app.Phone.Shell.GoToAsync("//login");
            Assert.IsType<LoginPage>(app.Phone.Shell.CurrentPage);

            // The tariff is stored before a new AppShell is built, and the colour check expects
            // the shell to pick the tariff up from Preferences and map "premium" to the
            // PixelTariffPremium resource.
            Preferences.Set("tariff_type", "premium");
            Assert.Equal(Resource("PixelTariffPremium"), Shell.GetForegroundColor(new AppShell()));
        });
    }

    [Fact]
    public async Task StoredAndLegacyAccountsLoadWithTheirStatus()
    {
        await ShowAccountsAsync(Mini, Standart, Premium);
        // Accounts keeps the order in which the profiles were stored, so index 0, 1 and 2 are
        // Mini, Standart and Premium.
        var (mini, standart, premium) = (_accounts.Accounts[0], _accounts.Accounts[1], _accounts.Accounts[2]);
        Assert.Equal((true, "2/10", false, "mini"), (mini.IsOnline, mini.PlayersDisplay, mini.IsExpired, mini.TariffType));
        Assert.Equal((false, "0/20", false, "standart"), (standart.IsOnline, standart.PlayersDisplay, standart.IsExpired, standart.TariffType));
        Assert.Equal((false, true, "premium"), (premium.IsOnline, premium.IsExpired, premium.TariffType));

        // Storing an empty array is enough to turn on the empty-state view.
        await ShowAccountsAsync();
        Assert.True(_accounts.ShowEmptyState);

        // Old-style storage keeps a single account as a login in Preferences and an authkey key;
        // loading must move it into the secure "accounts" list and delete both legacy preference
        // keys.
        await app.Phone.RunAsync(async () =>
        {
            Preferences.Set("login", Mini.Login);
            Preferences.Set("authkey", Mini.AuthKey);
            await _accounts.LoadAccountsAsync();
        });
        Assert.Equal(Mini.Login, Assert.Single(_accounts.Accounts).Login);
        Assert.Equal(Mini.AuthKey, Assert.Single(StoredAccounts()).AuthKey);
        Assert.False(Preferences.ContainsKey("authkey") || Preferences.ContainsKey("accounts"));
    }

    [Fact]
    public async Task AddTriesKeyThenPasswordAndUpdatesTheSameLogin()
    {
        await ShowAccountsAsync();
        // With no stored accounts the add panel can open, and the visibility toggle switches its
        // button text to "СКРЫТЬ".
        await app.ExecuteAsync(_accounts.ToggleAddPanelCommand);
        await app.ExecuteAsync(_accounts.ToggleCredentialVisibilityCommand);
        Assert.True(_accounts.IsAddPanelVisible);
        Assert.Equal("СКРЫТЬ", _accounts.CredentialToggleText);

        // A whitespace-only credential is rejected before any request, while a wrong one reaches
        // the panel and fails authorisation.
        Assert.Equal("Введите логин и ключ или пароль.", await AddAsync(_accounts, Mini.Login, " "));
        Assert.Equal("Не удалось авторизоваться.", await AddAsync(_accounts, Mini.Login, "wrong"));
        Assert.Null(await AddAsync(_accounts, Mini.Login, Mini.AuthKey));
        Assert.False(_accounts.IsAddPanelVisible);
        Assert.Equal((Mini.AuthKey, ""), (_accounts.Accounts[0].AuthKey, _accounts.Accounts[0].Password));

        // Adding the same login again with a password updates the existing entry: the key is kept,
        // the password is added, and the list still holds one account.
        Assert.Null(await AddAsync(_accounts, Mini.Login, "mini-pass"));
        var saved = Assert.Single(StoredAccounts());
        Assert.Equal((Mini.AuthKey, "mini-pass"), (saved.AuthKey, saved.Password));
        Assert.False(Preferences.ContainsKey("accounts"));
        Assert.Single(_accounts.Accounts);
    }

    [Fact]
    public async Task FiveAccountsHideAdd()
    {
        // Five stored accounts reach the limit, so CanAddAccount is false and the toggle leaves
        // the panel closed.
        await ShowAccountsAsync(Enumerable.Range(1, 5).Select(n => new AccountProfile { Login = $"u{n}" }).ToArray());
        await app.ExecuteAsync(_accounts.ToggleAddPanelCommand);
        Assert.False(_accounts.CanAddAccount);
        Assert.False(_accounts.IsAddPanelVisible);
    }

    [Fact]
    public async Task OnlineComesFromConnectionThenOnOffThenStatusAndAMissingKeyIsAnError()
    {
        // Each login chooses its own canned body, so the online flag can be traced per account:
        // "connection" is offline despite onoff online, "onoff" is online despite status stop, and
        // "status" is online from "start" alone. "nokey" authorises only when a pass query value
        // is sent, yet returns no key.
        using var panel = new CannedServer("http://127.0.0.2:80/", query => query["login"] switch
        {
            "connection" => """{"success":true,"data":{"serverStatus":{"connection":"offline"},"server":{"onoff":"online"}}}""",
            "onoff" => """{"success":true,"data":{"server":{"onoff":"online","status":"stop"}}}""",
            "status" => """{"success":true,"data":{"server":{"status":"start"}}}""",
            "nokey" when query["pass"] is not null => """{"auth":{"authorized":true}}""",
            _ => """{"success":false}"""
        });
        var accounts = app.WithPanel("http://127.0.0.2", api => new LoginViewModel(api));
        await app.Phone.RunAsync(async () =>
        {
            // The list is written under the Preferences key "accounts" rather than in
            // SecureStorage, and loading is expected to accept it there as well.
            Preferences.Set("accounts", JsonSerializer.Serialize(new[] { "connection", "onoff", "status" }.Select(login => new AccountProfile { Login = login, AuthKey = "k" })));
            await accounts.LoadAccountsAsync();
        });
        Assert.Equal([false, true, true], accounts.Accounts.Select(account => account.IsOnline));
        // The canned answer has no tariff, and the account is expected to fall back to "free".
        Assert.Equal("free", accounts.Accounts[2].TariffType);
        Assert.Equal("Ключ не получен. Попробуйте authkey или проверьте пароль.", await AddAsync(accounts, "nokey", "secret"));
    }

    [Fact]
    public async Task SelectStoresTheAccountAndColoursTheShell()
    {
        await ShowAccountsAsync(new AccountProfile { Login = Standart.Login, AuthKey = "std-key-21c9" });
        // Selecting goes to //main and stores the choice: login in Preferences, key in
        // SecureStorage, tariff in Preferences; the shell then takes the Standard tariff colour.
        await app.ExecuteAsync(_accounts.SelectAccountCommand, _accounts.Accounts[0]);
        Assert.Equal("//main", app.Phone.Shell.CurrentState.Location.OriginalString);
        Assert.Equal((Standart.Login, "std-key-21c9", "standart"), (Preferences.Get("login", ""), Secure("authkey"), Preferences.Get("tariff_type", "")));
        Assert.Equal(Resource("PixelTariffStandard"), Shell.GetForegroundColor(app.Phone.Shell));
    }

    [Fact]
    public async Task RemoveAsksThenClearsTheMatchingLegacyPair()
    {
        await ShowAccountsAsync(Mini, Standart);
        Preferences.Set("login", Mini.Login);
        // The legacy pair matches Mini, so removing Mini must also delete it.
        await SecureStorage.Default.SetAsync("authkey", Mini.AuthKey);
        var asked = new List<string>();
        var answer = false;
        // Records each confirmation title and returns the current answer, so the first removal is
        // declined and the second accepted.
        app.Phone.Alert = arguments =>
        {
            asked.Add(arguments.Title);
            return Task.FromResult(answer);
        };
        try
        {
            await app.ExecuteAsync(_accounts.RemoveAccountCommand, _accounts.Accounts[0]);
            Assert.Equal(2, _accounts.Accounts.Count);
            answer = true;
            await app.ExecuteAsync(_accounts.RemoveAccountCommand, _accounts.Accounts[0]);
        }
        finally
        {
            // Restores the declining alert even if an assertion fails, so later tests never
            // confirm anything by accident.
            app.Phone.Alert = _ => Task.FromResult(false);
        }

        Assert.Equal(["Удалить аккаунт", "Удалить аккаунт"], asked);
        Assert.Equal(Standart.Login, Assert.Single(StoredAccounts()).Login);
        Assert.False(Preferences.ContainsKey("login") || Secure("authkey") is not null);
    }

    [Fact]
    public async Task AutoRefreshStopsWhenHiddenAndResumesWhenShown()
    {
        var api = app.Get<ApiService>();
        await ShowAccountsAsync(Standart);
        await app.Phone.RunAsync(() => app.Phone.Shell.GoToAsync("//main"));
        // The switch goes straight through the API while the shell is on //main and the login page
        // is hidden; after six seconds the hidden list must still show offline.
        await api.SwitchServerAsync("127.0.0.1", Standart.Login, "std-key-21c9", "online");
        await Task.Delay(TimeSpan.FromSeconds(6));
        Assert.False(_accounts.Accounts[0].IsOnline);

        // Coming back to //login refreshes once on being shown, and the later six-second wait
        // expects the timer to pick up the offline switch, so it assumes a refresh period shorter
        // than that.
        await app.Phone.RunAsync(() => app.Phone.Shell.GoToAsync("//login"));
        await app.Phone.WhenIdleAsync();
        Assert.True(_accounts.Accounts[0].IsOnline);
        await api.SwitchServerAsync("127.0.0.1", Standart.Login, "std-key-21c9", "offline");
        await Task.Delay(TimeSpan.FromSeconds(6));
        Assert.False(_accounts.Accounts[0].IsOnline);
    }

    [Fact]
    public async Task TariffLookStartsOnLoadAndStopsOnUnload()
    {
        await ShowAccountsAsync(Premium);
        VisualElement flare = null!, flame = null!;
        await app.Phone.RunAsync(() =>
        {
            // The animated views are looked up inside the CollectionView, taking the last BoxView
            // of the card as the flare.
            var card = app.Phone.Shell.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().Single().GetVisualTreeDescendants();
            flare = card.OfType<BoxView>().Last();
            flame = card.OfType<Label>().Single(label => label.Text == "🔥 PREMIUM");
            Assert.True(flare.AnimationIsRunning("PremiumFlare") && flame.AnimationIsRunning("PremiumFlame"));
            return Task.CompletedTask;
        });

        // Reloading with no accounts removes the premium card, and its animations must stop on
        // unload.
        await ShowAccountsAsync();
        Assert.False(flare.AnimationIsRunning("PremiumFlare") || flame.AnimationIsRunning("PremiumFlame"));
    }

    private static Color Resource(string key) => (Color)Application.Current!.Resources[key];

    /// <summary>
    /// Blocks on the async SecureStorage call so assertions can read it inline; returns null when
    /// the key is absent.
    /// </summary>
    private static string? Secure(string key) => SecureStorage.Default.GetAsync(key).GetAwaiter().GetResult();

    private static List<AccountProfile> StoredAccounts() =>
        JsonSerializer.Deserialize<List<AccountProfile>>(Secure("accounts") ?? "[]")!;

    private async Task ShowAccountsAsync(params AccountProfile[] accounts)
    {
        await app.Phone.RunAsync(async () =>
        {
            // Both stores are cleared before seeding, so values left by earlier tests are gone.
            Preferences.Clear();
            SecureStorage.Default.RemoveAll();
            await SecureStorage.Default.SetAsync("accounts", JsonSerializer.Serialize(accounts));
            await app.Phone.Shell.GoToAsync("//login");
        });
        // Waiting for idle lets any work started by navigation finish before LoadAccountsAsync
        // runs, so the explicit load is the last one to fill the list.
        await app.Phone.WhenIdleAsync();
        await app.Phone.RunAsync(async () =>
        {
            await _accounts.LoadAccountsAsync();
            app.Phone.Show();
        });
    }

    /// <summary>
    /// Returns ErrorMessage after the command completes; null means the account was added.
    /// </summary>
    private async Task<string?> AddAsync(LoginViewModel accounts, string login, string credential)
    {
        await app.Phone.RunAsync(() =>
        {
            accounts.NewLogin = login;
            accounts.NewCredential = credential;
            return Task.CompletedTask;
        });
        await app.ExecuteAsync(accounts.AddAccountCommand);
        return accounts.ErrorMessage;
    }
}
