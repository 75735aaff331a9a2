/*
 * Gives view models busy and error state, where the derived IsNotBusy and HasError are announced
 * each time their source actually changes. It also turns exceptions into short messages that can
 * be shown to the user.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace DorvaRa.ViewModels;

public abstract class BaseViewModel : BindableObject
{
    private bool _isBusy;
    private string? _errorMessage;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// HttpRequestException and TaskCanceledException are matched by type first. HttpClient
    /// timeouts surface as the latter. Other exceptions are matched by their message text for
    /// connection failures; otherwise their own message is shown, or a generic one when it is
    /// blank.
    /// </summary>
    protected static string ToUserMessage(Exception ex)
    {
        if (ex is HttpRequestException)
        {
            return "Нет соединения с сервером.";
        }

        if (ex is TaskCanceledException)
        {
            return "Время ожидания истекло.";
        }

        var message = ex.Message ?? string.Empty;
        if (message.Contains("Socket closed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ConnectFailure", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Connection failure", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Connectio failure", StringComparison.OrdinalIgnoreCase))
        {
            return "Нет соединения с сервером.";
        }

        return string.IsNullOrWhiteSpace(message) ? "Произошла ошибка." : message;
    }

    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the values equal, so
    /// callers announce dependent properties only on a real change. propertyName defaults to the
    /// name of the calling property.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
