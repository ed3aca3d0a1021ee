/*
 * Lets a given method kind run at most once per frame for each owner. TryEnter returns true the
 * first time in a frame and false on repeats, and a null owner always passes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EnemySpeedUp;
internal static class OverrideGuard
{
    private static readonly Dictionary<long, int> LastFrameByKey = new Dictionary<long, int>();

    internal static bool TryEnter(Component owner, int methodKind)
    {
        if (owner == null)
        {
            return true;
        }

        int frame = Time.frameCount;
        // The instance ID fills the bits above the low byte, and methodKind is XORed into it. For
        // example, ID 5 and kind 2 give 1282. Kinds within 0–255 keep keys distinct for each
        // owner.
        long key = ((long)owner.GetInstanceID() << 8) ^ (uint)methodKind;
        if (LastFrameByKey.TryGetValue(key, out int last) && last == frame)
        {
            return false;
        }

        LastFrameByKey[key] = frame;

        return true;
    }
}
