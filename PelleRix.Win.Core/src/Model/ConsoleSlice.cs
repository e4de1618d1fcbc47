using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// A copy of the routes of the apps it covers, plus, optionally, the list
/// of hidden apps.
/// </summary>
public sealed class ConsoleSlice
{
    /// <summary>
    /// Apps the user chose to hide from the console; null when the slice
    /// does not carry the list.
    /// </summary>
    public HashSet<string>? Hidden { get; set; }

    /// <summary>The app keys this slice covers.</summary>
    public HashSet<string> Covered { get; } = new();

    /// <summary>
    /// Routes by app key.
    /// </summary>
    public Dictionary<string, AppRoutePreference> Routes { get; } = new();

    /// <summary>
    /// Keys are stored as given. Only Capture lower-cases them. Routes are deep-copied, so later
    /// changes to the caller's routes never reach this slice.
    /// </summary>
    public ConsoleSlice(
        IEnumerable<string>? covered = null,
        IDictionary<string, AppRoutePreference>? routes = null,
        IEnumerable<string>? hidden = null)
    {
        // A covered key without a route means "this app had no route". Restoring it leaves the app
        // with none.
        if (covered is not null)
        {
            foreach (var key in covered)
            {
                Covered.Add(key);
            }
        }

        if (routes is not null)
        {
            foreach (var (key, route) in routes)
            {
                Routes[key] = CloneRoute(route);
            }
        }

        if (hidden is not null)
        {
            // Copied, so the caller's set stays separate. A null argument leaves Hidden null ("not
            // carried"), which differs from an empty set.
            Hidden = new HashSet<string>(hidden);
        }
    }

    /// <summary>
    /// Deep copy by JSON round trip. Only members that System.Text.Json serializes survive the
    /// copy. A null result becomes a default route.
    /// </summary>
    public static AppRoutePreference CloneRoute(AppRoutePreference route)
    {
        var json = JsonSerializer.Serialize(route, JsonOptions);
        return JsonSerializer.Deserialize<AppRoutePreference>(json, JsonOptions)
               ?? new AppRoutePreference();
    }

    /// <summary>
    /// Structural route equality via the JSON form, so AppRoutePreference
    /// needs no equality members just for this check.
    /// </summary>
    public static bool SameRoute(AppRoutePreference? a, AppRoutePreference? b)
    {
        if (a is null || b is null)
        {
            // Two nulls are equal, while one null and one route are not.
            return a is null && b is null;
        }
        // System.Text.Json writes properties in a fixed order for a type, so equal values give
        // equal strings.
        return JsonSerializer.Serialize(a, JsonOptions) == JsonSerializer.Serialize(b, JsonOptions);
    }

    /// <summary>
    /// The current settings of the listed apps, lower-casing each key. With
    /// null keys, every route is taken.
    /// </summary>
    public static ConsoleSlice Capture(
        IEnumerable<string>? appKeys,
        IEnumerable<AppRoutePreference> routes,
        IEnumerable<string>? hidden)
    {
        // Materialised once because it is searched once per requested key.
        var selected = routes.ToList();
        var slice = new ConsoleSlice(hidden: hidden);
        if (appKeys is not null)
        {
            foreach (var raw in appKeys)
            {
                // A requested key is covered even when no route matches it, so restoring the slice
                // can remove a route that appeared later.
                var key = raw.ToLowerInvariant();
                slice.Covered.Add(key);
                // If two routes differ only by case, the first one wins.
                var route = selected.FirstOrDefault(p => p.AppKey.ToLowerInvariant() == key);
                if (route is not null)
                {
                    slice.Routes[key] = CloneRoute(route);
                }
            }
        }
        else
        {
            // With a null key list, every route is both covered and copied. A later route whose
            // key differs only by case overwrites an earlier one.
            foreach (var route in selected)
            {
                var key = route.AppKey.ToLowerInvariant();
                slice.Covered.Add(key);
                slice.Routes[key] = CloneRoute(route);
            }
        }
        return slice;
    }

    /// <summary>
    /// Deep copy: the constructor clones each route and copies Hidden only when it is non-null.
    /// </summary>
    public ConsoleSlice Clone() => new(Covered, Routes, Hidden);

    /// <summary>Structural equality covering every route field plus coverage and the hidden list.</summary>
    public bool SameAs(ConsoleSlice other)
    {
        if (!Covered.SetEquals(other.Covered))
        {
            return false;
        }
        if (Routes.Count != other.Routes.Count)
        {
            return false;
        }
        foreach (var (key, route) in Routes)
        {
            if (!other.Routes.TryGetValue(key, out var theirs) || !SameRoute(route, theirs))
            {
                return false;
            }
        }
        // A slice that carries no hidden list never equals one that carries an empty list.
        if (Hidden is null || other.Hidden is null)
        {
            return Hidden is null && other.Hidden is null;
        }
        return Hidden.SetEquals(other.Hidden);
    }

    /// <summary>
    /// Copies one key from <paramref name="other"/> into this slice, but only
    /// when this slice does not cover that key yet. All other keys are left
    /// untouched.
    /// </summary>
    internal void Adopt(string key, ConsoleSlice other)
    {
        // Add returns false when the key is already covered. The slice then keeps its own, older
        // value for that key.
        if (!Covered.Add(key))
        {
            return;
        }
        // If the other slice covers the key with no route, this slice now covers it with no route
        // too.
        if (other.Routes.TryGetValue(key, out var route))
        {
            Routes[key] = CloneRoute(route);
        }
    }

    // Non-finite floats are allowed.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
}
