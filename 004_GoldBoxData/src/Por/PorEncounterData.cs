/*
 * Answers the encounter engine's monster, treasure-list and NPC portrait lookups straight from the
 * game content and its program image, reading the random item table only once and keeping the
 * result.
 */
using System.Collections.Generic;
using GoldBox.Core.Game;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>Identity-driven object-foe resolver for Pool ECL: one content
/// lookup by disk and id.</summary>
public sealed class PorEncounterData(IGameContent content) : IEncounterData
{
    public MonsterData? Monster(int disk, int id) => content.Monster(disk, id);
    ushort[]? _randomTable;
    bool _randomTableRead;
    public IReadOnlyList<ushort>? RandomItemTable
    {
        get
        {
            if (!_randomTableRead)
            {
                // Set before the read so a null result is cached as well and never retried.
                _randomTableRead = true;
                // Null when the content has no program image.
                _randomTable = content.Program()?.RandomItemTable(153);
            }
            return _randomTable;
        }
    }
    public IReadOnlyList<byte[]>? ItemList(int disk, int id) =>
        content.TreasureList(disk, id);

    public byte? NpcPortraitByte(int dsOffset) => content.Program()?.NpcPortraitByte(dsOffset);
}
