/*
 * Holds the cleric turn-undead matrix as immutable records: a document with a profile, a DsOffset
 * value and rows, each row a number plus an array of column values.
 */
using System.Collections.Generic;

namespace GoldBox.Data.Module {
    // Cleric turn-undead matrix.
    public sealed record TurnUndeadRow
    {
        public required int Row { get; init; }
        /// <summary>
        /// Record equality compares this array by reference rather than by its contents.
        /// </summary>
        public required int[] Columns { get; init; }
    }

    public sealed record TurnUndeadDocument : IRulesDocument
    {
        public const string RelativePath = "rules/turnUndead.json";

        public required string Profile { get; init; }
        public required int DsOffset { get; init; }
        public required List<TurnUndeadRow> Rows { get; init; }
        /// <summary>
        /// Not required, so it may be left unset and then holds its type's default.
        /// </summary>
        public SourceRef Source { get; init; }
    }
}
