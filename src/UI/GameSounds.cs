/*
 * Plays game sound effects by string id, from either the UI audio database or the local player's
 * database, as non-spatial one-shots on the UI mixer group. Each database has its own id-to-slot
 * cache, which is emptied when a different database instance appears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gnomes.UI;

internal static class GameSounds
{
    private static readonly Dictionary<string, int> Index = new();
    private static readonly Dictionary<string, int> PlayerIndex = new();
    private static NetworkedAudioDataSo? _db;
    private static NetworkedAudioDataSo? _playerDb;
    private static float _nextErrorLog;

    public static void PlayUi(string id, float volume = 1f)
    {
        var mgr = AudioManager.Instance;
        Play(mgr != null ? mgr.uiAudioDataSo : null, ref _db, Index, id, volume, false);
    }

    public static void PlayPlayer(string id, float volume = 1f)
    {
        var fps = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
        var player = fps != null ? fps.FPSAudioPlayer : null;
        // Player sounds pick a random clip from the entry, while UI sounds always take the first
        // clip.
        Play(player != null ? player.networkedAudioDataSo : null, ref _playerDb, PlayerIndex, id, volume, true);
    }

    private static void Play(
        NetworkedAudioDataSo? db,
        ref NetworkedAudioDataSo? cachedDb,
        Dictionary<string, int> index,
        string id,
        float volume,
        bool randomClip)
    {
        try
        {
            var mgr = AudioManager.Instance;
            if (mgr == null || db == null || db.sounds == null) return;

            if (!ReferenceEquals(db, cachedDb))
            {
                cachedDb = db;
                index.Clear();
            }

            if (!index.TryGetValue(id, out var slot))
            {
                slot = -1;
                for (var i = 0; i < db.sounds.Length; i++)
                    if (db.sounds[i].soundID == id) { slot = i; break; }
                // Misses are also cached, as -1, so an unknown id scans the array only once per
                // database.
                index[id] = slot;
            }

            // The bounds check also covers a cached slot from the same database instance if its
            // array has since shrunk.
            if (slot < 0 || slot >= db.sounds.Length) return;

            var sound = db.sounds[slot];
            if (sound.clips == null || sound.clips.Length == 0) return;

            var clip = sound.clips[randomClip ? UnityEngine.Random.Range(0, sound.clips.Length) : 0];
            if (clip == null) return;

            var src = mgr.GetFreeSource();
            if (src == null) return;

            src.outputAudioMixerGroup = mgr.uiMixerGroup;
            src.loop = false;
            src.spatialBlend = 0f;
            // The entry's volume times the caller's volume is clamped to 0..1, so 0.8 × 1.5 = 1.2
            // plays at 1.
            src.PlayOneShot(clip, Mathf.Clamp01(sound.volume * volume));
        }
        catch (Exception e)
        {
            // Failures log only the exception message, at most once every 10 seconds.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("Gnomes: não deu para tocar o som da interface: " + e.Message);
        }
    }
}
