// Stand-in (not the real hardware) for the cash-register devices that BrilaTro drives with its own
// protocol code: Hugin PC-Link (HTTPS JSON), Pavo (REST JSON over HTTP and HTTPS), ProPay (WebSocket
// pairing + wss operations), a TCP listener for the InPos reachability probe, and a serial scale on a
// pseudo-terminal pair. Listens on loopback only. A port of 0 turns that device off.
//   dotnet run --project stubs/Devices -- [--hugin 4443] [--pavo-https 4567] [--pavo-http 4568]
//       [--propay-pair 3001] [--propay-wss 3002] [--inpos 2005] [--scale /dev/ttyS90]
//       [--scale-format S|SELES|ISCALE] [--weight 1.234] [--mono-trust 1]
using System.Net;
using System.Net.Sockets;
using Devices;

var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["hugin"] = "4443", ["pavo-https"] = "4567", ["pavo-http"] = "4568", ["propay-pair"] = "3001",
    ["propay-wss"] = "3002", ["inpos"] = "2005", ["scale"] = "/dev/ttyS90", ["scale-format"] = "S", ["weight"] = "1.234", ["mono-trust"] = "1",
};
for (int i = 0; i + 1 < args.Length; i += 2)
    opt[args[i].TrimStart('-')] = args[i + 1];
int Port(string k) => int.Parse(opt[k]);

var certs = new Certs();
var hugin = new Hugin();
var pavo = new Pavo();
var propay = new ProPay(certs.RootPem, Port("propay-wss"));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    void Listen(int port, bool tls) { if (port > 0) k.Listen(IPAddress.Loopback, port, l => { if (tls) l.UseHttps(certs.Leaf); }); }
    Listen(Port("hugin"), true);
    Listen(Port("pavo-https"), true);
    Listen(Port("pavo-http"), false);
    Listen(Port("propay-pair"), false);
    Listen(Port("propay-wss"), true);
});
var app = builder.Build();
app.UseWebSockets();
app.Run(c =>
{
    int p = c.Connection.LocalPort;
    if (p == Port("hugin")) return hugin.Handle(c);
    if (p == Port("pavo-https") || p == Port("pavo-http")) return pavo.Handle(c);
    if (p == Port("propay-pair")) return propay.HandlePair(c);
    if (p == Port("propay-wss")) return propay.HandleOperations(c);
    c.Response.StatusCode = 404;
    return Task.CompletedTask;
});

if (Port("inpos") > 0)
{
    // InPos is driven through its SDK; the program only checks that the register's TCP port answers.
    var inpos = new TcpListener(IPAddress.Loopback, Port("inpos"));
    inpos.Start();
    _ = Task.Run(async () => { while (true) (await inpos.AcceptTcpClientAsync()).Dispose(); });
}
Scale scale = opt["scale"].Length > 0 && opt["scale"] != "0" ? Scale.Start(opt["scale"], opt["scale-format"], opt["weight"]) : null;

Console.WriteLine($"Device stand-ins on 127.0.0.1: Hugin https {opt["hugin"]}, Pavo https {opt["pavo-https"]} / http {opt["pavo-http"]}, " +
    $"ProPay pair ws {opt["propay-pair"]} / wss {opt["propay-wss"]}, InPos tcp {opt["inpos"]}");
Console.WriteLine("TLS leaf SHA1 thumbprint (CERTTHUMBPRINT): " + certs.Leaf.Thumbprint);
string trusted = opt["mono-trust"] != "0" && OperatingSystem.IsLinux() && Port("propay-wss") > 0 ? certs.TrustForMono() : null;
if (trusted != null) Console.WriteLine("Root CA in Mono's trust store until exit: " + trusted);
app.Lifetime.ApplicationStopping.Register(() =>
{
    scale?.Dispose();
    if (trusted != null) File.Delete(trusted);
});
app.Run();
