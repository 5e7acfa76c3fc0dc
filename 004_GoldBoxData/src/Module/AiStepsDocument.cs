/*
 * Declares the AI movement step table as immutable records: a document that carries a profile, a
 * DsOffset value and a list of rows, where each row pairs a row number with an array of attempt
 * values.
 */
using System;
using System.Collections.Generic;

namespace GoldBox.Data.Module {
    // AI movement step table.
    public sealed record AiStepRow
    {
        public required int Row { get; init; }
        /// <summary>
        /// Record equality compares this array by reference, so two rows holding the same numbers
        /// in separate arrays are not equal.
        /// </summary>
        public required int[] Attempts { get; init; }
    }

    public sealed record AiStepsDocument : IRulesDocument, IEquatable<AiStepsDocument>
    {
        public const string RelativePath = "rules/aiSteps.json";

        public required string Profile { get; init; }
        public required int DsOffset { get; init; }
        public required List<AiStepRow> Rows { get; init; }
        /// <summary>
        /// Not marked required, so initialisers may leave it out and it keeps its type's default.
        /// </summary>
        public SourceRef Source { get; init; }
    }
}
