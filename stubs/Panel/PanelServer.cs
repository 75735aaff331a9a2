// Stand-in for the hosting panel, the game server node and its API: answers from the accounts in panel.json.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorvaRa.Panel;

public sealed class PanelServer : IDisposable
{
    private const string ServerIp = "127.0.0.1";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly PanelData _data;

    public PanelServer(string dataPath)
    {
        _data = JsonSerializer.Deserialize<PanelData>(File.ReadAllText(dataPath), JsonOptions)!;
        _listener.Prefixes.Add($"http://{ServerIp}:80/");
        _listener.Prefixes.Add($"http://{ServerIp}:3303/");
        foreach (var port in _data.Accounts.Select(account => account.PortApi).Distinct())
        {
            _listener.Prefixes.Add($"http://{ServerIp}:{port}/");
        }
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                lock (_data)
                {
                    Answer(context);
                }
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Answer(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        var port = context.Request.Url!.Port.ToString();
        var (status, body) = context.Request.Url.AbsolutePath switch
        {
            "/user/admin/clients.php" when port == "80" => Client(query["login"], query["authkey"], query["pass"]),
            "/host2/switch.php" when port == "80" => Switch(query["login"], query["authkey"], query["status"]),
            "/v3/server/rawcmd" => RawCommand(port, query["token"], query["cmd"] ?? string.Empty),
            "/" when port == "3303" => TimeEnd(query["token"], query["commands"], query["user"]),
            _ => (404, "not found")
        };

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private Account? Find(string? login, string? authKey, string? password = null) =>
        _data.Accounts.FirstOrDefault(account => account.Login == login
            && ((authKey is not null && account.AuthKey == authKey) || (password is not null && account.Password == password)));

    private (int, string) Client(string? login, string? authKey, string? password)
    {
        var account = Find(login, authKey, password);
        if (account is null)
        {
            return (401, """{"success":false,"auth":{"authorized":false}}""");
        }

        var running = account.Online && !account.Expired;
        var answer = new JsonObject
        {
            ["success"] = true,
            ["auth"] = new JsonObject { ["authorized"] = true, ["authKey"] = password is null ? null : account.AuthKey },
            ["data"] = new JsonObject
            {
                ["user"] = new JsonObject { ["login"] = account.Login, ["balance"] = account.Balance },
                ["server"] = new JsonObject
                {
                    ["onoff"] = account.Online ? "online" : "offline",
                    ["status"] = account.Expired ? "stop" : "start",
                    ["type"] = account.Tariff,
                    ["ip"] = ServerIp,
                    ["portApi"] = account.PortApi,
                    ["token"] = account.Token
                },
                ["serverStatus"] = new JsonObject
                {
                    ["connection"] = running ? "online" : "offline",
                    ["players"] = new JsonObject { ["online"] = running ? account.Players.Count : 0, ["max"] = account.MaxPlayers }
                }
            }
        };
        return (200, answer.ToJsonString());
    }

    private (int, string) Switch(string? login, string? authKey, string? status)
    {
        var account = Find(login, authKey);
        if (account is null)
        {
            return (401, "not authorized");
        }

        if (account.Expired)
        {
            return (403, "tariff expired");
        }

        account.Online = status == "online";
        return (200, account.Online ? "server started" : "server stopped");
    }

    private (int, string) RawCommand(string port, string? token, string command)
    {
        var account = _data.Accounts.FirstOrDefault(account => account.PortApi == port && account.Token == token);
        if (account is null)
        {
            return (401, "invalid token");
        }

        if (!account.Online || account.Expired)
        {
            return (503, "server is offline");
        }

        return command.Split(' ', 2) switch
        {
            ["list"] => (200, $"There are {account.Players.Count} of a max of {account.MaxPlayers} players online: {string.Join(", ", account.Players)}"),
            ["say", var text] => (200, $"[Server] {text}"),
            _ => (200, $"> {command}")
        };
    }

    private (int, string) TimeEnd(string? token, string? commands, string? user)
    {
        var account = _data.Accounts.FirstOrDefault(account => account.Login == user);
        if (token != _data.TimerToken || commands != "timeend" || account is null)
        {
            return (400, "bad request");
        }

        var left = account.EndDate - DateTimeOffset.UtcNow;
        if (left < TimeSpan.Zero)
        {
            left = TimeSpan.Zero;
        }

        var answer = new JsonObject
        {
            ["left"] = $"{left.Hours:D2}:{left.Minutes:D2}",
            ["end"] = account.EndDate.ToString("yyyy-MM-dd HH:mm"),
            ["endday"] = left.Days
        };
        return (200, answer.ToJsonString());
    }

    private sealed class PanelData
    {
        public string TimerToken { get; set; } = string.Empty;

        public List<Account> Accounts { get; set; } = [];
    }

    private sealed class Account
    {
        public string Login { get; set; } = string.Empty;

        public string AuthKey { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public decimal Balance { get; set; }

        public string Tariff { get; set; } = string.Empty;

        public DateTimeOffset EndDate { get; set; }

        public bool Online { get; set; }

        public List<string> Players { get; set; } = [];

        public int MaxPlayers { get; set; }

        public string PortApi { get; set; } = string.Empty;

        public string Token { get; set; } = string.Empty;

        public bool Expired => EndDate < DateTimeOffset.UtcNow;
    }
}
