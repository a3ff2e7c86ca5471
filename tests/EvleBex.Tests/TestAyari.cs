using Xunit;

// Mono 6.8: iki test sinifi EvleBex.Core'a ayni anda ilk kez girince "Method has zero rva" atiyor;
// testler sirayla kosar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvleBex.Tests
{
    internal static class Gecici
    {
        /// <summary>Bos, gecici bir veri klasorunun ayarlari.</summary>
        public static EvleBex.Core.Ayar.Ayarlar Ayar() => EvleBex.Core.Ayar.Ayarlar.Oku(
            Path.Combine(Path.GetTempPath(), "evlebex-test", Guid.NewGuid().ToString("N"), "ayarlar.json"));
    }
}
