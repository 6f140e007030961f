// Stand-in for the remote signing services the library calls: A-Trust's seal and identification services,
// Swisscom's All-in Signing Service (AIS) and QuoVadis' signing and PDF services. One process serves the
// services named on the command line, each on its own 127.0.0.1 port:
//   dotnet SigningServices.dll <folder> [seal=PORT] [ident=PORT] [ais=PORT] [quovadis=PORT] [ocsp=PORT] [ais-polls=N]
// Keys and certificates are made at start; the files and passwords a client needs are written into <folder>,
// and <folder>/where.json names them with each service's address.
using System.Net;
using System.Text.Json.Nodes;
using SigningServices;

var dir = Directory.CreateDirectory(args[0]).FullName;
var options = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
var polls = int.Parse(options.Remove("ais-polls", out var n) ? n : "1");
var pki = new Pki(dir);
var where = new JsonObject { ["ca"] = pki.Save("ca.cer", pki.Ca.RawData) };
var apps = new List<WebApplication>();
foreach (var (name, port) in options.Select(o => (o.Key, int.Parse(o.Value))))
{
    var builder = WebApplication.CreateBuilder();
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => { if (name == "ais") Swisscom.UseTls(l, pki); }));
    var app = builder.Build();
    var url = (name == "ais" ? "https" : "http") + "://127.0.0.1:" + port;
    where[name] = name switch
    {
        "seal" => ATrust.MapSeal(app, pki, url),
        "ident" => ATrust.MapIdentification(app, pki, url),
        "ais" => Swisscom.Map(app, pki, url, polls),
        "quovadis" => QuoVadis.Map(app, pki, url),
        "ocsp" => Revocation.Map(app, pki, url),
        _ => throw new ArgumentException("Unknown service " + name)
    };
    apps.Add(app);
}
File.WriteAllText(Path.Combine(dir, "where.json"), where.ToJsonString(new() { WriteIndented = true }));
await Task.WhenAll(apps.Select(a => a.RunAsync()));
