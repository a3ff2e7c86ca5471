using Xunit;

// Mono 6.8: iki test sinifi EvleBex.Core'a ayni anda ilk kez girince "Method has zero rva" atiyor;
// testler sirayla kosar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

