/*
 * Loads a DLL held in memory into a fresh collectible load context, runs one public static method
 * from it, converts the result, and then unloads the context. The context's name gets a random
 * eight-character suffix. Any dependency the loaded assembly asks for is resolved through the
 * given parent context, so shared assemblies resolve to the parent's already-loaded copies.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Renretec.Kod;

/// <summary>
/// Bellek içi dll'i, bağımlılıklarını ebeveyn bağlamdan çözen koleksiyonlanabilir bir AssemblyLoadContext'te
/// açar; çağrı sonunda boşaltır.
/// </summary>
public sealed class KodBaglami(AssemblyLoadContext ebeveyn)
    : AssemblyLoadContext("RcKod-" + Guid.NewGuid().ToString("N")[..8], isCollectible: true)
{
    private readonly AssemblyLoadContext _ebeveyn = ebeveyn;

    /// <inheritdoc/>
    protected override Assembly Load(AssemblyName ad)
    {
        try
        {
            // Delegating to the parent means types passed across the call have the same identity
            // on both sides.
            return _ebeveyn.LoadFromAssemblyName(ad);
        }
        catch (FileNotFoundException)
        {
            // A null result does not fail here; it leaves resolution to the runtime's default
            // fallback.
            return null!;
        }
    }

    /// <summary>Dll'i yükler, <paramref name="tipAdi"/>.<paramref name="metotAdi"/> statik metodunu çalıştırır.</summary>
    public static T Calistir<T>(
        byte[] dll,
        string tipAdi,
        string metotAdi,
        object?[] argumanlar,
        AssemblyLoadContext ebeveyn,
        Func<object?, T> donustur
    )
    {
        var baglam = new KodBaglami(ebeveyn);
        try
        {
            using var akis = new MemoryStream(dll);
            var derleme = baglam.LoadFromStream(akis);
            var tip = derleme.GetType(tipAdi, throwOnError: true)!;
            var metot =
                tip.GetMethod(metotAdi, BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMethodException(tipAdi, metotAdi);
            object? donen;
            try
            {
                donen = metot.Invoke(null, argumanlar);
            }
            catch (TargetInvocationException ie) when (ie.InnerException is not null)
            {
                // This rethrows the real exception with its original stack, so callers do not see
                // the reflection wrapper; the bare throw after it is never reached.
                ExceptionDispatchInfo.Capture(ie.InnerException).Throw();
                throw;
            }
            return donustur(donen);
        }
        finally
        {
            // Unloading runs even when loading, lookup or the call fails; donustur has already run
            // by this point, while the context was still loaded.
            baglam.Unload();
        }
    }
}
