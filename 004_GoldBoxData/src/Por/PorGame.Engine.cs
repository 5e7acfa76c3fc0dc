using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

public sealed partial class PorGame
{
    /// <summary>
    /// The engine over the content, with nothing loaded: fresh memory under the content's VM
    /// profile, the host chain VM → encounter host → area host → the player's host (bound through
    /// a forwarding host), the area loop over the content's maps and overland, and the fight kit
    /// the encounter host builds its fights from.
    /// </summary>
    public PorGame(IGameContent content, PorViewArt art, PorPlayer player, uint seed)
    {
        Content = content;
        Art = art;
        Rng = new TurboPascalRandom(seed);
        Qol = player.Qol;
        Camp = player.Camp ?? new CampState();
        Kit = PorFight.Kit(content);
        var memory = new EclMemory(null, content.VmProfile);
        var forward = new ForwardingHost();
        AreaHost = new AreaHost(this, forward);
        Encounter = new EncounterHost(memory, AreaHost, player.Encounter, player.Combat, new PorEncounterData(content))
        {
            Difficulty = player.Difficulty,
        };
        Vm = new EclVm(memory, Encounter)
        {
            Scripts = content,
            OverlandRecovery = content.Overland()?.Recovery,
        };
        // The player's host is bound only now that the VM exists (see ForwardingHost).
        forward.Target = player.Host;
        Encounter.Vm = Vm;
        Encounter.CurrentBlock = () => Vm.CurrentScript;
        Loop = new AreaLoop(Vm, Rng, player.Area)
        {
            MapSource = content.LoadMap,
            NoWrapOffMap = content.NoWrapOffMap,
            OverlandMap = content.Overland(),
            // The loop asks by view mode (2 to 4), the content by the script that selects it (25 to 27).
            OverlandColumn = mode => content.OverlandColumn(mode - 2 + PorOverland.FirstScript),
        };
        // The encounter host reads its walls from whatever map the loop holds.
        Loop.MapLoaded += map => Encounter.Map = new MapPlanes(map.PlanesArray);
        // Effects outside a fight are the VM's: they carry the game's tables as a fight's do.
        OutsideEffects = Vm.Effects;
        OutsideEffects.ExperienceTable = Kit?.Experience;
        FightKit.WireLevels(OutsideEffects, Kit?.LevelTables ?? content.Program()?.LevelTables());
        // Timed effects run down with every clock advance the loop makes.
        Loop.EffectTimeout = (count, unit) =>
            CampTime.TimeOutEffects(Memory, Camp, count, unit, (c, node) => OutsideEffects.RemoveEffect(c, node[0], node));
        // A player that fights (QuickFight) has each fight built from the kit over the party's
        // surroundings, its fight menu taking the party's turns; otherwise, or without a kit, the
        // combat runner gets the encounter alone.
        if (player.QuickFight)
            Encounter.FightBuilder = state => Kit?.Create(Memory, state, Rng.Next,
                PorFight.Area(Memory, Loop.Map?.PlanesArray, Vm.CurrentScript, state.Duel, content.NoWrapOffMap),
                player.FightMenu, time: Camp);
    }
}
