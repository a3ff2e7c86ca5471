namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Hangi oturum kapıyı geçti — oturum numarası ve geçiş anı tutulur.
/// Tüm erişimler kilit altında, iş parçacıkları arasında güvenle kullanılabilir.
/// </summary>
public sealed class KapiDefteri
{
    private readonly object _kilit = new();
    private readonly Dictionary<uint, DateTimeOffset> _gecen = new();

    /// <summary>
    /// Passing the same session again overwrites its time. When no time is given, the local current
    /// time is used.
    /// </summary>
    public void Gecti(uint oturum, DateTimeOffset? an = null)
    {
        lock (_kilit) _gecen[oturum] = an ?? DateTimeOffset.Now;
    }

    public bool GectiMi(uint oturum)
    {
        lock (_kilit) return _gecen.ContainsKey(oturum);
    }

    /// <summary>
    /// Unknown numbers are ignored. Without this call, entries for ended sessions stay in memory,
    /// so a reused session number would look as if it had already passed.
    /// </summary>
    public void Unut(uint oturum)
    {
        lock (_kilit) _gecen.Remove(oturum);
    }

    /// <summary>Teşhis için — kaç oturum tutuluyor.</summary>
    public int Sayi { get { lock (_kilit) return _gecen.Count; } }
}
