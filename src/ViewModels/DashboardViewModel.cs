/*
 * Backs the server dashboard. LoadAsync reads the saved login and the secure auth key, fetches the
 * client record through ApiService and copies it into string properties, using "-" for anything
 * missing. The auth key and server token are kept in fields for the toggle and console calls, so
 * those use whatever the last load stored; before any load, that is empty or "-". Commands run
 * through RunBusyAsync, which drops a call while another is busy, clears the previous error and
 * turns any exception into ErrorMessage.
 */
using System.Windows.Input;
using DorvaRa.Services;

namespace DorvaRa.ViewModels;

public sealed class DashboardViewModel : BaseViewModel
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Reloaded from SecureStorage on every load and sent with each on/off switch.
    /// </summary>
    private string _authKey = string.Empty;
    /// <summary>
    /// Server token from the last load, used only for console commands; empty when the reply had
    /// none.
    /// </summary>
    private string _apiToken = string.Empty;
    private string _userLogin = "-";
    private string _balance = "-";
    private string _tariff = "-";
    private string _remainingTime = "-";
    private string _serverStatus = "-";
    private string _serverOnOff = "-";
    private string _serverConnection = "-";
    private string _playersOnline = "-";
    private string _playersMax = "-";
    private string _serverIp = "-";
    private string _serverPortApi = "-";
    private string _consoleCommand = string.Empty;
    private string _consoleResponse = string.Empty;

    public DashboardViewModel(ApiService apiService)
    {
        _apiService = apiService;
        // The toggle and the console command reach RunBusyAsync through their own paths; refresh
        // goes through LoadAsync with showBusy true, which wraps itself, so all three share one
        // busy guard.
        ToggleServerCommand = new Command(async () => await RunBusyAsync(ToggleServerAsync));
        RefreshCommand = new Command(async () => await LoadAsync(true, true));
        SendConsoleCommand = new Command(async () => await SendConsoleAsync());
    }

    public string UserLogin
    {
        get => _userLogin;
        set => SetProperty(ref _userLogin, value);
    }

    public string Balance
    {
        get => _balance;
        set => SetProperty(ref _balance, value);
    }

    public string Tariff
    {
        get => _tariff;
        set => SetProperty(ref _tariff, value);
    }

    public string RemainingTime
    {
        get => _remainingTime;
        set => SetProperty(ref _remainingTime, value);
    }

    public string ServerStatus
    {
        get => _serverStatus;
        set => SetProperty(ref _serverStatus, value);
    }

    public string ServerOnOff
    {
        get => _serverOnOff;
        set
        {
            // ToggleButtonText is derived from ServerOnOff, so it is announced only when
            // ServerOnOff really changes.
            if (SetProperty(ref _serverOnOff, value))
            {
                OnPropertyChanged(nameof(ToggleButtonText));
            }
        }
    }

    public string ServerConnection
    {
        get => _serverConnection;
        set => SetProperty(ref _serverConnection, value);
    }

    public string PlayersOnline
    {
        get => _playersOnline;
        set => SetProperty(ref _playersOnline, value);
    }

    public string PlayersMax
    {
        get => _playersMax;
        set => SetProperty(ref _playersMax, value);
    }

    public string ServerIp
    {
        get => _serverIp;
        set => SetProperty(ref _serverIp, value);
    }

    public string ServerPortApi
    {
        get => _serverPortApi;
        set => SetProperty(ref _serverPortApi, value);
    }

    public string ConsoleCommand
    {
        get => _consoleCommand;
        set => SetProperty(ref _consoleCommand, value);
    }

    public string ConsoleResponse
    {
        get => _consoleResponse;
        set => SetProperty(ref _consoleResponse, value);
    }

    public string ToggleButtonText => IsServerOn ? "Выключить сервер" : "Включить сервер";

    public ICommand ToggleServerCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand SendConsoleCommand { get; }

    /// <summary>
    /// Only "online", ignoring case, counts as on; "-", "offline" or any other text shows the
    /// switch-on label.
    /// </summary>
    private bool IsServerOn => ServerOnOff.Equals("online", StringComparison.OrdinalIgnoreCase);

    public async Task LoadAsync(bool showBusy, bool loadRemainingTime)
    {
        // With showBusy, the method re-enters itself with false inside RunBusyAsync, so the body
        // runs once under busy and error handling and is skipped when already busy. With false,
        // exceptions reach the caller.
        if (showBusy)
        {
            await RunBusyAsync(() => LoadAsync(false, loadRemainingTime));
            return;
        }

        var login = Preferences.Get("login", string.Empty);
        _authKey = await SecureStorage.Default.GetAsync("authkey") ?? string.Empty;
        // A null response leaves every field at "-", except UserLogin, which falls back to the
        // saved login.
        var response = await _apiService.GetClientAsync(login, _authKey);
        var server = response?.Data?.Server;
        var serverStatus = response?.Data?.ServerStatus;

        UserLogin = response?.Data?.User?.Login ?? login;
        // Formatted with the current culture, so the decimal separator follows the device
        // settings.
        Balance = response?.Data?.User?.Balance?.ToString() ?? "-";
        Tariff = server?.Type ?? "-";
        ServerStatus = server?.Status ?? "-";
        ServerOnOff = server?.Onoff ?? "-";
        ServerConnection = serverStatus?.Connection ?? "-";
        PlayersOnline = serverStatus?.Players?.Online?.ToString() ?? "-";
        PlayersMax = serverStatus?.Players?.Max?.ToString() ?? "-";
        ServerIp = server?.Ip ?? "-";
        ServerPortApi = server?.PortApi ?? "-";
        _apiToken = server?.Token ?? string.Empty;

        // When skipped, RemainingTime keeps its previous value, starting at "-".
        if (loadRemainingTime && server?.Ip is not null)
        {
            RemainingTime = await _apiService.GetRemainingTimeAsync(server.Ip, UserLogin);
        }
    }

    private async Task ToggleServerAsync()
    {
        // Requests the opposite of the current state; for example, ServerOnOff "online" sends
        // "offline". The reload passes false twice because this already runs inside RunBusyAsync
        // and does not need the remaining time again.
        await _apiService.SwitchServerAsync(ServerIp, UserLogin, _authKey, IsServerOn ? "offline" : "online");
        await LoadAsync(false, false);
    }

    private async Task SendConsoleAsync()
    {
        // Empty or whitespace input sets the error without touching the busy flag or calling the
        // server.
        var command = ConsoleCommand?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(command))
        {
            ErrorMessage = "Введите команду.";
            return;
        }

        // ConsoleResponse is replaced only when the call returns; on an exception, the previous
        // response stays and ErrorMessage is set.
        await RunBusyAsync(async () => ConsoleResponse = await _apiService.SendConsoleCommandAsync(ServerIp, ServerPortApi, _apiToken, command));
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        // A call made while busy is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ErrorMessage = ToUserMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
