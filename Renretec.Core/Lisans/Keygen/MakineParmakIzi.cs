using Renretec.Core.Lisans;

namespace Renretec.Core.Lisans.Keygen;

/// <summary>Keygen için makine parmak izi — lisans doğrulayıcısının makine özetiyle aynı
/// algoritma.</summary>
public static class MakineParmakIzi
{
    /// <summary>Ham makine kimliğinden lisans doğrulayıcısının özetini verir.</summary>
    public static string Ozet(string hamKimlik) => LisansDogrulayici.MakineOzeti(hamKimlik);
}
