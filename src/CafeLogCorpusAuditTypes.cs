/*
 * Data types for auditing a message corpus: individual findings, the options an audit runs with,
 * and the overall result. The result takes its own copy of the findings and counts errors against
 * all other severities, skipping null entries. It passes when no errors are found.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// One audit problem. Null id and detail strings are stored as empty strings, so consumers need
    /// no null checks.
    /// </summary>
    public sealed class CafeLogCorpusAuditFinding
    {
        public CafeLogCorpusAuditCategory Category { get; }

        public CafeLogCorpusAuditSeverity Severity { get; }

        public string DefinitionId { get; }

        public string VariantId { get; }

        public string Detail { get; }

        public CafeLogCorpusAuditFinding(
            CafeLogCorpusAuditCategory category,
            CafeLogCorpusAuditSeverity severity,
            string definitionId,
            string variantId,
            string detail)
        {
            Category = category;
            Severity = severity;
            DefinitionId = definitionId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            Detail = detail ?? string.Empty;
        }
    }

    /// <summary>
    /// By default, channels and both phases are required, activity and lore coverage are not, the
    /// spam threshold is 4 and the language is "en".
    /// </summary>
    public sealed class CafeLogCorpusAuditOptions
    {
        public bool RequireAllChannels { get; set; } = true;

        public bool RequireBothPhases { get; set; } = true;

        public bool RequireAllActivities { get; set; }

        public bool RequireAllLoreFacts { get; set; }

        public int SkeletonSpamThreshold { get; set; } = 4;

        public string LanguageCode { get; set; } = "en";
    }

    public sealed class CafeLogCorpusAuditResult
    {
        private readonly CafeLogCorpusAuditFinding[] findings;

        public IReadOnlyList<CafeLogCorpusAuditFinding> Findings => findings;

        public bool Passed { get; }

        public int ErrorCount { get; }

        public int WarningCount { get; }

        /// <summary>
        /// Any severity other than Error counts toward WarningCount. Null entries stay in Findings
        /// but are not counted.
        /// </summary>
        public CafeLogCorpusAuditResult(IReadOnlyList<CafeLogCorpusAuditFinding> findings)
        {
            this.findings = Copy(findings);
            for (int index = 0; index < this.findings.Length; index++)
            {
                CafeLogCorpusAuditFinding finding = this.findings[index];
                if (finding == null)
                {
                    continue;
                }

                if (finding.Severity == CafeLogCorpusAuditSeverity.Error)
                {
                    ErrorCount++;
                }
                else
                {
                    WarningCount++;
                }
            }

            Passed = ErrorCount == 0;
        }

        /// <summary>
        /// Copies the references into a new array, so later changes to the caller's list do not
        /// change the result. Null or empty input gives the shared empty array.
        /// </summary>
        private static CafeLogCorpusAuditFinding[] Copy(IReadOnlyList<CafeLogCorpusAuditFinding> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogCorpusAuditFinding>();
            }

            CafeLogCorpusAuditFinding[] copy = new CafeLogCorpusAuditFinding[values.Count];
            for (int index = 0; index < values.Count; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }
    }
}
