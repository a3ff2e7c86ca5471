namespace EvleBex.Core.Web;

/// <summary>Yayinlanmis bir RemoteApp: gorunen ad ve sunucudaki takma adi.</summary>
public sealed record Uygulama(string GorunenAd, string Takma);
