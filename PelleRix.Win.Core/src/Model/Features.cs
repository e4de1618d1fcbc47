/*
 * Settings stored per app key and output uid, plus speaker delays in milliseconds. Split returns a
 * nullable BassSplitChoice, and SetSplit accepts null.
 */
namespace PelleRix.Win.Core.Model;

public interface IBassSplitFeature
{
    BassSplitChoice? Split(string appKey, string outputUid);
    void SetSplit(string appKey, string outputUid, BassSplitChoice? split);
}

public interface IChannelSendFeature
{
    string Mode(string appKey, string outputUid);
    void SetMode(string appKey, string outputUid, string mode);
}

public interface ISpeakerDelayFeature
{
    string SpeakerFor(string chipUid);
    int Delay(string speakerUid);
    void SetDelay(string speakerUid, int ms);
}
