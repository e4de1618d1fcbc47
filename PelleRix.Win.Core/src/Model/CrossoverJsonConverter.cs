using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// <see cref="Crossover"/>'s reading and writing: <c>{"role":"low","hz":80}</c>.
/// </summary>
/// <remarks>
/// The role is written as a word rather than a number, so the stored form
/// does not depend on the enum's values.
/// </remarks>
public sealed class CrossoverJsonConverter : JsonConverter<Crossover> {
    /// <summary>Reads <c>{"role":"low"|"high","hz":n}</c>; anything else is not a crossover.</summary>
    public override Crossover Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // Parsing the whole value leaves the reader past it, whatever the checks below decide.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("crossover: not an object");

        if (!root.TryGetProperty("role", out var roleElement)
                || roleElement.ValueKind != JsonValueKind.String)
            throw new JsonException("crossover: no readable role");

        // Matching is case-sensitive, so "Low" is rejected.
        CrossoverRole role = roleElement.GetString() switch {
            "low" => CrossoverRole.Low,
            "high" => CrossoverRole.High,
            _ => throw new JsonException("crossover: unknown role"),
        };

        // A missing, non-numeric or unreadable hz gives the default. Any number read is snapped to
        // the nearest corner by the constructor.
        float hz = Crossover.DefaultCorner;
        if (root.TryGetProperty("hz", out var hzElement)
                && hzElement.ValueKind == JsonValueKind.Number
                && hzElement.TryGetDouble(out double value))
            hz = (float)value;

        return new Crossover(role, hz);
    }

    /// <summary>Writes <c>{"role":"low"|"high","hz":n}</c> — both keys, always.</summary>
    public override void Write(Utf8JsonWriter writer, Crossover value, JsonSerializerOptions options) {
        writer.WriteStartObject();
        // Every role other than Low is written as "high".
        writer.WriteString("role", value.Role == CrossoverRole.Low ? "low" : "high");
        // Hz is always a corner, so the written value reads back unchanged.
        writer.WriteNumber("hz", value.Hz);
        writer.WriteEndObject();
    }
}
