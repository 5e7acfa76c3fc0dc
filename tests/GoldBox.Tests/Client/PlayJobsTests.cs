using System.Runtime.CompilerServices;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Data.Por;
using GoldBox.Data.Module.Por;
using Microsoft.Xna.Framework.Input;
using Money = GoldBox.Core.Game.Money;
using S = GoldBox.Tests.Client.SampleScripts;

namespace GoldBox.Tests.Client;

/// <summary>
/// The play jobs on the sample module, joined as the client's Program joins them: a game on
/// the script runner, the client player as its host, and the explore screen driven with the
/// default keys.
/// </summary>
public sealed class PlayJobsTests : IDisposable
{
    readonly TestHost _host = new();
    readonly ActionInput _input = new(InputBindings.Defaults()) { SkipPauses = true };
    readonly IndexedFrame _frame = new(320, 200);
    readonly ScriptRunner _runner = new() { AnimationSpeed = AnimationSpeed.Instant };
    TimeSpan _now;
    PorGame _game = null!;
    ClientPlayer _player = null!;
    ExploreScreen _screen = null!;

    public void Dispose() => _runner.Dispose();


    /// <summary>The sample module beside the tests, rewritten first when GOLDBOX_WRITE_SAMPLE is set.</summary>
    static string Module([CallerFilePath] string here = "")
    {
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "data", "sample-module"));
        if (Environment.GetEnvironmentVariable("GOLDBOX_WRITE_SAMPLE") == "1") S.Write(root, 1);
        return root;
    }

    /// <summary>Enters area 0 at the new-game square facing west, as <c>--area 0 --at 15,1,6</c> does, or the save at <paramref name="save"/> as <c>--save</c> does.</summary>
    void Enter(int x = S.StartX, int facing = 6, EclParty? party = null, string? save = null)
    {
        var content = PorModule.Open(Module());
        var art = PorViewArt.Load(content);
        _player = new ClientPlayer(_runner, () => _game.Memory) { Resources = ClientResources.Load(content), Game = () => _game };
        _player.InstallPaging();
        _runner.Answered = _player.MenuEnded;
        _runner.Asking = _player.MenuAsked;
        var who = new PorPlayer(_player, _player, _player, _player, _player.Chooser, true, null, _player.Qol);
        _runner.Start(() => _game = save != null ? PorGame.FromSave(content, art, save, who, 1, 0, g => _game = g)
            : PorGame.Enter(content, art, 0, x, S.Row, facing, who, 1, g =>
        {
            _game = g;
            g.Memory.Party = party;
            g.Memory.Write(EclProfiles.Por13.Cells.PartySize, (ushort)(party?.Members.Count ?? 0));
        }));
        Assert.Null(_runner.Fault);
        _screen = new ExploreScreen(_game, _player, _runner, _host);
        _host.Push(_screen);
        _screen.Draw(_frame, _input);
    }

    /// <summary>One key down and up again, read by the screen on top, which then draws.</summary>
    void Press(Keys key)
    {
        _input.Update(new KeyboardState(key), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        _input.Update(new KeyboardState(), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        _host.Top.Draw(_frame, _input);
    }

    /// <summary>Presses the key <paramref name="key"/> picks for each request until one matches; null when the command ended first.</summary>
    PlayerRequest? Until(Func<PlayerRequest, bool> match, Func<PlayerRequest, Keys> key)
    {
        for (var i = 0; i < 3000 && _runner.Pending is { } p; i++)
        {
            if (match(p)) return p;
            Press(key(p));
        }
        Assert.Null(_runner.Pending);
        return null;
    }

    static bool Offers(PlayerRequest p, string item) => p is ChoiceRequest c && c.Items.Contains(item) || p is PageRequest g && g.Entries.Contains(item);

    [Fact]
    public void Explore_turns_bumps_a_wall_opens_a_door_and_toggles_map_and_search()
    {
        Enter(party: S.Party());
        var pos = _game.Memory.Position;
        Assert.Equal(0, _game.Loop.Map?.Id);

        Press(Keys.Right);                                  // west to north: a wall
        Press(Keys.Up);
        Assert.Equal((0, S.StartX, S.Row), (pos.Facing, pos.X, pos.Y));
        Press(Keys.Right);                                  // east, then south: the locked door
        Press(Keys.Right);
        Press(Keys.Up);
        Assert.True(Offers(_runner.Pending!, "PICK"));
        Press(Keys.P);                                      // the rogue picks it, and the party goes through
        Assert.Null(_runner.Pending);
        Assert.Equal((S.StartX, S.Row + 1), (pos.X, pos.Y));

        Press(Keys.A);
        Assert.True(_game.Loop.ShowAreaMap);
        Press(Keys.A);
        Press(Keys.S);
        Assert.True(_game.Loop.SearchOn);
    }

    [Fact]
    public void A_party_menu_save_starts_the_game_as_the_menus_begin_does()
    {
        var save = Path.Combine(Directory.CreateTempSubdirectory("goldbox-save-").FullName, "a.json");
        PorEngineSave.Write(save, PorGame.UnstartedSave(PorModule.Open(Module()), S.Party(), 'A'));
        Enter(save: save);
        Assert.Equal(4, _game.Memory.Party!.Members.Count);
        Press(Keys.Up);                                     // the script's square event runs
        Assert.True(Offers(Until(p => p is ChoiceRequest, _ => Keys.Enter)!, "LEFT"));
        Directory.Delete(Path.GetDirectoryName(save)!, recursive: true);
    }

    [Fact]
    public void The_room_behind_the_door_leads_to_the_overland_where_the_party_travels()
    {
        Enter(party: S.Party());
        Press(Keys.Left);                                   // south, through the picked door
        Press(Keys.Up);
        Press(Keys.P);
        Press(Keys.Right);                                  // west onto the gate square
        Press(Keys.Up);
        Assert.Null(Until(_ => false, _ => Keys.Enter));
        Assert.Equal(S.Overland, _game.Vm.CurrentScript);
        Assert.True(Overland.Commands(_game.Memory));

        Press(Keys.Up);                                     // one tile north on the overland
        Assert.Equal((S.LandX, S.LandY - 1), Overland.Position(_game.Memory));
    }

    [Fact]
    public void A_script_prints_asks_a_menu_a_question_and_waits_for_a_key()
    {
        Enter();
        (_player.Journal.Recording, _player.Journal.Where) = (true, () => JournalPlace.Of(_game));  // as Program.Wire does
        Press(Keys.Up);                                     // onto the print square
        var menu = Assert.IsType<ChoiceRequest>(Until(p => p is ChoiceRequest, _ => Keys.Enter));
        Assert.Equal(["LEFT", "RIGHT"], menu.Items);
        Press(Keys.Down);
        Press(Keys.Enter);
        Assert.Equal(1, _game.Memory.Read(S.MenuAnswer));

        Assert.IsType<TextRequest>(Until(p => p is TextRequest, _ => Keys.Enter));
        foreach (var k in new[] { Keys.O, Keys.A, Keys.K, Keys.Enter }) Press(k);
        Assert.Equal("OAK", _game.Memory.ReadText(S.Answer));

        Assert.IsType<KeyRequest>(Until(p => p is KeyRequest, _ => Keys.Enter));    // the tale fills the window
        Press(Keys.Space);
        Assert.Null(Until(_ => false, _ => Keys.Enter));
        Assert.Contains("READ THE REST", string.Concat(_player.Text.Lines));  // the second page
        Assert.Equal((JournalKind.TavernTale, 2), _player.Journal.Entries.Select(e => (e.Kind, e.Number)).Single());
    }

    [Fact]
    public void An_encounter_menu_leads_to_a_parley()
    {
        Enter(S.EncounterX + 1);
        Press(Keys.Up);
        Assert.True(Offers(Until(p => p is ChoiceRequest, _ => Keys.Enter)!, "TALK"));
        Press(Keys.T);
        Assert.True(Offers(Until(p => p is ChoiceRequest, _ => Keys.Enter)!, "KIND"));
        Press(Keys.K);
        Assert.Null(Until(_ => false, _ => Keys.Enter));
        Assert.Equal(3, _game.Memory.Read(S.ParleyAnswer));  // the nice answer
    }

    [Fact]
    public void A_fight_runs_to_its_end_and_the_party_shares_the_loot()
    {
        var party = S.Party();
        var (odo, pip) = (party.Members[2], party.Members[3]);
        var staff = S.Item(2, 2);
        (staff[52], staff[60], staff[61]) = (1, 2, 13);     // readied, two charges of the mage's first spell
        odo.Items.Add(staff);
        (pip[CreatureField.Status], pip[CreatureField.Hp], pip[CreatureField.InPlay]) = (5, 0, 0);  // dying
        Enter(S.FightX + 1, party: party);
        Press(Keys.Up);
        Assert.NotNull(Until(_ => _player.FightView.Active, _ => Keys.Enter));
        // USE (the mage's staff), TURN (the priest destroys the dead orc), CAST and DONE > BANDAGE once each,
        // then every member fights on its own (QUICK) until no orc stands; the party fights no more.
        var done = new HashSet<string>();
        List<EclCharacter>? monsters = null;
        Keys Act(PlayerRequest p)
        {
            monsters ??= [.. _game.Encounter.State.Monsters];
            if (Offers(p, "QUICK"))
            {
                foreach (var (word, key) in new[] { ("USE", Keys.U), ("TURN", Keys.T), ("CAST", Keys.C) })
                    if (Offers(p, word) && done.Add(word)) return key;
                return done.Contains("BANDAGE") ? Keys.Q : Keys.D;
            }
            if (Offers(p, "BANDAGE") && done.Add("BANDAGE")) return Keys.B;
            return Offers(p, "READY") ? Keys.U : Offers(p, "CAST") ? Keys.C : Offers(p, "NO") ? Keys.N : Keys.Enter;
        }
        var loot = Until(p => Offers(p, "SHARE"), Act);
        Assert.NotNull(loot);
        Assert.Equal(4, done.Count);
        Assert.True(staff[60] < 2);                         // USE spent a charge
        Assert.Equal(0, odo[CreatureField.SpellsMemorised]); // CAST spent the memorised spell
        Assert.Equal(4, pip[CreatureField.Status]);         // bandaged: unconscious, no longer dying
        Assert.All(monsters!, orc => Assert.NotEqual(0, orc[CreatureField.Status]));
        Assert.Equal(8, monsters!.Single(m => m.Name == "DEAD ORC")[CreatureField.Status]);  // TURN destroyed it (gone)

        var gold = party.Members.Sum(Money.CharacterGold);
        Press(Keys.S);
        Assert.True(party.Members.Sum(Money.CharacterGold) > gold);
        Assert.Null(Until(_ => false, p => Offers(p, "YES") ? Keys.N : Keys.Escape));  // leave the items
        Assert.False(_player.FightView.Active);
    }

    [Fact]
    public void The_camp_views_scribes_saves_and_rests()
    {
        var saves = Directory.CreateTempSubdirectory("goldbox-camp-").FullName;
        var party = S.Party();
        var odo = party.Members[2];
        var scroll = S.Item(7, 7);
        (scroll[48], scroll[60]) = (0xD3, 15);               // one page: a first-level mage spell ODO lacks
        odo.Items.Add(scroll);
        Enter(party: party);
        _player.SaveFolder = saves;
        Press(Keys.E);
        Press(Keys.V);                                      // VIEW the first member, back
        Assert.IsType<ListRequest>(_runner.Pending);
        Press(Keys.Escape);
        Press(Keys.End);                                    // the mage: MAGIC > SCRIBE the scroll's spell
        Press(Keys.End);
        Press(Keys.M);
        Press(Keys.S);
        Press(Keys.Enter);
        Assert.Equal(15 | 0x80, scroll[60]);                // marked, to be copied over a rest
        foreach (var k in new[] { Keys.Escape, Keys.Escape, Keys.Y, Keys.Escape }) Press(k);
        Assert.True(Offers(_runner.Pending!, "MAGIC"));
        Press(Keys.M);
        Assert.True(Offers(_runner.Pending!, "MEMORIZE"));
        Press(Keys.Escape);
        Press(Keys.S);                                      // save to slot C
        Press(Keys.C);
        Until(p => Offers(p, "REST"), p => Offers(p, "YES") ? Keys.N : Keys.Enter);
        Assert.NotEmpty(Directory.GetFiles(saves, "*.json", SearchOption.AllDirectories));

        Press(Keys.R);                                      // rest: an hour more, then rest
        Press(Keys.H);
        Press(Keys.I);
        Press(Keys.R);
        Until(p => Offers(p, "MAGIC"), p => Offers(p, "YES") ? Keys.N : Keys.None);  // no key stops it
        Assert.True(GameClock.TotalMinutes(_game.Memory) > 30);                    // the first interval at least
        Directory.Delete(saves, recursive: true);
    }

    [Fact]
    public void The_shop_sells_appraises_pools_and_the_temple_heals_and_cures_for_gold()
    {
        var party = S.Party();
        var bran = party.Members[0];
        Enter(S.ShopX + 1, party: party);
        Press(Keys.Up);
        Assert.True(Offers(Until(p => p is ChoiceRequest, _ => Keys.Enter)!, "BUY"));
        Press(Keys.B);
        Press(Keys.Down);
        Press(Keys.B);                                      // the stock's second item, for one gold
        Press(Keys.Escape);
        Assert.Single(bran.Items);
        Assert.Equal(199, Money.CharacterGold(bran));
        void Key(params Keys[] keys)
        {
            foreach (var k in keys)
            {
                Until(p => p is not DelayRequest, _ => Keys.None);
                Press(k);
            }
        }
        bran.SetWord(Money.Gems, 2);
        Key(Keys.A, Keys.Enter, Keys.S, Keys.Enter, Keys.S); // APPRAISE each gem and SELL it
        Assert.Equal(0, bran.Word(Money.Gems));
        Assert.True(Money.CharacterGold(bran) > 199);
        Key(Keys.P);                                         // POOL
        Assert.All(party.Members, m => Assert.Equal(0, Money.CharacterGold(m)));
        Key(Keys.T, Keys.Enter, Keys.D1, Keys.D0, Keys.Enter, Keys.Escape);  // TAKE 10 gold
        Assert.Equal(10, Money.CharacterGold(bran));
        Key(Keys.S);                                         // SHARE the rest
        Assert.True(Money.CharacterGold(bran) > 10);
        Key(Keys.Escape);
        Until(_ => false, p => Offers(p, "YES") ? Keys.N : Keys.Escape);

        bran[CreatureField.Hp] = 10;
        bran.Effects.Add([33, 0, 0, 0, 0, 0, 0, 0, 0]);     // blind
        for (var k = 0; k < 7; k++) bran.SetWord(Money.Coins + 2 * k, (ushort)(k == 3 ? 1200 : 0));  // gold only
        Press(Keys.Up);                                     // on to the temple
        Assert.True(Offers(Until(p => p is ChoiceRequest, _ => Keys.Enter)!, "HEAL"));
        Press(Keys.H);
        Press(Keys.Down);
        Press(Keys.Down);                                   // cure light wounds, 100 gold
        Press(Keys.H);
        Until(p => p is ListRequest, p => Offers(p, "YES") ? Keys.Y : Keys.Enter);
        Assert.True(bran[CreatureField.Hp] > 10);
        Press(Keys.Up);
        Press(Keys.Up);                                     // cure blindness, 1000 gold
        Press(Keys.H);
        Until(p => p is ListRequest, p => Offers(p, "YES") ? Keys.Y : Keys.Enter);
        Assert.False(bran.HasEffect(33));
        Assert.Equal(100, Money.CharacterGold(bran));
    }

    [Fact]
    public void A_script_opens_the_training_hall_and_its_begin_goes_back()
    {
        Enter(S.HallX + 1, party: S.Party());
        Press(Keys.Up);
        var hall = Assert.IsType<HallMenuRequest>(Until(p => p is HallMenuRequest, _ => Keys.Enter));
        Assert.Contains(hall.Entries, e => e.Key == 'B');
        Press(Keys.B);
        Assert.Null(Until(_ => false, _ => Keys.Enter));
        Assert.Equal(S.HallX, _game.Memory.Position.X);
    }

    [Fact]
    public void The_end_square_plays_the_end_game_and_the_client_quits()
    {
        Enter(S.EndX + 1, party: S.Party());
        Press(Keys.Up);
        Assert.Null(Until(_ => false, _ => Keys.Enter));
        Assert.True(_game.Vm.GameEnded);
        Assert.True(_host.Quitted);
    }
}
