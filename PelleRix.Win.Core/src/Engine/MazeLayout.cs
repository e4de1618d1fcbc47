/*
 * Runs a maze-chase look. MazeBoard carves a 21 × 15 grid of walls from a hash of its seed, puts a
 * pellet on every open cell, and moves a muncher and three ghosts through the corridors.
 * MazeLayout turns that board into drawing sizes, positions and alpha values. Advance is called
 * each frame: it builds a board on first use, walks the muncher a bass-driven distance, eats the
 * pellet in its cell, walks the ghosts at three quarters of that distance, and rebuilds with the
 * next seed once every pellet is gone. Turns are drawn from one MazeRandom, so a run repeats for a
 * given construction seed.
 */
namespace PelleRix.Win.Core.Engine;

public sealed class MazeRandom
{
    public const ulong DefaultSeed = 2685821657736338717;
    private ulong _state;

    /// <summary>
    /// Xorshift state zero would stay zero forever, so a zero seed is replaced.
    /// </summary>
    public MazeRandom(ulong seed = DefaultSeed) => _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

    public ulong State => _state;

    public double Next()
    {
        _state ^= _state << 13;
        _state ^= _state >> 7;
        _state ^= _state << 17;
        return (_state >> 11) / (double)(1UL << 53);
    }

    /// <summary>
    /// Returns 0 for n of zero or less. Min caps the result at n − 1 if rounding ever reaches n.
    /// </summary>
    public int Int(int n) => n <= 0 ? 0 : Math.Min(n - 1, (int)(Next() * n));
}

/// <summary>
/// A walker is a cell plus a unit step direction. T is its progress, 0..1, from that cell toward
/// the next one along (Dx, Dy). Band is the band its colour follows.
/// </summary>
public struct MazeWalker
{
    public int CellX;
    public int CellY;
    public int Dx;
    public int Dy;
    public double T;
    public int Band;

    public MazeWalker(int cellX, int cellY, int dx, int dy, double t = 0, int band = 0)
    {
        CellX = cellX;
        CellY = cellY;
        Dx = dx;
        Dy = dy;
        T = t;
        Band = band;
    }
}

public sealed class MazeBoard
{
    public const int Cols = 21;
    public const int Rows = 15;
    public const int GhostCount = 3;
    public const int MuncherBand = 17;

    private readonly MazeRandom _rng;
    private bool _built;
    /// <summary>
    /// Row-major storage: cell (c, r) sits at index r × Cols + c.
    /// </summary>
    private readonly bool[] _walls = new bool[Cols * Rows];
    private readonly bool[] _pellets = new bool[Cols * Rows];
    private MazeWalker _muncher = new(1, 1, 1, 0, 0, 0);
    private readonly MazeWalker[] _ghosts = new MazeWalker[GhostCount];
    /// <summary>
    /// Scratch buffers for Choose, reused on every call so turning allocates nothing.
    /// </summary>
    private readonly int[] _openX = new int[4], _openY = new int[4];
    private readonly int[] _aheadX = new int[4], _aheadY = new int[4];
    /// <summary>
    /// The four candidate steps in order: right, left, down, up.
    /// </summary>
    private static readonly int[] OptionX = [1, -1, 0, 0];
    private static readonly int[] OptionY = [0, 0, 1, -1];

    public MazeBoard(ulong seed = MazeRandom.DefaultSeed) => _rng = new MazeRandom(seed);

    public bool IsEmpty => !_built;

    public int Builds { get; private set; }

    public int Seed { get; private set; } = 1;

    public int PelletCount { get; private set; }

    public int Eaten { get; private set; }

    public double Mouth { get; private set; }

    public double Time { get; private set; }

    public MazeRandom Rng => _rng;

    public MazeWalker Muncher => _muncher;

    public MazeWalker Ghost(int i) => _ghosts[i];

