/*
 * Converts cafe log event records, typed message arguments and remembered messages to and from
 * plain serializable classes with public fields, so a save can hold them and rebuild them later.
 * Each save class has a static From method that copies the runtime value's properties, and an
 * instance To method that feeds the same fields back into the runtime constructor in that
 * constructor's order. CafeLogMessageMemorySaveData nests CafeLogArgumentSaveData for its
 * arguments, and each of those nests BigDoubleSaveData for money amounts. Loading accepts null
 * nested arrays, elements and money data by putting empty, default or zero values in their place.
 */
using System;
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Flat copy of one logged event. Its fields match the CafeLogEventRecord constructor one for
    /// one, so a new record property needs a field here and a line in both conversion methods.
    /// </summary>
    [Serializable]
    public sealed class CafeLogEventRecordSaveData
    {
        public long sequence;
        /// <summary>
        /// customerId and slotIndex start at -1, so an instance built without FromRecord carries -1
        /// rather than 0 for both.
        /// </summary>
        public int customerId = -1;
        public int slotIndex = -1;
        public double runtimeSeconds;
        public CafeLogEventType type;
        public CafeLogObservability observability;
        public PcComponentType componentType;
        public float beforeValue;
        public float afterValue;
        public float severity;
        public float durationSeconds;
        public string sourceId = string.Empty;

        public static CafeLogEventRecordSaveData FromRecord(CafeLogEventRecord value)
        {
            return new CafeLogEventRecordSaveData
            {
                sequence = value.Sequence,
                runtimeSeconds = value.RuntimeSeconds,
                type = value.Type,
                observability = value.Observability,
                customerId = value.CustomerId,
                slotIndex = value.SlotIndex,
                componentType = value.ComponentType,
                beforeValue = value.BeforeValue,
                afterValue = value.AfterValue,
                severity = value.Severity,
                durationSeconds = value.DurationSeconds,
                sourceId = value.SourceId
            };
        }

        public CafeLogEventRecord ToRecord()
        {
            // Arguments follow the record constructor's positional order, which differs from the
            // field order above: customerId and slotIndex come after observability, not first.
            return new CafeLogEventRecord(
                sequence,
                runtimeSeconds,
                type,
                observability,
                customerId,
                slotIndex,
                componentType,
                beforeValue,
                afterValue,
                severity,
                durationSeconds,
                sourceId);
        }
    }

    /// <summary>
    /// Stores every payload field of an argument whatever its kind. On load, ToValue reads only the
    /// field that matches the saved kind.
    /// </summary>
    [Serializable]
    public sealed class CafeLogArgumentSaveData
    {
        public CafeLogArgumentKind kind;
        public string stringValue = string.Empty;
        public int intValue;
        public double numberValue;
        public BigDoubleSaveData moneyValue = new BigDoubleSaveData();

        public static CafeLogArgumentSaveData FromValue(CafeLogArgumentValue value)
        {
            // Money is converted through BigDoubleSaveData even for non-money kinds, so every
            // argument saved this way carries a money object.
            return new CafeLogArgumentSaveData
            {
                kind = value.Kind,
                stringValue = value.StringValue,
                intValue = value.IntValue,
                numberValue = value.NumberValue,
                moneyValue = BigDoubleSaveData.FromBigDouble(value.MoneyValue)
            };
        }

        public CafeLogArgumentValue ToValue()
        {
            // Component and Activity enums are round-tripped through intValue by cast, so a save
            // stays readable only while the enum member values do not change. For example, a saved
            // Component argument with intValue 2 loads back as (PcComponentType)2.
            switch (kind)
            {
                case CafeLogArgumentKind.Component:
                    return CafeLogArgumentValue.Component((PcComponentType)intValue);
                case CafeLogArgumentKind.Activity:
                    return CafeLogArgumentValue.Activity((CafeLogActivity)intValue);
                case CafeLogArgumentKind.Money:
                    // A missing money object, such as from data written without one, loads as zero
                    // instead of throwing.
                    return CafeLogArgumentValue.Money(moneyValue == null ? BigDouble.Zero : moneyValue.ToBigDouble());
                case CafeLogArgumentKind.CustomerCount:
                case CafeLogArgumentKind.Seconds:
                    return CafeLogArgumentValue.Integer(kind, intValue);
                case CafeLogArgumentKind.Time:
                    return CafeLogArgumentValue.Number(kind, numberValue);
                // All other kinds come back as text from stringValue. This includes the label,
                // speaker name and licence title kinds and any unrecognised kind number.
                default:
                    return CafeLogArgumentValue.Text(kind, stringValue);
            }
        }
    }

    /// <summary>
    /// Serializable snapshot of one remembered log message. It holds thread and reply links by
    /// message ID and the typed arguments needed to realize its text again.
    /// </summary>
    [Serializable]
    public sealed class CafeLogMessageMemorySaveData
    {
        public long messageId;
        public string definitionId = string.Empty;
        public string variantId = string.Empty;
        public string speakerId = string.Empty;
        public string speakerName = string.Empty;
        public string profileId = string.Empty;
        public CafeLogChannel channel;
        public int slotIndex = -1;
        public int pcQuality;
        public double runtimeSeconds;
        public long threadId;
        public long replyTargetMessageId;
        public int priority;
        public string familyId = string.Empty;
        public string situationId = string.Empty;
        public string rhetoricalSkeleton = string.Empty;
        public CafeLogTopic topic;
        public CafeLogIntent intent;
        public CafeLogClaim claims;
        public bool isDynamicClaim;
        public CafeLogArgumentSaveData[] arguments = Array.Empty<CafeLogArgumentSaveData>();

        public static CafeLogMessageMemorySaveData FromEntry(CafeLogMessageMemoryEntry value)
        {
            // A null entry maps to null, so a caller saving a list can get null elements.
            if (value == null)
            {
                return null;
            }

            // Arguments are converted one by one into a new array sized to the entry's argument
            // count. An entry with no arguments yields an empty array, not null.
            var arguments = new CafeLogArgumentSaveData[value.Arguments.Count];
            for (var i = 0; i < arguments.Length; i++)
            {
                arguments[i] = CafeLogArgumentSaveData.FromValue(value.Arguments[i]);
            }

            return new CafeLogMessageMemorySaveData
            {
                messageId = value.MessageId,
                definitionId = value.DefinitionId,
                variantId = value.VariantId,
                speakerId = value.SpeakerId,
                speakerName = value.SpeakerName,
                profileId = value.ProfileId,
                channel = value.Channel,
                slotIndex = value.SlotIndex,
                pcQuality = value.PcQuality,
                runtimeSeconds = value.RuntimeSeconds,
                threadId = value.ThreadId,
                replyTargetMessageId = value.ReplyTargetMessageId,
                priority = value.Priority,
                familyId = value.FamilyId,
                situationId = value.SituationId,
                rhetoricalSkeleton = value.RhetoricalSkeleton,
                topic = value.Topic,
                intent = value.Intent,
                claims = value.Claims,
                isDynamicClaim = value.IsDynamicClaim,
                arguments = arguments
            };
        }

        public CafeLogMessageMemoryEntry ToEntry()
        {
            // A null arguments array, such as from data without the field, becomes zero arguments.
            // A null element becomes a default CafeLogArgumentValue, so later arguments keep their
            // indexes and {n} tokens still point at the right value.
            var values = new CafeLogArgumentValue[arguments == null ? 0 : arguments.Length];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = arguments[i] == null ? default : arguments[i].ToValue();
            }

            return new CafeLogMessageMemoryEntry(
                messageId,
                definitionId,
                variantId,
                speakerId,
                speakerName,
                profileId,
                channel,
                slotIndex,
                pcQuality,
                runtimeSeconds,
                threadId,
                replyTargetMessageId,
                priority,
                familyId,
                situationId,
                rhetoricalSkeleton,
                topic,
                intent,
                claims,
                isDynamicClaim,
                values);
        }
    }
}
