// Stand-in for the hosting panel and the game server node: serves the panel, switch, server API and timer on 127.0.0.1.
using DorvaRa.Panel;

using var server = new PanelServer(args.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "panel.json"));
server.Start();
Console.WriteLine("Панель слушает 127.0.0.1:80, :3303 и порты API серверов; Ctrl+C останавливает.");
Thread.Sleep(Timeout.Infinite);
