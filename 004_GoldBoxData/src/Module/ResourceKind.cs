/*
 * Lists the twenty module resource kinds, each pinned to an explicit number from 0 through 19.
 */
namespace GoldBox.Data.Module;

public enum ResourceKind
{
    Script = 0,
    Map = 1,
    Area = 2,
    Wallset = 3,
    Picture = 4,
    Sprite = 5,
    Icon = 6,
    Backdrop = 7,
    CombatGround = 8,
    Tile = 9,
    Monster = 10,
    ItemList = 11,
    TreasureList = 12,
    EffectList = 13,
    ItemTemplate = 14,
    Font = 15,
    Sound = 16,
    Music = 17,
    Events = 18,
    TextPool = 19,
}
