using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Core.Ecl;

public sealed partial class EclVm
{
    /// <summary>
    /// Runs one command. Pc stands on the opcode byte; the operands are loaded first, which
    /// leaves Pc on the next command, and jumps then move it on. Returns null to go on, or the
    /// result that ends the run (a RETURN that falls through to the caller).
    /// </summary>
    private EclRunResult? Execute(byte op)
    {
        ushort start = Pc;
        EclOpcodeInfo? info = Profile.Opcodes.Get(op);
        if (info == null)
        {
            string name = Profile.Opcodes.Name(op);
            if (Policy.UnhandledOpcode == UnhandledOpcodeMode.Fault)
                throw new EclVmFault($"unhandled opcode {name} at {start:X4} under {Profile.Name}");
            // Skipped as the decoder sizes it: one byte, no operands.
            Diag($"[?] unhandled opcode {name} at {start:X4}: skipped as one byte");
            Pc = (ushort)(start + 1);
            return null;
        }
        try
        {
            return info.Variadic == EclVariadic.None ? ExecuteFixed(op, info) : ExecuteVariadic(op, info);
        }
        catch (EclAwaitingInput)
        {
            // Pc goes back to the waiting command, so a run from Pc asks again once the host has
            // an answer.
            Pc = start;
            throw;
        }
    }

