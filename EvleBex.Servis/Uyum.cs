// net48 uyumu: servisin cagirdigi .NET 8 API'lerinden .NET Framework 4.8'de olmayanlar.
namespace EvleBex.Servis;

internal static class Uyum
{
    extension(int)
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }
}
