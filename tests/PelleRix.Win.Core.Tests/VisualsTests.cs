/*
 * The tests step the space rocks and starfield scenes frame by frame and build the tree layout
 * once, checking that every position stays inside its area. They also check that input changes the
 * outcome: beats fire shots, stronger bass brings stars nearer, and the tree's segment count
 * follows its depth.
 */
using PelleRix.Win.Core.Engine;
using Xunit;

namespace PelleRix.Win.Core.Tests;

// The scenes the visuals window steps and lays out each frame.
public class VisualsTests
{
    [Fact]
    public void SpaceRocksMoveFireOnTheBeatAndStayOnScreen()
    {
        var state = new SpaceRocksState();
        var shotsSeen = 0;
        // 1200 steps of 1/60 s cover 20 seconds; the beat flag is true on every 15th frame, four
        // times a second.
        for (var frame = 0; frame < 1200; frame++)
        {
            state.Step(1 / 60.0, 33, frame % 15 == 0, 0.5, 0.8, 1.0);
            shotsSeen = Math.Max(shotsSeen, state.Shots.Count);
            Assert.All(state.Rocks, r => Assert.True(r.X is >= 0 and < 1 && r.Y is >= 0 and < 1));
            // Shots may sit exactly on 1, while rocks must stay below it.
            Assert.All(state.Shots, s => Assert.True(s.X is >= 0 and <= 1 && s.Y is >= 0 and <= 1));
        }
        var before = state.Rocks.Select(r => (r.X, r.Y)).ToList();
        state.Step(1 / 60.0, 33, false, 0.5, 0.8, 1.0);

        // Count 1 keeps up to 8 rocks.
        Assert.InRange(state.Rocks.Count, 1, 8);
        Assert.True(shotsSeen > 0);
        // One more step without a beat still moves the first rock.
        Assert.NotEqual(before[0], (state.Rocks[0].X, state.Rocks[0].Y));
    }

    [Fact]
    public void StarsFlyNearerWithTheBassAndAlwaysProjectInsideTheView()
    {
        // The same seed gives both fields the same stars.
        var quiet = new StarfieldState();
        var state = new StarfieldState();
        double w = 800, h = 600;
        var radius = StarfieldLayout.Radius(w, h);
        var scale = StarfieldLayout.Scale(radius);

        quiet.Step(1 / 60.0, 0.1, 1.0);
        state.Step(1 / 60.0, 1.0, 1.0);
        // With bass 1.0 instead of 0.1, one step brings the first star nearer, so its Z is
        // smaller.
        Assert.True(state[0].Z < quiet[0].Z);

        for (var frame = 0; frame < 600; frame++)
        {
            state.Step(1 / 60.0, 1.0, 1.0);
            for (var s = 0; s < state.Count; s++)
            {
                var (x, y) = StarfieldLayout.Project(state[s], w / 2, h / 2, 0, scale);
                // Every projected star stays within the radius of the view centre; 1e-9 allows for
                // floating-point rounding.
                Assert.True(Math.Sqrt((x - w / 2) * (x - w / 2) + (y - h / 2) * (y - h / 2)) <= radius + 1e-9);
            }
        }
    }

    [Fact]
    public void TheTreeHasOneSegmentPerBranchOfItsDepthAndKeepsWithinItsReach()
    {
        var levels = Enumerable.Repeat(1.0, 33).ToArray();
        var depth = TreeLayout.Depth(1.0, 1.0, 1);
        double x = 400, y = 300, size = TreeLayout.Reach(800, 600);

        var segments = TreeLayout.Build(x, y, size, depth, TreeLayout.Spread(1.0, 0), 0, 1.0, levels);

        // A full binary tree of depth d has 2^d - 1 segments and 2^(d-1) tips; depth 5 gives 31
        // and 16.
        Assert.Equal((1 << depth) - 1, segments.Count);
        Assert.Equal(1 << (depth - 1), segments.Count(s => s.Tip));
        // The deepest band index is 32, the last of the 33 levels.
        Assert.Equal(32, segments.Max(s => s.Band));
        // Both ends of every segment lie within the reach of the root on each axis.
        Assert.All(segments, s => Assert.True(
            Math.Abs(s.X2 - x) <= size && Math.Abs(s.Y2 - y) <= size && Math.Abs(s.X1 - x) <= size && Math.Abs(s.Y1 - y) <= size));
    }
}