    private EclRunResult? ExecuteFixed(byte op, EclOpcodeInfo info)
    {
        LoadOperands(1, info.FixedCount);
        switch (op)
        {
            case EclOpcodes.Exit:
                DoExit();
                break;
            case EclOpcodes.Goto:
                Pc = TargetWord(1);
                break;
            case EclOpcodes.Gosub:
            {
                ushort target = TargetWord(1);
                _gosub.Push(Pc);
                Pc = target;
                break;
            }
            case EclOpcodes.Compare:
                DoCompare();
                break;
            case EclOpcodes.Add:
                Memory.Write(DestWord(3), (ushort)(Value(1) + Value(2)));
                break;
            case EclOpcodes.Sub:
                Memory.Write(DestWord(3), (ushort)(Value(1) - Value(2)));
                break;
            case EclOpcodes.Div:
            {
                int a = Value(1), b = Value(2);
                if (b == 0)
                    throw new EclVmFault("DIV by zero (run-time error 200)");
                Memory.Write(DestWord(3), (ushort)(a / b));
                break;
            }
            case EclOpcodes.Mul:
                Memory.Write(DestWord(3), (ushort)(Value(1) * Value(2)));
                break;
            case EclOpcodes.Random:
            {
                // Draws 0..max: the host's range is one more than the maximum.
                ushort range = (ushort)(Value(1) + 1);
                ushort r = 0;
                HostCall("Random", [Num(range)], () => Num(r), () => r = Host.Random(range));
                Memory.Write(DestWord(2), r);
                break;
            }
            case EclOpcodes.Save:
                // A text goes to memory one character per cell; a number as one value.
                if (_slotType[1] >= 0x80)
                    Memory.WriteText(DestWord(2), Text(1));
                else
                    Memory.Write(DestWord(2), Value16(1));
                break;
            case EclOpcodes.LoadChar:
                DoLoadChar();
                break;
            case EclOpcodes.LoadMon:
            {
                ushort[] v = Values(1, 3);
                HostCall("LoadMonster", Nums(v), null, () => Host.LoadMonster(v[0], v[1], v[2]));
                break;
            }
            case EclOpcodes.SetupMon:
            {
                ushort[] v = Values(1, 3);
                HostCall("SetupMonster", Nums(v), null, () => Host.SetupMonster(v[0], v[1], v[2]));
                break;
            }
            case EclOpcodes.Approach:
                HostCall("Approach", [], null, Host.Approach);
                break;
            case EclOpcodes.Picture:
            {
                ushort picture = Value16(1);
                HostCall("Picture", [Num(picture)], null, () => Host.Picture(picture));
                break;
            }
            case EclOpcodes.InputNum:
            {
                ushort dst = DestWord(2);
                int n = 0;
                HostCall("InputNumber", [Num(Value(1))], () => Num(n), () => n = Host.InputNumber());
                Memory.Write(dst, (ushort)n);
                break;
            }
            case EclOpcodes.InputStr:
            {
                ushort dst = DestWord(2);
                string s = "";
                HostCall("InputString", [Num(Value(1))], () => s, () => s = NormaliseInput(Host.InputString(), AmigaText));
                Memory.WriteText(dst, s);
                break;
            }
            case EclOpcodes.Print:
            case EclOpcodes.PrintClr:
            {
                string text = Text(1);
                bool clear = op == EclOpcodes.PrintClr;
                HostCall(clear ? "PrintClear" : "Print", [text], null, () => Host.Print(text, clear));
                break;
            }
            case EclOpcodes.Return:
                return DoReturn();
            case EclOpcodes.CmpAnd:
                // Equal only when both pairs are equal.
                SetFlags(Value(1) == Value(2) && Value(3) == Value(4) ? 0 : 1);
                break;
            case EclOpcodes.IfEq:
            case EclOpcodes.IfNe:
            case EclOpcodes.IfLt:
            case EclOpcodes.IfGt:
            case EclOpcodes.IfLe:
            case EclOpcodes.IfGe:
            {
                // The IFs run in flag order, IFEQ reading FlagEq up to IFGE reading FlagGe. A
                // false test skips the next command by its table skip count.
                bool taken = Flags[op - EclOpcodes.IfEq];
                if (_step != null)
                    _step.IfTaken = taken;
                if (!taken)
                    SkipNextInstruction();
                break;
            }
            case EclOpcodes.ClrMon:
                HostCall("ClearMonsters", [], null, Host.ClearMonsters);
                break;
            case EclOpcodes.PartyStr:
            {
                ushort dst = DestWord(1);
                ushort strength = 0;
                if (PartyRulesFor("PARTYSTR") && Memory.Party is { } party)
                    strength = PartyStrength(party);
                else
                    HostCall("PartyStrength", [], () => Num(strength), () => strength = Host.PartyStrength());
                Memory.Write(dst, strength);
                break;
            }
            case EclOpcodes.ChkParty:
                DoCheckParty();
                break;
            case EclOpcodes.NewEcl:
                DoNewEcl((ushort)(Value(1) & 0xFF));
                break;
            case EclOpcodes.LoadFiles:
                if (CotabHandlers)
                    DoLoadFilesCotab();
                else if (PorHandlers)
                    DoLoadFiles();
                else
                    DoLoadFilesSotsb();
                Memory.FilesLoadedSinceSwitch = true;
                EntryPairStep(true);
                break;
            case EclOpcodes.PSurprise:
                // One d6 for each side.
                Memory.Write(DestWord(1), (ushort)DieRoll(6));
                Memory.Write(DestWord(2), (ushort)DieRoll(6));
                break;
            case EclOpcodes.Surprise:
            {
                // [?] Each side's total is its two values; the lower side is surprised. Bit 0
                // marks the party and bit 1 the monsters, as the fight's initiative reads them.
                int party = Value(1) + Value(2);
                int monsters = Value(3) + Value(4);
                Memory.Write(Profile.Cells.SurpriseResult, (ushort)(party < monsters ? 1 : monsters < party ? 2 : 0));
                break;
            }
            case EclOpcodes.Combat:
                HostCall("Combat", [], null, Host.Combat);
                break;
            case EclOpcodes.Treasure:
            {
                ushort[] v = Values(1, 8);
                HostCall("Treasure", Nums(v), null, () => Host.Treasure(v));
                break;
            }
            case EclOpcodes.Rob:
            {
                ushort[] v = Values(1, 3);
                if (PartyRulesFor("ROB"))
                    PartyRules.Rob(v[0], v[1]);
                else
                    HostCall("Rob", Nums(v), null, () => Host.Rob(v[0], v[1], v[2]));
                break;
            }
            case EclOpcodes.EncMenu:
                DoEncounterMenu();
                break;
            case EclOpcodes.GetTable:
            {
                // The table operand is an address; the index counts cells from it.
                ushort dst = DestWord(3);
                Memory.Write(dst, ReadMem((ushort)(DestWord(1) + Value(2))));
                break;
            }
            case EclOpcodes.Parley:
            {
                ushort[] v = Values(1, 5);
                ushort dst = DestWord(6);
                ushort r = 0;
                HostCall("Parley", Nums(v), () => Num(r), () => r = Host.Parley(v[0], v[1], v[2], v[3], v[4]));
                Memory.Write(dst, r);
                break;
            }
            case EclOpcodes.Call:
            {
                ushort routine = Value16(1);
                HostCall("Call", [JsonlTraceWriter.Hex(routine)], null, () => Host.Call(routine));
                break;
            }
            case EclOpcodes.Damage:
            {
                ushort[] v = Values(1, 5);
                if (PartyRulesFor("DAMAGE"))
                {
                    bool killed = PartyRules.Damage(v[0], v[1], v[2], v[3], v[4]);
                    HostCall("DamageEnd", [killed ? "killed" : "alive"], null, () => Host.DamageEnd(killed));
                }
                else
                {
                    HostCall("Damage", Nums(v), null, () => Host.Damage(v[0], v[1], v[2], v[3], v[4]));
                }
                break;
            }
            case EclOpcodes.And:
                Memory.Write(DestWord(3), (ushort)(Value(1) & Value(2)));
                break;
            case EclOpcodes.Or:
                Memory.Write(DestWord(3), (ushort)(Value(1) | Value(2)));
                break;
            case EclOpcodes.SpriteOff:
                HostCall("SpriteOff", [], null, Host.SpriteOff);
                break;
            case EclOpcodes.FindItem:
            {
                // Found sets the equal flag.
                ushort item = Value16(1);
                bool found = false;
                HostCall("FindItem", [Num(item)], () => found ? "found" : "none", () => found = Host.FindItem(item));
                SetFlags(found ? 0 : 1);
                break;
            }
            case EclOpcodes.PrintRet:
                HostCall("PrintReturn", [], null, Host.PrintReturn);
                break;
            case EclOpcodes.Clock:
                if (info.FixedCount == 2)
                {
                    byte amount = (byte)Value(1), unit = (byte)Value(2);
                    HostCall("AdvanceClock", [Num(amount), Num(unit)], null, () => Host.AdvanceClock(amount, unit));
                }
                else
                {
                    ushort minutes = Value16(1);
                    HostCall("Clock", [Num(minutes)], null, () => Host.Clock(minutes));
                }
                break;
            case EclOpcodes.SaveTable:
                Memory.Write((ushort)(DestWord(2) + Value(3)), Value16(1));
                break;
            case EclOpcodes.AddNpc:
                DoAddNpc();
                break;
            case EclOpcodes.LoadPieces:
                if (CotabHandlers)
                    DoLoadPiecesCotab();
                else if (PorHandlers)
                    DoLoadPieces();
                else
                    DoLoadPiecesSotsb();
                EntryPairStep(false);
                break;
            case EclOpcodes.Program:
                DoProgram(Value16(1));
                break;
            case EclOpcodes.Who:
                DoWho(Text(1));
                break;
            case EclOpcodes.Delay:
                HostCall("Delay", [], null, Host.Delay);
                break;
            case EclOpcodes.Spell:
                DoSpell();
                break;
            case EclOpcodes.Protect:
                DoProtect();
                break;
            case EclOpcodes.ClearBox:
                HostCall("ClearBox", [], null, Host.ClearBox);
                break;
            case EclOpcodes.Dump:
                DoDump();
                break;
            case EclOpcodes.FindSpecial:
            {
                // Equal when a party member carries the effect.
                byte effect = (byte)Value(1);
                bool found = Memory.Party?.Members.Any(m => m.HasEffect(effect)) ?? false;
                SetFlags(found ? 0 : 1);
                break;
            }
            case EclOpcodes.DestroyItems:
                DoDestroyItems();
                break;
            case EclOpcodes.AddEp:
                DoAddEp();
                break;
            default:
                throw new EclVmFault($"opcode {Profile.Opcodes.Name(op)} has a table row but no handler");
        }
        return null;
    }

