// Stand-in for the Wwise sound engine's Unity binding; not Wwise. Nothing is heard: events are recorded.
using System.Collections.Generic;
using UnityEngine;

public class AkGameObj : MonoBehaviour { }

public static class AkSoundEngine
{
    // The stand-in's own surface, for the host to read: every event posted, and the ids still playing.
    public static readonly List<string> Posted = new List<string>();
    public static readonly Dictionary<uint, string> Playing = new Dictionary<uint, string>();
    static uint lastId;

    internal static void Reset()
    {
        Posted.Clear();
        Playing.Clear();
    }

    // Returns 0 (nothing started) until a bank was added through R2API's SoundAPI.
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        if (R2API.SoundAPI.SoundBanks.banks.Count == 0 || string.IsNullOrEmpty(in_pszEventName))
            return 0;
        Posted.Add(in_pszEventName);
        Playing[++lastId] = in_pszEventName;
        return lastId;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration = 0) => Playing.Remove(in_playingID);
}