    /// <summary>
    /// Cells outside the grid count as walls, so walkers never step off the board.
    /// </summary>
    public bool IsWall(int c, int r)
    {
        if (c < 0 || r < 0 || c >= Cols || r >= Rows)
        {
            return true;
        }

        return _walls[r * Cols + c];
    }

    public bool HasPellet(int c, int r)
    {
        if (c < 0 || r < 0 || c >= Cols || r >= Rows)
        {
            return false;
        }

        return _pellets[r * Cols + c];
    }

    public void Generate(int seed)
    {
        Seed = seed;
        // Starts solid and then carves out.
        Array.Fill(_walls, true);
        // Cells with odd row and column are rooms. Each room except (1,1) opens one wall toward
        // its left or upper neighbour. Every room therefore links back to (1,1), so the maze is
        // connected and has no loops.
        for (var r = 1; r < Rows; r += 2)
        {
            for (var c = 1; c < Cols; c += 2)
            {
                _walls[r * Cols + c] = false;
                var hasLeft = c > 1;
                var hasUp = r > 1;
                if (hasLeft && hasUp)
                {
                    // The hash of the room and the seed chooses between opening left and opening
                    // up, so the same seed always carves the same maze.
                    if (MazeLayout.Hash(c * 31L + r * 7L + seed * 101L) < 0.5)
                    {
                        _walls[r * Cols + (c - 1)] = false;
                    }
                    else
                    {
                        _walls[(r - 1) * Cols + c] = false;
                    }
                }
                else if (hasLeft)
                {
                    _walls[r * Cols + (c - 1)] = false;
                }
                else if (hasUp)
                {
                    _walls[(r - 1) * Cols + c] = false;
                }
            }
        }

        var pellets = 0;
        for (var i = 0; i < _walls.Length; i++)
        {
            // Every open cell gets a pellet and every wall cell gets none.
            _pellets[i] = !_walls[i];
            if (_pellets[i])
            {
                pellets++;
            }
        }

        PelletCount = pellets;
        Eaten = 0;
        // The muncher starts in the top-left room heading right. The ghosts start in the other
        // three corner rooms, all of them odd cells, so every walker begins on open floor.
        _muncher = new MazeWalker(1, 1, 1, 0, 0, MuncherBand);
        _ghosts[0] = new MazeWalker(19, 1, -1, 0, 0, 3);
        _ghosts[1] = new MazeWalker(1, 13, -1, 0, 0, 14);
        _ghosts[2] = new MazeWalker(19, 13, -1, 0, 0, 25);
        _built = true;
        Builds++;
    }

    public void Advance(double dt, double bass, double loud)
    {
        Time += dt;
        // A board that was never built is built with seed 1 before anyone moves.
        if (!_built)
        {
            Generate(1);
        }

        // Cells per second: 2.2 at bass 0 and 6.2 at bass 1. At bass 0.5 and dt 1/60, that is 0.07
        // cells this frame.
        var distance = (2.2 + 4 * bass) * dt;
        Walk(ref _muncher, distance);
        var cell = _muncher.CellY * Cols + _muncher.CellX;
        // The pellet under the muncher's current cell is cleared, so each pellet counts once
        // toward Eaten.
        if (cell >= 0 && cell < _pellets.Length && _pellets[cell])
        {
            _pellets[cell] = false;
            Eaten++;
        }

        Mouth = MazeLayout.Mouth(Time, loud);
        for (var i = 0; i < _ghosts.Length; i++)
        {
            Walk(ref _ghosts[i], distance * 0.75);
        }

        // Once every pellet is eaten, a new maze is built with the next seed, and pellets and
        // walkers are reset.
        if (PelletCount > 0 && Eaten >= PelletCount)
        {
            Generate(Seed + 1);
        }
    }

