namespace PelleRix.Win.Core.Model;

/// <summary>
/// What reaches ONE speaker of the bank. The wire words are fixed strings at the API boundary;
/// unknown words land on stereo because the send is a CONVERSION the engine must never guess at.
/// </summary>
public static class ChannelSend
{
    /// <summary>Both channels through, the shipping default and the DSP identity.</summary>
    public const string Stereo = "stereo";
    /// <summary>Left only onto both physical channels.</summary>
    public const string Left = "left";
    /// <summary>Right only onto both physical channels.</summary>
    public const string Right = "right";
    /// <summary>The mid; each physical channel carries half of it.</summary>
    public const string Mono = "mono";
    /// <summary>All four, in menu order.</summary>
    public static readonly string[] Modes = [Stereo, Left, Right, Mono];

    /// <summary>The menu title of a mode.</summary>
    public static string Title(string? mode) => Parse(mode) switch
    {
        Left => "Left",
        Right => "Right",
        Mono => "Mono",
        _ => "Stereo",
    };

    /// <summary>Unknown → stereo: the worst possible guess is a dead channel.</summary>
    public static string Parse(string? raw)
    {
        var word = (raw ?? "").Trim().ToLowerInvariant();
        // Trimmed and case-folded: " LEFT " gives left. Null, blank or unknown words give stereo.
        return word is Left or Right or Mono ? word : Stereo;
    }
}
