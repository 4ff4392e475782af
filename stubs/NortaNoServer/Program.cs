// Stand-in for the NortaNo server (not the real service): the four activation endpoints that
// HttpNortaNoActivationClient calls, on 127.0.0.1. As a licence server it always refuses: the
// licence trust it serves is the public half of a key whose private half it never keeps, it creates
// pairing sessions but never approves them (polls answer pending until the session expires, and
// rejected for a code or device it does not know), and it refuses every refresh.
// Usage: NortaNoServer.exe [port]; with no port it takes a free one. It prints its address.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

var port = args.Length > 0 ? int.Parse(args[0]) : FreePort();
var address = $"http://127.0.0.1:{port}/";
var publicKeyPem = CreatePublicKeyPem();
var sessions = new Dictionary<string, (string DeviceId, DateTimeOffset ExpiresAt)>();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var pairingLifetime = TimeSpan.FromSeconds(10);
var random = new Random();

var listener = new HttpListener();
listener.Prefixes.Add(address);
listener.Start();
Console.WriteLine(address);

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var path = request.Url.AbsolutePath.Trim('/');
    // The body is read whole before any answer, as a client may wait until it has sent it all.
    var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    (int Status, object Body) answer = (request.HttpMethod, path) switch
    {
        ("GET", "api/blw/licenses/public-key") => (200, new { publicKeyPem, keyId = "nortano-stand-in", algorithm = "RS256" }),
        ("POST", "api/blw/pairing-sessions") => CreateSession(JsonDocument.Parse(body).RootElement.GetProperty("deviceId").GetString()),
        ("GET", _) when path.StartsWith("api/blw/pairing-sessions/", StringComparison.Ordinal) =>
            Poll(Uri.UnescapeDataString(path.Substring("api/blw/pairing-sessions/".Length)), request.QueryString["deviceId"]),
        ("POST", "api/blw/licenses/refresh") => (403, new { message = "This license server refuses every refresh." }),
        _ => (404, new { message = "Not found." })
    };
    var bytes = JsonSerializer.SerializeToUtf8Bytes(answer.Body, json);
    context.Response.StatusCode = answer.Status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

(int, object) CreateSession(string deviceId)
{
    var code = $"{random.Next(1000):000}-{random.Next(1000):000}";
    var expiresAt = DateTimeOffset.UtcNow + pairingLifetime;
    sessions[code] = (deviceId, expiresAt);
    return (200, new { pairingCode = code, deviceId, expiresAt, verificationUri = $"{address}pair/{code}" });
}

(int, object) Poll(string code, string deviceId)
{
    if (!sessions.TryGetValue(code, out var session) || session.DeviceId != deviceId)
    {
        return (200, new { status = "Rejected", license = (object?)null, message = "NortaNo does not know this pairing code." });
    }

    return DateTimeOffset.UtcNow < session.ExpiresAt
        ? (200, new { status = "Pending", license = (object?)null, message = "Waiting for approval." })
        : (200, new { status = "Expired", license = (object?)null, message = "The pairing code expired without approval." });
}

static string CreatePublicKeyPem()
{
    using var rsa = RSA.Create(2048);
    using var writer = new StringWriter();
    var pem = new PemWriter(writer);
    pem.WriteObject(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
    pem.Writer.Flush();
    return writer.ToString();
}

static int FreePort()
{
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    var port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return port;
}