    /// <summary>
    /// Spends the distance one cell at a time. T carries the leftover fraction between frames, and
    /// a new direction is chosen on every arrival. For example, with T 0.8 and distance 0.5, the
    /// walker uses 0.2 to reach the next cell, chooses again, and ends at T 0.3.
    /// </summary>
    public void Walk(ref MazeWalker w, double distance)
    {
        var left = distance;
        while (left > 0)
        {
            // Blocked or standing still: progress toward the blocked cell is dropped and a new
            // heading is picked. If that is blocked too, the walker waits in place until a later
            // call.
            if (IsWall(w.CellX + w.Dx, w.CellY + w.Dy) || (w.Dx == 0 && w.Dy == 0))
            {
                w.T = 0;
                Choose(ref w);
                if (IsWall(w.CellX + w.Dx, w.CellY + w.Dy))
                {
                    return;
                }
            }

            var need = 1.0 - w.T;
            if (left < need)
            {
                w.T += left;
                return;
            }

            left -= need;
            w.CellX += w.Dx;
            w.CellY += w.Dy;
            w.T = 0;
            Choose(ref w);
        }
    }

    /// <summary>
    /// Lists the open neighbouring steps and avoids reversing unless reversing is the only way out,
    /// as at a dead end. If the current heading is still open, it is kept with probability 0.6.
    /// Otherwise a step is picked uniformly from the candidates, and that step may again be the
    /// current heading. In a corridor with no side turns, the only candidate is straight ahead, so
    /// the walker always goes on.
    /// </summary>
    private void Choose(ref MazeWalker w)
    {
        var open = 0;
        for (var i = 0; i < 4; i++)
        {
            if (!IsWall(w.CellX + OptionX[i], w.CellY + OptionY[i]))
            {
                _openX[open] = OptionX[i];
                _openY[open] = OptionY[i];
                open++;
            }
        }

        // Walled in on all four sides: the walker stops.
        if (open == 0)
        {
            w.Dx = 0;
            w.Dy = 0;
            return;
        }

        var ahead = 0;
        for (var i = 0; i < open; i++)
        {
            // Drops the reverse step. A stopped walker has reverse (0, 0), which matches no
            // option, so every open step stays.
            if (_openX[i] != -w.Dx || _openY[i] != -w.Dy)
            {
                _aheadX[ahead] = _openX[i];
                _aheadY[ahead] = _openY[i];
                ahead++;
            }
        }

        var buffX = ahead == 0 ? _openX : _aheadX;
        var buffY = ahead == 0 ? _openY : _aheadY;
        var count = ahead == 0 ? open : ahead;

        var hasAhead = false;
        for (var i = 0; i < count; i++)
        {
            if (buffX[i] == w.Dx && buffY[i] == w.Dy)
            {
                hasAhead = true;
                break;
            }
        }

        if (hasAhead && _rng.Next() < 0.6)
        {
            return;
        }

        var pick = _rng.Int(count);
        w.Dx = buffX[pick];
        w.Dy = buffY[pick];
    }
}

public static class MazeLayout
{
    public const double Fill = 0.92;
    public const double YellowR = 1.0;
    public const double YellowG = 0.85;
    public const double YellowB = 0.2;
    public const int HemWaves = 3;

    /// <summary>
    /// Mixes a 64-bit integer with wrapping multiplies and unsigned shifts. The top 53 bits become
    /// a double in [0, 1).
    /// </summary>
    public static double Hash(long n)
    {
        var x = unchecked(n * (long)0x9E3779B97F4A7C15UL);
        var h = unchecked((x ^ (x >>> 29)) * (long)0xBF58476D1CE4E5B9UL);
        return (ulong)((h ^ (h >>> 32)) >>> 11) / (double)(1UL << 53);
    }

    /// <summary>
    /// Fits the grid to the tighter dimension and keeps 92% of it. For a 1050 × 600 frame, that is
    /// min(50, 40) × 0.92 = 36.8.
    /// </summary>
    public static double Cell(double width, double height) =>
        Math.Min(width / MazeBoard.Cols, height / MazeBoard.Rows) * Fill;

