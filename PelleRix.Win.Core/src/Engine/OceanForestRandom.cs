/*
 * Xorshift64 generator behind ForestScene's bolts and sheet position. Zero is replaced as a seed
 * because a zero state never changes. Next gives the top 53 bits as a double in [0, 1), which
 * Range and Int scale.
 */
namespace PelleRix.Win.Core.Engine;

public sealed class OceanForestRandom
{
    public const ulong EngineSeed = 2685821657736338717;
    private ulong _state;

    public OceanForestRandom(ulong seed) => _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

    public double Next()
    {
        _state ^= _state << 13;
        _state ^= _state >> 7;
        _state ^= _state << 17;
        return (_state >> 11) / (double)(1UL << 53);
    }

    public double Range(double lo, double hi) => lo + (hi - lo) * Next();

    public int Int(int n) => n <= 0 ? 0 : Math.Min(n - 1, (int)(Next() * n));
}
