/*
 * Counts shovel hits and reports a coordinated strike. The first hit opens a window that four
 * distinct players must all join within 0.75 s. After that, repeat hits spaced at least 0.45 s
 * apart per player also count, until 4 + stage hits land within 3 s.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;

namespace MahoragaLC.AI;

internal sealed class CoordinatedShovelStrike
{
    private const int RequiredPlayers = 4;
    private const float OpeningWindow = 0.75f;
    private const float FollowUpWindow = 3f;
    private const float MinimumRepeatTime = 0.45f;
    private readonly Dictionary<ulong, float> _lastHitByPlayer = new(RequiredPlayers);
    private float _openedAt;
    private int _requiredHits;
    private int _hits;
    internal bool Register(ulong player, float now, int stage)
    {
        float elapsed = now - _openedAt;
        if (_hits == 0 || elapsed > FollowUpWindow ||
            (_lastHitByPlayer.Count < RequiredPlayers && elapsed > OpeningWindow))
        {
            Clear();
            elapsed = 0f;
            _openedAt = now;
            // Example at stage 1, where 5 hits are needed: four players hit within 0.75 s, giving
            // 4 hits. One of them hits again 0.45 s or more later, before 3 s pass, which makes 5
            // hits and returns true.
            _requiredHits = RequiredPlayers + stage;
        }
        if (_lastHitByPlayer.TryGetValue(player, out float last))
        {
            if (_lastHitByPlayer.Count < RequiredPlayers ||
                now - last < MinimumRepeatTime)
            {
                return false;
            }
        }
        else if (_lastHitByPlayer.Count >= RequiredPlayers || elapsed > OpeningWindow)
        {
            return false;
        }
        _lastHitByPlayer[player] = now;
        _hits++;
        return _lastHitByPlayer.Count >= RequiredPlayers && _hits >= _requiredHits;
    }

    internal void Clear()
    {
        _hits = 0;
        _lastHitByPlayer.Clear();
    }
}