    private EclRunResult? ExecuteVariadic(byte op, EclOpcodeInfo info)
    {
        switch (op)
        {
            case EclOpcodes.VMenu:
            {
                ushort dst = 0;
                string prompt = "";
                int count = LoadVariadic(info, () =>
                {
                    dst = DestWord(1);
                    prompt = Text(2);
                });
                string[] choices = Choices(count);
                ushort r = 0;
                HostCall("VerticalMenu", [prompt, .. choices], () => Num(r), () => r = Host.VerticalMenu(prompt, choices));
                Memory.Write(dst, r);
                break;
            }
            case EclOpcodes.HMenu:
            {
                ushort dst = 0;
                int count = LoadVariadic(info, () => dst = DestWord(1));
                string[] choices = Choices(count);
                ushort r = 0;
                HostCall("HorizontalMenu", choices, () => Num(r), () => r = Host.HorizontalMenu(choices));
                Memory.Write(dst, r);
                break;
            }
            case EclOpcodes.OnGoto:
            case EclOpcodes.OnGosub:
            {
                // The selector counts from 0, as the menus answer; one past the targets falls
                // through to the next command.
                int select = 0;
                int count = LoadVariadic(info, () => select = Value(1));
                if (select < count)
                {
                    ushort target = TargetWord(select + 1);
                    if (op == EclOpcodes.OnGosub)
                        _gosub.Push(Pc);
                    Pc = target;
                }
                break;
            }
            default:
                throw new EclVmFault($"opcode {Profile.Opcodes.Name(op)} has a variadic row but no handler");
        }
        return null;
    }

