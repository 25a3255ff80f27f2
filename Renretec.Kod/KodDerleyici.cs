/*
 * Turns a user code snippet into a DLL held in memory. Derle checks the snippet's UTF-8 size and
 * splices it into a template at a marker, wrapped in #line directives. It then parses the result
 * as C# 12, runs Denetle's name check against four deny lists, and compiles a release-mode
 * library. Failures at each stage come back as message strings inside a KodSonucu, except a
 * template without the marker. TemelReferanslar and Referans build the metadata references that
 * the compilation needs.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Renretec.Kod;

/// <summary>
/// Kullanıcı kodunu şablondaki yere yerleştirir, yasak kullanımları denetler ve bellekte derler.
/// </summary>
public static class KodDerleyici
{
    public const string KodYeri = "/*KULLANICI_KODU*/";
    /// <summary>
    /// The limit is on UTF-8 bytes of the snippet, not characters; 262144 is 256 × 1024.
    /// </summary>
    public const int AzamiKodBayt = 262144;

    /// <summary>
    /// These names match any simple identifier anywhere in the tree, not only type usages.
    /// </summary>
    public static readonly string[] YasakTurler = ["Transaction", "SubTransaction", "TransactionGroup"];

    /// <summary>
    /// These names count only when the member access is directly the callee of an invocation, as in
    /// doc.Save().
    /// </summary>
    public static readonly string[] YasakUyeler =
    [
        "Save",
        "SaveAs",
        "Close",
        "SaveAndClose",
        "SynchronizeWithCentral",
    ];

    public static readonly string[] YasakDisTurler =
    [
        "File",
        "Directory",
        "FileInfo",
        "DirectoryInfo",
        "FileStream",
        "StreamWriter",
        "StreamReader",
        "Process",
        "ProcessStartInfo",
        "HttpClient",
        "WebClient",
        "WebRequest",
        "HttpWebRequest",
        "Socket",
        "TcpClient",
        "UdpClient",
        "AssemblyBuilder",
        "DynamicMethod",
        "ILGenerator",
        "Registry",
        "RegistryKey",
    ];

    public static readonly string[] YasakDisUyeler =
    [
        "PostCommand",
        "Exit",
        "FailFast",
        "LoadFrom",
        "LoadFile",
        "UnsafeLoadFrom",
    ];

    /// <summary>Ağaçtaki yasak tür ve üye çağrılarını satır numarasıyla listeler.</summary>
    public static List<string> Denetle(SyntaxTree agac)
    {
        var hatalar = new List<string>();
        // Every node is visited, template nodes included, so listed names inside the template are
        // reported as well.
        foreach (var dugum in agac.GetRoot().DescendantNodes())
        {
            string? ad = null;
            string? tur = null;
            // Arms are tried top-down and each node yields at most one message; the two identifier
            // lists and the two member lists share no names.
            switch (dugum)
            {
                case IdentifierNameSyntax kimlik when YasakTurler.Contains(kimlik.Identifier.ValueText):
                    ad = kimlik.Identifier.ValueText;
                    tur = "tur";
                    break;
                case MemberAccessExpressionSyntax erisim
                    when YasakUyeler.Contains(erisim.Name.Identifier.ValueText)
                        && erisim.Parent is InvocationExpressionSyntax:
                    ad = erisim.Name.Identifier.ValueText;
                    tur = "uye cagrisi";
                    break;
                case IdentifierNameSyntax kimlik when YasakDisTurler.Contains(kimlik.Identifier.ValueText):
                    ad = kimlik.Identifier.ValueText;
                    tur = "dis erisim turu";
                    break;
                case MemberAccessExpressionSyntax erisim
                    when YasakDisUyeler.Contains(erisim.Name.Identifier.ValueText)
                        && erisim.Parent is InvocationExpressionSyntax:
                    ad = erisim.Name.Identifier.ValueText;
                    tur = "dis erisim cagrisi";
                    break;
            }

            if (ad is not null && tur is not null)
            {
                int satir = dugum.GetLocation().GetMappedLineSpan().StartLinePosition.Line + 1;
                // The "dis" prefix separates the two external-access categories from the model
                // rules and picks the explanation text.
                hatalar.Add(
                    tur.StartsWith("dis", StringComparison.Ordinal)
                        ? $"satir {satir}: yasak {tur} '{ad}' (kod araci dosya, surec, ag, dinamik kod, Revit komutu gonderme ve sureci sonlandirma icin degil)"
                        : $"satir {satir}: yasak {tur} '{ad}' (model degisikligi yalniz kapi.Degistir(\"Renretec ...\", ...) ile; kaydetme/kapatma yok)"
                );
            }
        }
        return hatalar;
    }

    /// <summary>Kullanıcı kodunu şablona yerleştirip denetler ve dll olarak derler.</summary>
    public static KodSonucu Derle(
        string kullaniciKodu,
        string sablon,
        IEnumerable<MetadataReference> referanslar,
        string derlemeAdi
    )
    {
        // The size is checked before any parsing, so oversized input costs only a byte count.
        if (Encoding.UTF8.GetByteCount(kullaniciKodu) > AzamiKodBayt)
        {
            return new KodSonucu(false, null, [$"Kod {AzamiKodBayt} bayt sinirini asiyor."]);
        }

        int yer = sablon.IndexOf(KodYeri, StringComparison.Ordinal);
        if (yer < 0)
        {
            // Unlike every other failure, a missing marker throws instead of returning a
            // KodSonucu.
            throw new ArgumentException("Sablonda kod yeri yok.");
        }

        string kaynak = string.Concat(
            sablon[..yer],
            "\n#line 1 \"kod\"\n",
            kullaniciKodu,
            "\n#line default\n",
            sablon[(yer + KodYeri.Length)..]
        );

        var agac = CSharpSyntaxTree.ParseText(kaynak, new CSharpParseOptions(LanguageVersion.CSharp12));

        // Syntax errors do not stop this check; they surface later as Emit diagnostics.
        var denetim = Denetle(agac);
        if (denetim.Count > 0)
        {
            return new KodSonucu(false, null, denetim);
        }

        var derleme = CSharpCompilation.Create(
            derlemeAdi,
            [agac],
            referanslar,
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Release
            )
        );

        using var akis = new MemoryStream();
        var sonuc = derleme.Emit(akis);
        if (!sonuc.Success)
        {
            // Only error-severity diagnostics are kept, at most 20; warnings are dropped.
            var hatalar = sonuc
                .Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)
                .Select(d =>
                {
                    var aralik = d.Location.GetMappedLineSpan();
                    string konum =
                        aralik.Path == "kod" ? $"satir {aralik.StartLinePosition.Line + 1}" : "sablon";
                    return $"{konum}: {d.Id} {d.GetMessage(CultureInfo.InvariantCulture)}";
                })
                .Take(20)
                .ToList();
            return new KodSonucu(false, null, hatalar);
        }

        // ToArray copies the bytes out, so the DLL stays usable after the stream is disposed.
        return new KodSonucu(true, akis.ToArray(), []);
    }

    /// <summary>Çalışma zamanı klasöründeki temel derlemelere başvurular.</summary>
    public static List<MetadataReference> TemelReferanslar()
    {
        // The runtime folder is taken from the location of the assembly defining object.
        string klasor = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        string[] adlar =
        [
            "System.Private.CoreLib.dll",
            "System.Runtime.dll",
            "netstandard.dll",
            "System.Collections.dll",
            "System.Linq.dll",
            "System.Text.Json.dll",
            "System.Text.RegularExpressions.dll",
            "System.Runtime.Extensions.dll",
            "System.ObjectModel.dll",
            "System.Memory.dll",
        ];

        var referanslar = new List<MetadataReference>();
        foreach (string ad in adlar)
        {
            string yol = Path.Combine(klasor, ad);
            // Missing files are skipped without error, so fewer than ten references may come back.
            if (File.Exists(yol))
            {
                referanslar.Add(MetadataReference.CreateFromFile(yol));
            }
        }
        return referanslar;
    }

    /// <summary>
    /// The reference is read from the assembly's file on disk, so the assembly needs a file
    /// location.
    /// </summary>
    public static MetadataReference Referans(Assembly derleme) =>
        MetadataReference.CreateFromFile(derleme.Location);
}
