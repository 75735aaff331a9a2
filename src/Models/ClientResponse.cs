/*
 * Shapes the client JSON reply into a success flag, an auth block and a data block holding the
 * user, the server and its live status. Every member except Success is nullable, so parts absent
 * from the reply deserialize as null, and callers read them through null-conditional chains.
 */
using System.Text.Json.Serialization;

namespace DorvaRa.Models;

public sealed class ClientResponse
{
    public bool Success { get; set; }

    /// <summary>
    /// An auth key can arrive in several places: here at the top level, inside Auth, or on the user
    /// under either of two spellings.
    /// </summary>
    public string? AuthKey { get; set; }

    public ClientAuth? Auth { get; set; }

    public ClientData? Data { get; set; }
}

public sealed class ClientAuth
{
    public bool Authorized { get; set; }

    public string? AuthKey { get; set; }
}

public sealed class ClientData
{
    public ClientUser? User { get; set; }

    public ClientServer? Server { get; set; }

    public ClientServerStatus? ServerStatus { get; set; }
}

public sealed class ClientUser
{
    public string? Login { get; set; }

    public string? AuthKey { get; set; }

    /// <summary>
    /// Binds the key spelled exactly "auth_key"; AuthKey above is matched by its property name, so
    /// a reply may fill either one.
    /// </summary>
    [JsonPropertyName("auth_key")]
    public string? AuthKeyAlt { get; set; }

    public decimal? Balance { get; set; }
}

public sealed class ClientServer
{
    /// <summary>
    /// Compared with "online", ignoring case, to decide whether the server counts as running.
    /// </summary>
    public string? Onoff { get; set; }

    public string? Status { get; set; }

    public string? Type { get; set; }

    public string? Ip { get; set; }

    public string? PortApi { get; set; }

    public string? Token { get; set; }
}

public sealed class ClientServerStatus
{
    public string? Connection { get; set; }

    public ClientPlayers? Players { get; set; }
}

public sealed class ClientPlayers
{
    /// <summary>
    /// A null count is shown as "-" rather than zero.
    /// </summary>
    public int? Online { get; set; }

    public int? Max { get; set; }
}