    private string[] Choices(int count)
    {
        string[] choices = new string[count];
        for (int k = 0; k < count; k++)
            choices[k] = Text(k + 1);
        return choices;
    }

    private static string[] Nums(ushort[] values) => values.Select(v => Num(v)).ToArray();

    /// <summary>
    /// A RETURN pops the gosub stack. On an empty stack the profile decides: the run falls
    /// through to whoever started the vector, or the RETURN acts as an EXIT.
    /// </summary>
    private EclRunResult? DoReturn()
    {
        if (_gosub.Count > 0)
        {
            Pc = _gosub.Pop();
            return null;
        }
        if (Profile.ReturnOnEmptyStack == EclReturnOnEmptyStack.Exits)
        {
            DoExit();
            return null;
        }
        return new EclRunResult(EclStopReason.RanReturn, 0, null);
    }

    private void DoLoadChar()
    {
        ushort v = Value16(1);
        if (Memory.Party == null)
        {
            HostCall("LoadCharacter", [Num(v)], null, () => Host.LoadCharacter(v));
            return;
        }
        // Every handler set selects through the party rules, which know each set's miss rule.
        if (PartyRules.LoadCharacter(v) is { } removed)
            _step?.HostCalls.Add(new EclTraceHostCall("RemoveFromParty", [removed.Name], null));
    }

    private void DoCheckParty()
    {
        ushort[] v = Values(1, 2);
        ushort[] dst = [DestWord(3), DestWord(4), DestWord(5), DestWord(6)];
        EclPartyCheck? check = null;
        if (PartyRulesFor("CHKPARTY"))
        {
            check = PartyRules.CheckParty(v[0], v[1]);
            if (check == null)
                Diag($"[?] CHKPARTY selector {v[0]:X4} has no record field: host call");
        }
        if (check == null)
        {
            EclPartyCheck hostCheck = default;
            HostCall("CheckParty", Nums(v), () => $"{hostCheck.Min},{hostCheck.Max},{hostCheck.Average},{hostCheck.Any}",
                () => hostCheck = Host.CheckParty(v[0], v[1]));
            check = hostCheck;
        }
        EclPartyCheck c = check.Value;
        Memory.Write(dst[0], c.Min);
        Memory.Write(dst[1], c.Max);
        Memory.Write(dst[2], c.Average);
        Memory.Write(dst[3], c.Any);
    }

