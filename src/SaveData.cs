/*
 * Serializable save form of the auto-builder, holding its settings, cash, queued jobs and
 * recent-work log. Enums are kept as ints and big numbers use their own save form. Every reference
 * field starts non-null, so a new instance can be written without further setup.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class AutoBuilderSaveData
    {
        public bool unlockedForDebug;
        public bool paused;
        public int order;
        /// <summary>
        /// A new save starts at a 35 percent share, with both toggles on and speed and hands at
        /// level 1.
        /// </summary>
        public int sharePercent = 35;
        public bool upgradePartsEnabled = true;
        public bool emptyDesksEnabled = true;
        public int speedLevel = 1;
        public int handsLevel = 1;
        public BigDoubleSaveData cash = new BigDoubleSaveData();
        public List<AutoBuilderJobSaveData> jobs = new List<AutoBuilderJobSaveData>();
        public List<AutoBuilderRecentSaveData> recentWork = new List<AutoBuilderRecentSaveData>();
    }

    [Serializable]
    public sealed class AutoBuilderJobSaveData
    {
        public int kind;
        public int slotIndex;
        public int componentType;
        public string componentId = string.Empty;
        public string fromComponentId = string.Empty;
        public string pcId = string.Empty;
        public string offerId = string.Empty;
        public string offerFingerprint = string.Empty;
        public string offerName = string.Empty;
        public BigDoubleSaveData cost = new BigDoubleSaveData();
        /// <summary>
        /// Progress is saved as elapsed and total duration in seconds rather than as a fraction.
        /// </summary>
        public float durationSeconds;
        public float elapsedSeconds;
    }

    [Serializable]
    public sealed class AutoBuilderRecentSaveData
    {
        /// <summary>
        /// Game time is flattened into separate ints from year down to minute. The saved entry also
        /// keeps from and to component ids next to the display names, which the runtime recent
        /// entry does not.
        /// </summary>
        public int year;
        public int month;
        public int day;
        public int hour;
        public int minute;
        public int kind;
        public int slotIndex;
        public int componentType;
        public string fromId = string.Empty;
        public string toId = string.Empty;
        public string fromName = string.Empty;
        public string toName = string.Empty;
        public BigDoubleSaveData cost = new BigDoubleSaveData();
    }
}