    /// <summary>
    /// Left and Top centre the scaled grid in the frame.
    /// </summary>
    public static double Left(double width, double cell) => width / 2 - cell * MazeBoard.Cols / 2;

    public static double Top(double height, double cell) => height / 2 - cell * MazeBoard.Rows / 2;

    public static int WallBand(int col, int row, int bands) => (col + row * 3) % bands;

    /// <summary>
    /// IsWall reports wall beyond the grid, so the column check stops the last column from linking
    /// off the board.
    /// </summary>
    public static bool LinksRight(MazeBoard board, int col, int row) =>
        board.IsWall(col, row) && board.IsWall(col + 1, row) && col + 1 < MazeBoard.Cols;

    public static bool LinksDown(MazeBoard board, int col, int row) =>
        board.IsWall(col, row) && board.IsWall(col, row + 1) && row + 1 < MazeBoard.Rows;

    /// <summary>
    /// A wall cell with no link right or down and no wall to its left or above. No line reaches it,
    /// so it is drawn as a dot.
    /// </summary>
    public static bool Pillar(MazeBoard board, int col, int row) =>
        board.IsWall(col, row) && !LinksRight(board, col, row) && !LinksDown(board, col, row) &&
        !board.IsWall(col - 1, row) && !board.IsWall(col, row - 1);

    public static double WallWidth(double cell) => cell * 0.14;

    public static double PillarRadius(double cell) => cell * 0.12;

    public static double PelletSize(double cell, double level) => cell * (0.08 + 0.1 * level);

    public static double Alpha(double level) => 0.45 + 0.55 * level;

    public static double WallAlpha(double level) => 0.9 * Alpha(level);

    public static double PelletAlpha(double level) => 0.9 * Alpha(level);

    /// <summary>
    /// The mouth's half opening in radians is 0.15 when closed. At loud 1 it peaks at 0.15 + 0.6 ×
    /// 1.5 = 1.05, repeating every π/9 seconds.
    /// </summary>
    public static double Mouth(double time, double loud) =>
        0.15 + 0.6 * Math.Abs(Math.Sin(time * 9)) * (0.5 + loud);

    /// <summary>
    /// Position in cell units: the cell centre plus the progress T along the heading. Multiply by
    /// Cell and add Left to get screen x.
    /// </summary>
    public static double WalkerX(MazeWalker w) => w.CellX + 0.5 + w.Dx * w.T;

    public static double WalkerY(MazeWalker w) => w.CellY + 0.5 + w.Dy * w.T;

    public static double Heading(MazeWalker w) => Math.Atan2(w.Dy, w.Dx);

    public static double MuncherRadius(double cell) => cell * 0.42;

    public static double GhostRadius(double cell) => cell * 0.4;

    /// <summary>
    /// Draws from heading + mouth round to heading − mouth + 2π, leaving a wedge of twice the mouth
    /// angle open around the heading.
    /// </summary>
    public static (double Start, double End) MuncherArc(double heading, double mouth) =>
        (heading + mouth, heading - mouth + 2 * Math.PI);

    public static double GhostDomeY(double y, double r) => y - r * 0.1;

    public static double GhostBottom(double y, double r) => y + r * 0.9;

    /// <summary>
    /// As k goes from 0 to HemWaves, x steps from x + r to x − r in thirds.
    /// </summary>
    public static double HemX(double x, double r, int k) => x + r - r * 2 * k / (double)HemWaves;

    /// <summary>
    /// Each hem wave's control point bobs on its own phase, by up to half of 0.35 r.
    /// </summary>
    public static double HemControlY(double bottom, double r, double clock, int k) =>
        bottom - r * 0.35 * (1.0 + 0.5 * Math.Sin(clock * 8 + k));

    public static double EyeOffsetX(double r) => r * 0.35;

    public static double EyeOffsetY(double r) => r * YellowB;

    public static double EyeRadius(double r) => r * 0.16;
}
