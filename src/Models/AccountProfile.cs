/*
 * Plain login, auth key and password record with no change notification; all three start as empty
 * strings.
 */
namespace DorvaRa.Models;

public sealed class AccountProfile
{
    public string Login { get; set; } = string.Empty;

    public string AuthKey { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
