using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>Remove, Drop, Add and the load and save screens over the roster.</summary>
public sealed partial class PartyMenuFlow
{
    /// <summary>Remove the current character from the party, saving it to the roster first.</summary>
    public void Remove()
    {
        EclCharacter c = Party.Current;
        if (c == null)
        {
            return;
        }

        // Names are passed through SaveNames before the roster write.
        AmigaView.SaveNames([c]);
        _roster.Save(c, Party);
        // The spell globals go along with the removal, and may be null when no memory is loaded.
        PartyMenu.RemoveCurrent(Party, Globals);
    }

    /// <summary>Drop the character forever after asking twice.</summary>
    public void Drop()
    {
        EclCharacter c = Party.Current;
        if (c == null)
        {
            return;
        }

        if (YesNo(_texts.DropForever(c.Name)) && YesNo(_texts.AreYouSure))
        {
            // The parting message depends on whether the InPlay byte is 0.
            _notice = c[PartyMenu.InPlay] == 0 ? _texts.DumpOutBack(c.Name) : _texts.BidsFarewell(c.Name);
            PartyMenu.RemoveCurrent(Party, Globals);
        }
        else
        {
            _notice = _texts.SighOfRelief(c.Name);
        }
    }

    /// <summary>Add roster characters until the party is full or the player leaves the list.</summary>
    public void Add()
    {
        List<string> roster = _roster.Entries(Party);
        // With an empty roster the list is never shown and the roster file is not rewritten.
        if (roster.Count == 0)
        {
            return;
        }

        int selected = 0;
        IReadOnlyList<string> nav =
            CombatTexts.Words(CombatMsg.AimNextPrevManual);
        ListPaging paging = new(nav.ElementAtOrDefault(0) ?? "NEXT", nav.ElementAtOrDefault(1) ?? "PREV", AddRows,
            AmigaView.On ? 1 : _texts.AddExit.Count);
        int count;
        do
        {
            var request = new ListRequest([], [.. roster.Select(AmigaView.Case)], _texts.AddExit,
                _texts.AddExit.Count - 1, AddFirstRow, 18)
            {
                Selected = selected,
                RowActions = new HashSet<int> { 0 },
                Paging = paging,
                Spell = new SpellPageLayout("", 15, "") { CentredTitle = true, Prompt = AmigaView.Case(_texts.AddPrompt) },
            };
            Highlight.ListEntered(selected, roster.Count);
            if (_ask(new PickRequest(roster, _texts.AddExit, 1)
                {
                    Prompt = _texts.AddPrompt,
                    List = request,
                })
                is not ListAnswer a)
            {
                break;
            }

            // Only a row pick (0 or -1) stays in the list. Any other action leaves it.
            if (a.Action is not (0 or -1))
            {
                break;
            }

            selected = a.Row;
            count = 0;
            // Names marked '*' are already in the party, and the mark keeps them from being added
            // twice.
            if (selected >= 0 && selected < roster.Count && !roster[selected].StartsWith('*'))
            {
                EclCharacter added = _roster.Load(roster[selected]);
                if (added != null)
                {
                    roster[selected] = "* " + roster[selected];
                    // continue jumps to the loop test using the count TryAdd answered.
                    count = PartyMenu.TryAdd(Party, added, LevelStatsOf).Item2;
                    continue;
                }
            }

            // A marked row or a failed load tests fullness against the current player characters.
            count = PartyMenu.CountPlayerCharacters(Party);
        } while (!PartyMenu.AddFull(Party, count));

        // Every way out of the loop reaches this write, so the '*' marks are saved.
        _roster.WriteEntries(roster);
    }

    /// <summary>Load a saved game: pick the slot, read it, and either run the game it answers with
    /// or keep it to start from the menu with its restored party. A failed read prints an error.</summary>
    private void Load()
    {
        if (PickSlot() is not { } slot || LoadGame == null)
        {
            return;
        }

        PorGame created;
        try
        {
            created = LoadGame(slot, Random.Seed,
                s =>
                {
                    // Runs as soon as the save is read. Only a game that does not resume in the
                    // Labyrinth starts at once.
                    if (s.LoadedInterfaceState != LoadedInterface.Labyrinth)
                    {
                        Started = s;
                    }
                });
        }
        catch (Exception e) when (e is FormatException or IOException or System.Text.Json.JsonException)
        {
            // Cleared because the callback may already have set it before the read failed.
            Started = null;
            Console.Error.WriteLine($"load {slot}: {e.Message}");
            _notice = _texts.CouldNotLoad(slot);
            return;
        }

        if (created.LoadedInterfaceState != LoadedInterface.Labyrinth)
        {
            Started = created;
            return;
        }

        // A Labyrinth save is kept for Start, and its party replaces the menu's.
        _loaded = created;   // Start runs this game
        Party.Members.Clear();
        EclParty roster = created.Memory.Party;
        if (roster != null)
        {
            Party.Members.AddRange(roster.Members);
        }

        // The index is -1 when the save held no members.
        Party.CurrentIndex = Party.Members.Count > 0 ? 0 : -1;
    }

    /// <summary>The slot to load — the browser while it is paged, the slot letters otherwise;
    /// null when none is picked.</summary>
    public char? PickSlot()
    {
        if (Saves is { PageOn: true } && LoadGame != null)
        {
            // An empty browser prints the no-saves notice instead of paging.
            return Saves.LoadEntries().Count == 0
                ? Empty()
                : SavePages.PickLoad(Saves, _ask);
        }

        IReadOnlyList<char> slots = SaveSlots?.Invoke() ?? [];
        if (slots.Count == 0 || LoadGame == null)
        {
            return Empty();
        }

        var lines = slots.Select(s => s.ToString()).ToList();
        // An answer outside the slot list counts as no pick.
        return _ask(new ChoiceRequest(null, lines, false, lines.Count)
        {
            MenuPrompt = _texts.LoadWhich,
        }) is int p && p >= 0 && p < slots.Count
            ? slots[p]
            : null;

        char? Empty()
        {
            _notice = _texts.NoSaves;
            return null;
        }
    }

    /// <summary>Save the game: pick a slot (the browser while it is paged, else slots A to J)
    /// and write it through SaveGame.</summary>
    /// <returns>Whether a save was made.</returns>
    private bool SaveMenu()
    {
        if (SaveGame == null)
        {
            _notice = _texts.NotBuilt(_texts.MenuItem((int)PartyMenuItem.SaveGame));
            return false;
        }

        char slot;
        if (Saves is { PageOn: true } pageBook)
        {
            if (SavePages.PickSave(pageBook, _ask) is not char picked)
            {
                return false;
            }

            slot = picked;
        }
        else
        {
            (List<string> labels, string hotkeys) = _texts.SaveSlots;
            if (_ask(new ChoiceRequest(null,
                        labels, false, -1)
                {
                    MenuPrompt = _texts.SaveWhich,
                    Hotkeys = hotkeys,
                }) is not int n || n < 0 || n >= labels.Count || hotkeys[n] is < 'A' or > 'J')
            {
                return false;
            }

            slot = hotkeys[n];
        }

        // For a party not loaded from a save, _loaded is null here.
        string error = SaveGame(slot, Party, _loaded);
        if (error != null)
        {
            // A failed write leaves its message as the notice and counts as not saved.
            _notice = error;
            return false;
        }

        return true;
    }
}
