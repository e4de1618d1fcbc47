using System.Collections.Generic;

namespace PelleRix.Win.Core.Engine;

public sealed class FlowersState
{
    /// Blooms in the order they opened; the renderer reads the list where it stands.
    public List<FlowerBloom> Blooms { get; } = new(24);
    public FlowersLayout.Rng Random { get; } = new(FlowersLayout.Seed);

    /// `count` sizes the bed up; it never shrinks below what is already open.
    public void Step(double dt, int bands, bool beatFired, double loud, double count = FlowersLayout.DefaultCount)
    {
        // At most one bloom starts per step, and a beat always starts one while there is room.
        if (Blooms.Count < FlowersLayout.Limit(count) &&
            (beatFired || Random.Next() < FlowersLayout.Chance(dt, loud)))
        {
            var band = Random.Int(bands);
            var x = Random.Range(0.08, 0.92);
            var y = Random.Range(0.1, 0.9);
            var life = Random.Range(3.5, 7);
            // 5 to 13 petals.
            var petals = 5 + Random.Int(9);
            var angle = Random.Range(0, 2 * Math.PI);
            Blooms.Add(new FlowerBloom { X = x, Y = y, Age = 0, Life = life, Band = band, Petals = petals, Angle = angle });
        }
        // Ageing runs after the add, so a new bloom already carries this dt.
        for (var i = 0; i < Blooms.Count; i++)
        {
            var b = Blooms[i];
            b.Age += dt;
            Blooms[i] = b;
        }
        // Removal keeps the rest in opening order.
        Blooms.RemoveAll(b => b.Age >= b.Life);
    }
}
