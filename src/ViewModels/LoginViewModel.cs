/*
 * Manages the saved panel accounts on the login screen, keeping up to five entries in an
 * observable collection stored as JSON in secure storage and refreshed with server status from
 * ApiService. Adding an account tries the credential first as an auth key and then as a password,
 * and keeps whichever worked. Selecting an account writes its login, key and tariff to preferences
 * and secure storage, then navigates to the main route. IsBusy gates the public operations and
 * most commands, so UpdateCommandState must run whenever IsBusy or the collection changes for the
 * buttons to enable and disable correctly.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using DorvaRa.Models;
using DorvaRa.Services;

namespace DorvaRa.ViewModels;

public sealed class LoginViewModel : BaseViewModel
{
    /// <summary>
    /// Preference key holding the selected account's normalized tariff; it is removed together with
    /// the standalone login entry when that account is deleted.
    /// </summary>
    private const string TariffTypeKey = "tariff_type";
    /// <summary>
    /// Upper bound enforced through CanAddAccount; reaching it hides the add panel and disables
    /// both add commands.
    /// </summary>
    private const int MaxAccounts = 5;
    /// <summary>
    /// Secure-storage key for the JSON list of AccountProfile; if the list is found in preferences,
    /// MoveToSecureStorageAsync moves it over first.
    /// </summary>
    private const string AccountsKey = "accounts";
    private readonly ApiService _apiService;
    private bool _isAddPanelVisible;
    private string _newLogin = string.Empty;
    private string _newCredential = string.Empty;
    private bool _isCredentialHidden = true;
    /// <summary>
    /// New accounts are inserted at index 0; every change raises OnAccountsChanged, which refreshes
    /// the derived flags and command states.
    /// </summary>
    public ObservableCollection<AccountItem> Accounts { get; } = new();

    public LoginViewModel(ApiService apiService)
    {
        _apiService = apiService;
        Accounts.CollectionChanged += OnAccountsChanged;
        // The CanExecute predicates read IsBusy or the account count, which the commands do not
        // observe themselves; UpdateCommandState makes them re-query.
        ToggleAddPanelCommand = new Command(ToggleAddPanel, () => CanAddAccount);
        AddAccountCommand = new Command(async () => await AddAccountAsync(), () => IsNotBusy && CanAddAccount);
        SelectAccountCommand = new Command<AccountItem>(async account => await SelectAccountAsync(account), account => account is not null && IsNotBusy);
        RemoveAccountCommand = new Command<AccountItem>(async account => await RemoveAccountAsync(account), account => account is not null && IsNotBusy);
        ToggleCredentialVisibilityCommand = new Command(ToggleCredentialVisibility);
    }

    public string NewLogin
    {
        get => _newLogin;
        set => SetProperty(ref _newLogin, value);
    }

    public string NewCredential
    {
        get => _newCredential;
        set => SetProperty(ref _newCredential, value);
    }

    public bool IsAddPanelVisible
    {
        get => _isAddPanelVisible;
        set => SetProperty(ref _isAddPanelVisible, value);
    }

    public bool IsCredentialHidden
    {
        get => _isCredentialHidden;
        set
        {
            // CredentialToggleText depends on this value, so its change is raised only when
            // SetProperty reports a change.
            if (SetProperty(ref _isCredentialHidden, value))
            {
                OnPropertyChanged(nameof(CredentialToggleText));
            }
        }
    }

    public string CredentialToggleText => IsCredentialHidden ? "ПОКАЗ" : "СКРЫТЬ";

    public bool HasAccounts => Accounts.Count > 0;

    public bool ShowEmptyState => Accounts.Count == 0;

    public bool CanAddAccount => Accounts.Count < MaxAccounts;

    public ICommand ToggleAddPanelCommand { get; }

    public ICommand AddAccountCommand { get; }

    public ICommand SelectAccountCommand { get; }

    public ICommand RemoveAccountCommand { get; }

    public ICommand ToggleCredentialVisibilityCommand { get; }

    /// <summary>
    /// Rebuilds Accounts from storage, falls back to the standalone login when the stored list is
    /// empty, then queries status for every entry. It returns at once if another operation holds
    /// IsBusy, and errors set ErrorMessage rather than propagate.
    /// </summary>
    public async Task LoadAccountsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        UpdateCommandState();

        try
        {
            // Cleared first so repeated loads do not duplicate entries; each entry starts offline
            // with "-" until the refresh below fills in its status.
            Accounts.Clear();
            var storedAccounts = await LoadAccountsFromStorageAsync();
            foreach (var profile in storedAccounts)
            {
                Accounts.Add(new AccountItem
                {
                    Login = profile.Login,
                    AuthKey = profile.AuthKey,
                    Password = profile.Password,
                    PlayersDisplay = "-",
                    IsOnline = false
                });
            }

            if (Accounts.Count == 0)
            {
                // The standalone login and key pair is imported only when the stored list is
                // empty.
                await TryMigrateLegacyAccountAsync();
            }

            await RefreshAccountStatusesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ToUserMessage(ex);
        }
        finally
        {
            IsBusy = false;
            UpdateCommandState();
        }
    }

    public async Task RefreshStatusesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        UpdateCommandState();

        try
        {
            await RefreshAccountStatusesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ToUserMessage(ex);
        }
        finally
        {
            IsBusy = false;
            UpdateCommandState();
        }
    }

    /// <summary>
    /// Refreshes without touching IsBusy or ErrorMessage and swallows every exception, so it can
    /// run while another operation holds IsBusy; callers get no signal of failure.
    /// </summary>
    public async Task RefreshStatusesSilentlyAsync()
    {
        try
        {
            await RefreshAccountStatusesAsync();
        }
        catch
        {
            // Ignore refresh failures.
        }
    }

    private void ToggleAddPanel()
    {
        if (!CanAddAccount)
        {
            return;
        }

        IsAddPanelVisible = !IsAddPanelVisible;
    }

    private void ToggleCredentialVisibility()
    {
        IsCredentialHidden = !IsCredentialHidden;
    }

    /// <summary>
    /// Validates the trimmed input, authorizes, and resolves the key. It then updates the entry
    /// with the same login in place or inserts a new entry at the top, saves the list and clears
    /// the form. Every early return leaves the form filled so the user can correct it.
    /// </summary>
    private async Task AddAccountAsync()
    {
        if (IsBusy || !CanAddAccount)
        {
            return;
        }

        ErrorMessage = null;

        // The ?. handles a binding that sets the field to null.
        var login = NewLogin?.Trim() ?? string.Empty;
        var credential = NewCredential?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(credential))
        {
            ErrorMessage = "Введите логин и ключ или пароль.";
            return;
        }

        IsBusy = true;
        UpdateCommandState();

        try
        {
            // The credential is tried as an auth key first and as a password second.
            var auth = await AuthorizeWithCredentialAsync(login, credential);
            var response = auth.Response;
            if (!IsAuthorized(response))
            {
                ErrorMessage = "Не удалось авторизоваться.";
                return;
            }

            // A credential that worked as a key already is the key; after a password login the key
            // has to come from the response.
            var authKey = ResolveAuthKey(response, auth.AuthKeyOverride);
            if (string.IsNullOrWhiteSpace(authKey))
            {
                ErrorMessage = "Ключ не получен. Попробуйте authkey или проверьте пароль.";
                return;
            }
            // A login already in the list, matched case-insensitively, gets its credentials
            // replaced instead of a duplicate entry, so re-adding does not count toward the limit
            // of five.
            var existing = Accounts.FirstOrDefault(item => item.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.AuthKey = authKey;
                // StoredPassword is empty when the credential worked as a key, so any earlier
                // password is cleared.
                existing.Password = auth.StoredPassword;
                await UpdateAccountStatusAsync(existing, response);
            }
            else
            {
                var account = new AccountItem
                {
                    Login = login,
                    AuthKey = authKey,
                    Password = auth.StoredPassword
                };

                Accounts.Insert(0, account);
                await UpdateAccountStatusAsync(account, response);
            }
            // Saved only after the collection changed; none of the early returns above writes to
            // storage.
            await SaveAccountsToStorageAsync();

            NewLogin = string.Empty;
            NewCredential = string.Empty;
            IsAddPanelVisible = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = ToUserMessage(ex);
        }
        finally
        {
            IsBusy = false;
            UpdateCommandState();
        }
    }

    /// <summary>
    /// Writes the chosen account to the standalone login and authkey entries and the tariff
    /// preference. It applies the tariff style when the shell is AppShell, then navigates to the
    /// absolute main route.
    /// </summary>
    private async Task SelectAccountAsync(AccountItem account)
    {
        if (IsBusy || account is null)
        {
            return;
        }

        Preferences.Set("login", account.Login);
        await SecureStorage.Default.SetAsync("authkey", account.AuthKey);
        Preferences.Set(TariffTypeKey, account.TariffType ?? string.Empty);
        if (Shell.Current is AppShell shell)
        {
            shell.ApplyTariffStyle(account.TariffType);
        }
        await Shell.Current.GoToAsync("//main");
    }

    /// <summary>
    /// Asks for confirmation, and with no page to show it on the removal counts as declined. After
    /// removal the list is saved, and the standalone entries are cleared if they belong to this
    /// account, so the migration in LoadAccountsAsync cannot bring the account back.
    /// </summary>
    private async Task RemoveAccountAsync(AccountItem account)
    {
        if (IsBusy || account is null)
        {
            return;
        }

        var page = Shell.Current ?? Application.Current?.MainPage;
        var confirmed = page is not null && await page.DisplayAlert("Удалить аккаунт", "Точно удалить аккаунт?", "Да", "Нет");
        if (!confirmed)
        {
            return;
        }

        ErrorMessage = null;
        Accounts.Remove(account);
        await SaveAccountsToStorageAsync();
        await ClearLegacyAccountIfMatchesAsync(account);
        UpdateCommandState();
    }

    /// <summary>
    /// Queries every account concurrently and waits for all of them. Each task catches its own
    /// exceptions and resets that account to offline, so one failing host does not abort the rest.
    /// A key takes precedence over a password, and an account with neither is reset without a
    /// request.
    /// </summary>
    private async Task RefreshAccountStatusesAsync()
    {
        var tasks = Accounts.Select(async account =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(account.AuthKey) && string.IsNullOrWhiteSpace(account.Password))
                {
                    account.IsOnline = false;
                    account.PlayersDisplay = "-";
                    account.IsExpired = false;
                    return;
                }

                ClientResponse? response;
                if (!string.IsNullOrWhiteSpace(account.AuthKey))
                {
                    response = await _apiService.GetClientAsync(account.Login, account.AuthKey);
                }
                else
                {
                    response = await _apiService.GetClientWithPasswordAsync(account.Login, account.Password);
                }

                if (IsAuthorized(response))
                {
                    await UpdateAccountStatusAsync(account, response!);
                }
                else
                {
                    account.IsOnline = false;
                    account.PlayersDisplay = "-";
                    account.IsExpired = false;
                }
            }
            catch
            {
                account.IsOnline = false;
                account.PlayersDisplay = "-";
                account.IsExpired = false;
            }
        });

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Synchronous despite returning a Task. Online state comes from IsOnline, expiry from a status
    /// of stop, and the player count from online/max, so 3 and 20 give "3/20".
    /// </summary>
    private static Task UpdateAccountStatusAsync(AccountItem account, ClientResponse response)
    {
        var connection = response.Data?.ServerStatus?.Connection;
        var onOff = response.Data?.Server?.Onoff;
        var status = response.Data?.Server?.Status;
        var tariff = response.Data?.Server?.Type;

        account.IsOnline = IsOnline(connection, onOff, status);
        // A missing status counts as not expired.
        account.IsExpired = status?.Equals("stop", StringComparison.OrdinalIgnoreCase) ?? false;
        account.TariffType = NormalizeTariffType(tariff);
        var online = response.Data?.ServerStatus?.Players?.Online?.ToString() ?? "-";
        var max = response.Data?.ServerStatus?.Players?.Max?.ToString() ?? "-";
        account.PlayersDisplay = BuildPlayersDisplay(online, max);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty tariff becomes free, and standard is folded into the spelling standart. Other
    /// values pass through trimmed and lowercased, so " Gold " becomes gold.
    /// </summary>
    private static string? NormalizeTariffType(string? tariff)
    {
        if (string.IsNullOrWhiteSpace(tariff))
        {
            return "free";
        }

        return tariff.Trim().ToLowerInvariant() switch
        {
            "mini" => "mini",
            "standard" => "standart",
            "standart" => "standart",
            "premium" => "premium",
            "free" => "free",
            _ => tariff.Trim().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Moves both keys out of preferences first, so values written there are picked up once and
    /// afterwards read only from secure storage. Missing, blank or malformed JSON yields an empty
    /// list rather than an error.
    /// </summary>
    private async Task<IReadOnlyList<AccountProfile>> LoadAccountsFromStorageAsync()
    {
        await MoveToSecureStorageAsync(AccountsKey);
        await MoveToSecureStorageAsync("authkey");
        var json = await SecureStorage.Default.GetAsync(AccountsKey);
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<AccountProfile>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<AccountProfile>>(json) ?? new List<AccountProfile>();
        }
        catch (JsonException)
        {
            return Array.Empty<AccountProfile>();
        }
    }

    /// <summary>
    /// Writes only login, key and password and overwrites the whole list each time; the status
    /// fields are recomputed after every load.
    /// </summary>
    private async Task SaveAccountsToStorageAsync()
    {
        var profiles = Accounts.Select(item => new AccountProfile
        {
            Login = item.Login,
            AuthKey = item.AuthKey,
            Password = item.Password
        }).ToList();
        var json = JsonSerializer.Serialize(profiles);
        await SecureStorage.Default.SetAsync(AccountsKey, json);
    }

    /// <summary>
    /// Copies before removing, so if SetAsync throws, the preference stays in place for the next
    /// attempt.
    /// </summary>
    private static async Task MoveToSecureStorageAsync(string key)
    {
        if (Preferences.ContainsKey(key))
        {
            await SecureStorage.Default.SetAsync(key, Preferences.Get(key, string.Empty));
            Preferences.Remove(key);
        }
    }

    private async Task ClearLegacyAccountIfMatchesAsync(AccountItem account)
    {
        var storedLogin = Preferences.Get("login", string.Empty);
        var storedKey = await SecureStorage.Default.GetAsync("authkey") ?? string.Empty;
        // The login is compared case-insensitively, as in the duplicate check, and the key is
        // compared exactly.
        if (string.Equals(storedLogin, account.Login, StringComparison.OrdinalIgnoreCase)
            && string.Equals(storedKey, account.AuthKey, StringComparison.Ordinal))
        {
            Preferences.Remove("login");
            SecureStorage.Default.Remove("authkey");
            Preferences.Remove(TariffTypeKey);
        }
    }

    /// <summary>
    /// Imports the standalone login and key as one account and saves the list, so later loads find
    /// it in the stored list instead.
    /// </summary>
    private async Task TryMigrateLegacyAccountAsync()
    {
        var login = Preferences.Get("login", string.Empty);
        var authKey = await SecureStorage.Default.GetAsync("authkey") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(authKey))
        {
            return;
        }

        Accounts.Add(new AccountItem
        {
            Login = login,
            AuthKey = authKey
        });
        await SaveAccountsToStorageAsync();
    }

    /// <summary>
    /// Raised by Clear, Add, Insert and Remove alike. The add panel is forced closed once the limit
    /// is reached, so it cannot stay open while adding is disabled.
    /// </summary>
    private void OnAccountsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(CanAddAccount));
        if (!CanAddAccount)
        {
            IsAddPanelVisible = false;
        }
        UpdateCommandState();
    }

    private void UpdateCommandState()
    {
        ((Command)ToggleAddPanelCommand).ChangeCanExecute();
        ((Command)AddAccountCommand).ChangeCanExecute();
        ((Command)SelectAccountCommand).ChangeCanExecute();
        ((Command)RemoveAccountCommand).ChangeCanExecute();
    }

    /// <summary>
    /// If the key lookup does not authorize, the credential is retried as a password. A credential
    /// that worked as a key is returned as AuthKeyOverride; otherwise it is returned as
    /// StoredPassword. The second response is returned whether or not it authorized, and the caller
    /// checks it.
    /// </summary>
    private async Task<AuthResult> AuthorizeWithCredentialAsync(string login, string credential)
    {
        var response = await _apiService.GetClientAsync(login, credential);
        if (IsAuthorized(response))
        {
            return new AuthResult(response!, credential, string.Empty);
        }

        var passwordResponse = await _apiService.GetClientWithPasswordAsync(login, credential);
        return new AuthResult(passwordResponse!, string.Empty, credential);
    }

    private readonly record struct AuthResult(ClientResponse Response, string AuthKeyOverride, string StoredPassword);

    private static string ResolveAuthKey(ClientResponse response, string authKeyOverride)
    {
        if (!string.IsNullOrWhiteSpace(authKeyOverride))
        {
            return authKeyOverride;
        }

        return response.Auth?.AuthKey ?? response.AuthKey ?? response.Data?.User?.AuthKey ?? response.Data?.User?.AuthKeyAlt ?? string.Empty;
    }

    /// <summary>
    /// Any one signal is enough: an explicit authorized flag, Success, a non-empty key at either
    /// location, or a user login in the data.
    /// </summary>
    private static bool IsAuthorized(ClientResponse? response)
    {
        if (response is null)
        {
            return false;
        }

        if (response.Auth?.Authorized == true)
        {
            return true;
        }

        if (response.Success)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(response.Auth?.AuthKey) || !string.IsNullOrWhiteSpace(response.AuthKey))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(response.Data?.User?.Login);
    }

    /// <summary>
    /// The first non-empty source decides: connection, then onOff, each of which must equal online.
    /// Only when both are empty does a status of start count, so connection "offline" with status
    /// "start" is offline.
    /// </summary>
    private static bool IsOnline(string? connection, string? onOff, string? status)
    {
        if (!string.IsNullOrWhiteSpace(connection))
        {
            return connection.Equals("online", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(onOff))
        {
            return onOff.Equals("online", StringComparison.OrdinalIgnoreCase);
        }

        return !string.IsNullOrWhiteSpace(status) && status.Equals("start", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either part blank gives "-"; otherwise the result is online/max, for example 5 and 10 give
    /// "5/10".
    /// </summary>
    private static string BuildPlayersDisplay(string online, string max)
    {
        if (string.IsNullOrWhiteSpace(online) || string.IsNullOrWhiteSpace(max))
        {
            return "-";
        }

        return $"{online}/{max}";
    }
}
