// Stand-in for the licence server (not the product's code): a loopback HTTP server that refuses
// every request. Point ayarlar.json "lisansSunucusu" at http://127.0.0.1:<port>/ and every
// activation or renewal by LisansIstemcisi gets HTTP 403 {"kod":"reddedildi","aciklama":...}.
// Requests under /v1/ (the Keygen API path that KeygenIstemcisi builds from keygen.json "api")
// get HTTP 404 with a JSON:API error {"errors":[{"code":"NOT_FOUND",...}]}.
// It issues no licence and holds no key. Usage: dotnet run -- <port>
using System.Net;
using System.Text;

if (args.Length != 1 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("kullanim: LisansSunucusu <port>");
    return 2;
}

using var dinleyici = new HttpListener();
dinleyici.Prefixes.Add($"http://{IPAddress.Loopback}:{port}/");
dinleyici.Start();
Console.WriteLine($"LisansSunucusu: http://{IPAddress.Loopback}:{port}/ (her istegi reddeder)");

while (true)
{
    var b = await dinleyici.GetContextAsync();
    using (var okuyucu = new StreamReader(b.Request.InputStream, Encoding.UTF8))
    {
        await okuyucu.ReadToEndAsync();
    }

    var keygen = b.Request.Url!.AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal);
    var govde = keygen
        ? """{"errors":[{"title":"Not found","detail":"Yerel lisans sunucusu: kayit yok.","code":"NOT_FOUND"}]}"""
        : """{"kod":"reddedildi","aciklama":"Yerel lisans sunucusu her istegi reddeder."}""";
    Console.WriteLine($"{b.Request.HttpMethod} {b.Request.Url.PathAndQuery} -> {(keygen ? 404 : 403)}");
    var bayt = Encoding.UTF8.GetBytes(govde);
    b.Response.StatusCode = keygen ? 404 : 403;
    b.Response.ContentType = keygen ? "application/vnd.api+json" : "application/json";
    b.Response.ContentLength64 = bayt.Length;
    await b.Response.OutputStream.WriteAsync(bayt);
    b.Response.Close();
}
