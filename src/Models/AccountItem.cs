/*
 * Bindable account entry whose four status properties raise PropertyChanged on every set, even
 * when the new value equals the old one, so bound views refresh each time they are assigned.
 */
namespace DorvaRa.Models;

public sealed class AccountItem : BindableObject
{
    private bool _isOnline;
    /// <summary>
    /// Shows "-" until a player count is assigned.
    /// </summary>
    private string _playersDisplay = "-";
    private bool _isExpired;
    private string? _tariffType;

    /// <summary>
    /// Login, AuthKey and Password raise no change notification, so a bound view does not update
    /// when they are changed after binding.
    /// </summary>
    public string Login { get; set; } = string.Empty;

    public string AuthKey { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public bool IsOnline
    {
        get => _isOnline;
        set
        {
            _isOnline = value;
            OnPropertyChanged();
        }
    }

    public string PlayersDisplay
    {
        get => _playersDisplay;
        set
        {
            _playersDisplay = value;
            OnPropertyChanged();
        }
    }

    public bool IsExpired
    {
        get => _isExpired;
        set
        {
            _isExpired = value;
            OnPropertyChanged();
        }
    }

    public string? TariffType
    {
        get => _tariffType;
        set
        {
            _tariffType = value;
            OnPropertyChanged();
        }
    }
}
