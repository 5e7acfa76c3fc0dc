/*
 * Immutable record for the random item rules document, with a profile, a DsOffset value and a list
 * of entries, plus its JSON path and a fixed entry count as constants.
 */
using System;
using System.Collections.Generic;

namespace GoldBox.Data.Module {
    public sealed record RandomItemsDocument : IRulesDocument, IEquatable<RandomItemsDocument>
    {
        public const string RelativePath = "rules/randomItems.json";
        public const int Entries = 19;

        public required string Profile { get; init; }
        public required int DsOffset { get; init; }
        /// <summary>
        /// Under record equality this list is compared by reference, not element by element.
        /// </summary>
        public required List<RandomItemEntry> Items { get; init; }
        public SourceRef Source { get; init; }
    }
}