    /// <summary>
    /// NEWECL queues the script, tells the host, and ends the run as an EXIT does; the caller
    /// follows the change with FollowScriptChanges.
    /// </summary>
    private void DoNewEcl(ushort script)
    {
        HostCall("ScriptChanging", [Num(script)], null, () => Host.ScriptChanging(script));
        PendingScript = script;
        _pendingNotLoaded = true;
        ScriptChanged = true;
        _newEclThisRun = true;
        // The transition starts here, so loads seen from now on belong to the new script.
        Memory.FilesLoadedSinceSwitch = false;
        DoExit();
    }

    private void DoEncounterMenu()
    {
        ushort[] v = Values(1, 3);
        ushort dst = DestWord(4);
        ushort[] reactions = Values(5, 5);
        string[] texts = [Text(10), Text(11), Text(12)];
        EclEncounterMenu menu = new(v[0], v[1], v[2], dst, reactions, texts, Value16(13), Value16(14));
        ushort? r = null;
        HostCall("EncounterMenu", Nums(v), () => r is ushort x ? Num(x) : "none", () => r = Host.EncounterMenu(menu));
        // A menu left with no result code leaves the destination as it was.
        if (r is ushort result)
            Memory.Write(dst, result);
    }

    /// <summary>
    /// PROGRAM hands a whole program part to the host. The camp runs the camp vectors around the
    /// host's camp; the end game (base span) and the area exit (Cotab) end the run loop. The ids the profile
    /// lists end the script as an EXIT does, unless the profile's guard cell holds a value.
    /// </summary>
    private void DoProgram(ushort program)
    {
        RestoreSelected();
        if (program == 9)
        {
            ProgramCamp();
        }
        else
        {
            HostCall("Program", [Num(program)], null, () => Host.Program(program));
            // The base span's end game leaves the program; the Cotab one asks and saves instead.
            if (program == 8 && PorHandlers)
                GameEnded = true;
            else if (program == 3 && CotabHandlers)
                LeaveArea = true;
        }
        if (!Profile.ProgramIdsThatExit.Contains(program))
            return;
        if (Profile.ProgramExitGuardCell is ushort guard && ReadMem(guard) != 0)
            return;
        DoExit();
    }

    private void DoWho(string prompt)
    {
        int? pick = null;
        HostCall("PickCharacter", [prompt], () => pick is int p ? Num(p) : "none", () => pick = Host.PickCharacter(prompt));
        // A pick of a member makes it current; no pick keeps the current one.
        if (pick is int index && Memory.Party is { } party && index >= 0 && index < party.Members.Count)
            party.CurrentIndex = index;
    }

    private void DoSpell()
    {
        ushort spell = Value16(1);
        ushort slotCell = DestWord(2), characterCell = DestWord(3);
        if (PartyRulesFor("SPELL"))
        {
            var (slot, found) = PartyRules.Spell(spell, Policy.SpellFoundResidue);
            Memory.Write(slotCell, slot);
            Memory.Write(characterCell, found);
            return;
        }
        (ushort, ushort)? r = null;
        HostCall("Spell", [Num(spell)], () => r is { } x ? $"{x.Item1},{x.Item2}" : "none", () => r = Host.Spell(spell));
        // A host with no answer leaves both cells as they were.
        if (r is { } answer)
        {
            Memory.Write(slotCell, answer.Item1);
            Memory.Write(characterCell, answer.Item2);
        }
    }

    /// <summary>
    /// The base span's PROTECT draws the glyph bytes held in memory at its address; the Cotab
    /// span's runs the copy protection, its operand unused.
    /// </summary>
    private void DoProtect()
    {
        if (CotabHandlers)
        {
            HostCall("CopyProtection", [], null, Host.CopyProtection);
            return;
        }
        ushort address = DestWord(1);
        byte[] glyphs = Memory.ReadText(address).Select(ch => (byte)ch).ToArray();
        HostCall("DrawGlyphs", [JsonlTraceWriter.Hex(address), Num(glyphs.Length)], null, () => Host.DrawGlyphs(address, glyphs));
    }
}
