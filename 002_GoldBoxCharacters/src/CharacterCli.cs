/*
 * Runs the character manager's command line: Run first strips an optional --library DIR pair, then
 * matches the first remaining word and the argument count to one command method. Every method
 * except import, party-import, schemas and list resolves its key argument through One, which must
 * find exactly one library character. Most commands then read or store through the same
 * CharacterLibrary and report on the output writer. Exit codes are 0 on success, 1 when one of the
 * caught exception types is thrown, 2 for a usage error and 3 when a rules check finds errors.
 */
using System.Text.Json;

namespace GoldBox.Characters;

/// <summary>The manager's command line. One character, one operation; every key argument
/// is a character id or a unique prefix of one, or its name.</summary>
public sealed class CharacterCli(TextWriter output, TextWriter error)
{
    /// <summary>
    /// Printed to the error writer by Bad whenever the arguments fit no command.
    /// </summary>
    public const string Usage =
        "usage: goldbox-chars [--library DIR] COMMAND …\r\n" +
        "  list                                    the library's characters\r\n" +
        "  show KEY [--json]                       one character (canonical JSON with --json)\r\n" +
        "  import FILE…                            characters from any file the manager reads: a character or party\r\n" +
        "                                          file (.json), PoR CHRDATxn.SAV / NAME.CHA (+ .ITM/.SPC), SAVGAMx.DAT\r\n" +
        "                                          (its party), the same files of PoR Amiga (.sav/.cha/.itm/.spc,\r\n" +
        "                                          savgamX.dat), the Client's engine saves and party-menu roster files;\r\n" +
        "                                          a game's folder: its SAVGAM, CHRDAT, .CHA and .GUY files (Amiga .cha)\r\n" +
        "  export KEY OUTDIR [--format F] [--stem S] [--roster]\r\n" +
        "                                          the game's own files: por-dos (default) S.SAV + .ITM/.SPC, or with\r\n" +
        "                                          --roster the party menu's NAME.CHA (name added to CHARLIST.TXT);\r\n" +
        "                                          cotab-dos S.SAV + .SWG/.FX, or\r\n" +
        "                                          NAME.GUY; por-amiga S.sav + .itm/.spc, or NAME.cha (the name as the\r\n" +
        "                                          Amiga stores it, added to charlist.txt); S defaults to the DOS name. The character must be in that\r\n" +
        "                                          format already (transfer it first)\r\n" +
        "  to-roster KEY [DIR]                     into the Client's PoR party-menu roster (default its folder)\r\n" +
        "  check KEY (--game DIR | --module DIR)   legal under its game's rules (PoR or Curse), read from that\r\n" +
        "                                          game's program\r\n" +
        "  transfer KEY --to TARGET [--game DIR] [--apply]\r\n" +
        "                                          the target's transfer rules (built in: cotab-dos, which needs the\r\n" +
        "                                          player's Curse folder; por-amiga and por-dos, between PoR DOS and\r\n" +
        "                                          Amiga, which need the Amiga folder with its 'program'; or a\r\n" +
        "                                          transfer.json): preview, or store\r\n" +
        "  hillsfar FILE.HIL --game DIR [--into KEY] [--apply]\r\n" +
        "                                          Curse's import of a Hillsfar character (DIR: the player's Curse\r\n" +
        "                                          folder): merged into the Curse or PoR character of the same name\r\n" +
        "                                          in the .HIL's folder (or into library character KEY) and trained,\r\n" +
        "                                          or a new one; preview, or store with --apply\r\n" +
        "  edit KEY FIELD=VALUE… [--apply]         the editor (any field the record holds, not bound by the rules;\r\n" +
        "                                          the character is marked edited): str int wis dex con cha strExc\r\n" +
        "                                          age xp hp hpMax hpRolled status level.CLASS money.KIND\r\n" +
        "                                          spell+=ID spell-=ID spells=all|none memorized=none drain=none\r\n" +
        "                                          item-=N item.N.plus|saveBonus|count|value|weight|readied|\r\n" +
        "                                          identified|cursed effect-=N effect.N.minutes|param effects=none;\r\n" +
        "                                          preview, or store with --apply\r\n" +
        "  history KEY | delete KEY | undo KEY\r\n" +
        "  party-save NAME KEY…                    a shareable party file in the library's parties/\r\n" +
        "  party-import FILE\r\n" +
        "  schemas DIR                             the JSON schemas of the character and party files";

    /// <summary>
    /// Returns the process exit code; output and error are the writers given to the constructor.
    /// </summary>
    public int Run(string[] args)
    {
        var argv = args.ToList();
        var library = CharacterPaths.Library;
        // Only the first --library is taken. It may stand anywhere, and the pair is removed so
        // that the command word is argv[0] and the positional arguments keep their indexes.
        var at = argv.IndexOf("--library");
        if (at >= 0)
        {
            // A trailing --library with no folder after it is a usage error, not an exception.
            if (at + 1 >= argv.Count) return Bad();
            library = argv[at + 1];
            argv.RemoveRange(at, 2);
        }
        if (argv.Count == 0) return Bad();
        // schemas needs no library, so it is answered before a CharacterLibrary is built; it
        // matches only when exactly one folder follows.
        if (argv is ["schemas", var schemaFolder])
        {
            CharacterSchemas.WriteAll(schemaFolder);
            output.WriteLine("schemas written to " + Path.GetFullPath(schemaFolder));
            return 0;
        }
        var characterLibrary = new CharacterLibrary(library);
        try
        {
            // Each case is guarded by argument count, and anything that fits no guard falls to
            // Bad. transfer also needs --to as its third word, and hillsfar is only chosen when
            // --game has a value. For edit, every --apply is removed from the list handed to the
            // editor.
            return argv[0] switch
            {
                "list" when argv.Count == 1 => List(characterLibrary),
                "show" when argv.Count is 2 or 3 => Show(characterLibrary, argv[1], argv.Contains("--json")),
                "import" when argv.Count >= 2 => Import(characterLibrary, argv.Skip(1)),
                "export" when argv.Count >= 3 => Export(characterLibrary, argv),
                "to-roster" when argv.Count is 2 or 3 => ToRoster(characterLibrary, argv[1],
                    argv.Count == 3 ? argv[2] : CharacterPaths.PorPartyRoster),
                "check" when argv.Count == 4 => Check(characterLibrary, argv[1], argv[2], argv[3]),
                "transfer" when argv.Count >= 4 && argv[2] == "--to" => Transfer(characterLibrary, argv[1],
                    argv[3], Opt(argv, "--game"), argv.Contains("--apply")),
                "hillsfar" when argv.Count >= 4 && Opt(argv, "--game") is { } hillsfarGame =>
                    Hillsfar(characterLibrary, argv[1], hillsfarGame, Opt(argv, "--into"),
                        argv.Contains("--apply")),
                "edit" when argv.Count >= 3 => Edit(characterLibrary, argv[1],
                    [.. argv.Skip(2).Where(x => x != "--apply")], argv.Contains("--apply")),
                "history" when argv.Count == 2 => History(characterLibrary, argv[1]),
                "delete" when argv.Count == 2 => Delete(characterLibrary, argv[1]),
                "undo" when argv.Count == 2 => Undo(characterLibrary, argv[1]),
                "party-save" when argv.Count >= 3 => PartySave(characterLibrary, argv[1], argv.Skip(2)),
                "party-import" when argv.Count == 2 => PartyImport(characterLibrary, argv[1]),
                _ => Bad(),
            };
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException
            or ArgumentException or JsonException or NotSupportedException or InvalidOperationException)
        {
            // Only these exception types become a one-line message and exit code 1; any other
            // exception leaves Run uncaught.
            error.WriteLine("goldbox-chars: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Exit code 2 marks arguments that fit no command, as distinct from 1 for a failed command.
    /// </summary>
    private int Bad()
    {
        error.WriteLine(Usage);
        return 2;
    }

    /// <summary>
    /// Find may return zero, one or several characters. Any count but one throws ArgumentException,
    /// which Run turns into a message and exit 1. When there are several, the message lists the
    /// first eight characters of each id so the user can type a longer prefix.
    /// </summary>
    private CharacterDocument One(CharacterLibrary lib, string key)
    {
        var hits = lib.Find(key);
        return hits.Count == 1 ? hits[0] :
            throw new ArgumentException(hits.Count == 0
                ? "no character '" + key + "' in " + lib.Folder
                : $"'{key}' names {hits.Count} characters: " +
                  string.Join(", ", hits.Select(c => c.Id[..8])));
    }

    /// <summary>
    /// One line per character, with padded columns and the classes joined by slashes, such as
    /// "Fighter 3/Thief 4". A character with no Native part shows "built" in place of a format.
    /// </summary>
    public static string Summary(CharacterDocument c) =>
        $"{c.Id[..8]}  {c.Name,-15}  {c.Race,-9} " +
        $"{string.Join("/", c.Classes.Select(x => $"{x.Class} {x.Level}")),-28} " +
        $"HP {c.HitPoints.Current}/{c.HitPoints.Max}  {c.Status}  " +
        $"({c.Native?.Format ?? "built"})";

    private int List(CharacterLibrary lib)
    {
        foreach (var c in lib.List())
            output.WriteLine(Summary(c));
        return 0;
    }

    private int Show(CharacterLibrary lib, string key, bool json)
    {
        var c = One(lib, key);
        if (json)
        {
            output.WriteLine(CharacterLibrary.ToJson(c));
            return 0;
        }
        var a = c.Abilities;
        output.WriteLine(Summary(c));
        output.WriteLine($"  {c.Gender}, {c.Alignment}, age {c.Age}, XP {c.Experience}");
        // Exceptional strength prints only when above zero, e.g. 18 with 5 gives "18/05", and 100
        // prints as "18/00".
        output.WriteLine($"  Str {a.Str}{(a.StrExc <= 0 ? "" : "/" + (a.StrExc == 100 ? "00" : a.StrExc.ToString("D2")))} " +
            $"Int {a.Int} Wis {a.Wis} Dex {a.Dex} Con {a.Con} Cha {a.Cha}");
        // Only non-zero money kinds are listed, so a character with no money prints "money: " and
        // nothing after it.
        output.WriteLine("  money: " + string.Join(", ", c.Money.Where(m => m.Value != 0).Select(m => $"{m.Key} {m.Value}")));
        // A character with no Spells part counts as knowing zero spells.
        output.WriteLine($"  {c.Items.Count} items, {c.Effects.Count} effects, {c.Spells?.Known.Count ?? 0} spells known");
        foreach (var entry in c.History)
            output.WriteLine($"  {entry.At} {entry.Event} {entry.Target} {entry.Note}");
        return 0;
    }

    private int Import(CharacterLibrary lib, IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            // A game folder imports every character in it; any other file is what
            // the format-detecting reader says it is.
            IEnumerable<(string File, CharacterDocument Character)> imported = Directory.Exists(f)
                ? CharacterImport.ReadGameFolder(f)
                : CharacterImport.Read(f).Select(c => (f, c));
            foreach (var (sourceFile, c) in imported)
            {
                // FindSame keeps a repeated import from adding a duplicate. A new character is
                // stored with the event "import", its native format and the source file's name,
                // and Summary shows the stored document that Put returns.
                if (lib.FindSame(c) is { } same)
                    output.WriteLine("already in the library: " + Summary(same));
                else
                    output.WriteLine("imported " + Summary(lib.Put(c, "import", c.Native?.Format,
                        Path.GetFileName(sourceFile))));
            }
        }
        return 0;
    }

    private int Export(CharacterLibrary lib, List<string> argv)
    {
        var c = One(lib, argv[1]);
        var outputDir = argv[2];
        // Format precedence: an explicit --format wins, then the character's own native format,
        // then por-dos.
        var format = Opt(argv, "--format") ?? c.Native?.Format ?? "por-dos";
        // --roster selects the party menu's roster file kind; otherwise the save-file kind is
        // planned. --stem is passed on even when it is absent, as null.
        var plan = CharacterExport.Plan(c, format, argv.Contains("--roster") ? "roster" : "save",
            outputDir, Opt(argv, "--stem"));
        var written = CharacterExport.Write(plan, false, lib);
        output.WriteLine(string.Join(", ", written) + " written to " + Path.GetFullPath(outputDir));
        // The list file is only reported when the plan's kind has one and Write actually returned
        // it among the files written.
        if (plan.Kind.ListFile is { } listFile && written.Contains(listFile))
            output.WriteLine($"'{c.Name}' added to {listFile} (the party menu's Add lists it)");
        return 0;
    }

    private int ToRoster(CharacterLibrary lib, string key, string folder)
    {
        var c = One(lib, key);
        // The document is always encoded with the PoR codec here, whatever its native format, and
        // the library records the folder as the target of an "export" event.
        PorCharacterFiles.WriteEngineRoster(folder, new PorCharacterCodec().Encode(c));
        lib.Put(c, "export", "por-party-roster", folder);
        output.WriteLine(c.Name + " added to the party-menu roster in " + Path.GetFullPath(folder));
        return 0;
    }

    private int Check(CharacterLibrary lib, string key, string kind, string folder)
    {
        var c = One(lib, key);
        IRulesCheck check;
        // A Curse character can only be checked against a Curse game folder. Every other character
        // is checked against a PoR program, read either from a game folder or from a module.
        if (c.Native?.Format == "cotab-dos")
        {
            if (kind != "--game")
                throw new ArgumentException("a Curse character is checked against the Curse game folder: --game DIR");
            check = new CotabRulesCheck(CotabProgram.Open(folder));
        }
        else
        {
            var program = kind switch
            {
                "--game" => Data.Por.PorProgramData.Open(new Data.Por.PorGameDirectory(folder)),
                "--module" => Data.Module.Por.PorModule.Open(folder).Program(),
                _ => throw new ArgumentException("check takes --game DIR or --module DIR, not " + kind),
            };
            // Item types come only from a game folder; a module check runs with none.
            var itemTypes = kind == "--game" ? new Data.Por.PorGameDirectory(folder).ItemTypes() : null;
            // The program is tested after opening, so an unknown kind has already thrown before
            // this null check is reached.
            if (program == null)
                throw new FormatException(folder + ": no PoR program");
            check = new PorRulesCheck(program, itemTypes);
        }
        var issues = check.Check(c);
        foreach (var issue in issues)
            output.WriteLine(issue);
        var errors = issues.Count(i => i.Severity == "error");
        output.WriteLine(errors == 0
            ? c.Name + ": legal under " + check.Rules + " rules"
            : $"{c.Name}: {errors} rule errors");
        // Exit 3 only when at least one issue has severity "error"; issues of any other severity
        // leave the exit code at 0.
        return errors == 0 ? 0 : 3;
    }

    private int Transfer(CharacterLibrary lib, string key, string target, string? game, bool apply)
    {
        var c = One(lib, key);
        // Each context part is only loaded when --game is given and the target needs it: the Curse
        // program for cotab-dos, and the Amiga icon pairs for either PoR target. Otherwise the
        // part stays null.
        var context = new TransferContext
        {
            Cotab = game != null && target == "cotab-dos" ? CotabProgram.Open(game) : null,
            AmigaIconPairs = game != null && (target == "por-amiga" || target == "por-dos")
                ? PorAmigaCharacterFiles.IconPairs(game) : null,
        };
        var result = Transfers.Apply(c, target, context);
        foreach (var change in result.Changes)
            output.WriteLine(change);
        // Without --apply the changes are printed but nothing is stored.
        if (!apply)
        {
            output.WriteLine($"preview only: {result.Changes.Count} changes (--apply stores them)");
            return 0;
        }
        // The stored document is the transferred one, and the history note records how many
        // changes it took.
        lib.Put(result.Character, "transfer", target, $"{result.Changes.Count} changes");
        output.WriteLine(c.Name + " transferred to " + target);
        return 0;
    }

    private int Hillsfar(CharacterLibrary lib, string file, string game, string? into, bool apply)
    {
        var cotab = CotabProgram.Open(game);
        // --into is resolved like any other key, so an unknown or ambiguous key ends the command
        // before the .HIL file is read.
        var existing = into == null ? null : One(lib, into);
        // Found in the library: merge into that character (PoR via a Cotab
        // conversion). Found in its folder: Cotab's own logic, trained. Named
        // as a new character: a new Cotab character, trained.
        CotabHillsfarImport.Result imported;
        if (existing == null)
            imported = CotabHillsfarImport.FromFolder(file, cotab);
        else
        {
            (NativeCharacter? guy, NativeCharacter? pc) = existing.Native?.Format switch
            {
                "cotab-dos" => (new CotabCharacterCodec().Encode(existing), null),
                "por-dos" => ((NativeCharacter?)null, new PorCharacterCodec().Encode(existing)),
                _ => throw new ArgumentException(existing.Name
                    + ": a Hillsfar character merges into a Curse or PoR character only"),
            };
            imported = CotabHillsfarImport.Import(File.ReadAllBytes(file), cotab, guy, pc);
        }
        // Passing the existing id gives the merged document the same id as the character it merges
        // into; a new character passes null.
        var merged = new CotabCharacterCodec().Decode(imported.Character, existing?.Id);
        if (existing != null)
            merged = merged with { History = existing.History, Edited = existing.Edited };
        output.WriteLine(imported.Path switch
        {
            CotabHillsfarImport.ImportPath.Guy => $"merged into the Curse character {merged.Name} and trained",
            CotabHillsfarImport.ImportPath.Cha => $"merged into the Pool of Radiance character {merged.Name} (converted) and trained",
            _ => $"a new character {merged.Name}, trained",
        });
        foreach (var note in imported.Notes)
            output.WriteLine(note);
        // Field differences are only listed when merging into a library character, since a new one
        // has nothing to compare against.
        if (existing != null)
            foreach (var difference in TransferRules.Differences(existing, merged))
                output.WriteLine(difference);
        output.WriteLine(Summary(merged));
        if (!apply)
        {
            output.WriteLine("preview only (--apply stores it)");
            return 0;
        }
        // The result is stored as a cotab-dos character whatever the format of the character it
        // merged into.
        output.WriteLine("stored " + Summary(lib.Put(merged, "import", "cotab-dos",
            "hillsfar " + Path.GetFileName(file))));
        return 0;
    }

    private int Edit(CharacterLibrary lib, string key, List<string> edits, bool apply)
    {
        var c = One(lib, key);
        (CharacterDocument edited, var changes) = CharacterEditor.Apply(c, edits);
        foreach (var change in changes)
            output.WriteLine(change);
        // The preview is printed even when there are no changes; the empty case is only tested
        // once --apply is given, so nothing is stored for a no-op edit.
        if (!apply)
        {
            output.WriteLine($"preview only: {changes.Count} changes (--apply stores them)");
            return 0;
        }
        if (changes.Count == 0)
        {
            output.WriteLine("nothing changes");
            return 0;
        }
        // Every change description goes into the single history note, separated by semicolons.
        lib.Put(edited, "edit", c.Native?.Format, string.Join("; ", changes));
        output.WriteLine($"{c.Name} edited ({changes.Count} changes; marked edited)");
        return 0;
    }

    private int History(CharacterLibrary lib, string key)
    {
        var c = One(lib, key);
        foreach (var entry in c.History)
            output.WriteLine($"{entry.At} {entry.Event} {entry.Target} {entry.Note}");
        // The count covers the stored earlier versions of this id, which are not listed here.
        output.WriteLine($"{lib.Versions(c.Id).Count} earlier versions kept");
        return 0;
    }

    private int Delete(CharacterLibrary lib, string key)
    {
        var c = One(lib, key);
        // Delete moves the character to the backups, so Undo can bring it back by its id.
        lib.Delete(c.Id);
        output.WriteLine(c.Name + " moved to the backups (undo " + c.Id[..8] + " brings it back)");
        return 0;
    }

    private int Undo(CharacterLibrary lib, string key)
    {
        var hits = lib.Find(key);
        // A live key matching exactly one character undoes that character's last change. A key
        // matching none, or several, is looked up among the backup folder names instead.
        var id = hits.Count == 1 ? hits[0].Id : FindBackupId(lib, key);
        // A null from Undo means there was no earlier version to restore.
        var restored = lib.Undo(id) ?? throw new ArgumentException("nothing to undo for " + key);
        output.WriteLine("restored " + Summary(restored));
        return 0;
    }

    // A character no longer in the library - a deleted one - is found by the
    // name it was backed up under.
    private static string FindBackupId(CharacterLibrary lib, string key)
    {
        // Each subfolder of backups is named after a character id, so a key prefix matches against
        // the folder names.
        var backups = Path.Combine(lib.Folder, "backups");
        // The prefix match ignores case. A missing backups folder gives an empty list, which leads
        // to the "matches 0" error.
        var matches = Directory.Exists(backups)
            ? Directory.EnumerateDirectories(backups).Select(Path.GetFileName).Where(n =>
                n!.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList()
            : [];
        return matches.Count == 1 ? matches[0]! :
            throw new ArgumentException($"'{key}' matches {matches.Count} backed-up characters");
    }

    private int PartySave(CharacterLibrary lib, string name, IEnumerable<string> keys)
    {
        // Each key must name exactly one character; an unknown or ambiguous key throws instead of
        // writing a partial party.
        var file = lib.SaveParty(name, keys.Select(k => One(lib, k)));
        output.WriteLine("party written to " + file);
        return 0;
    }

    private int PartyImport(CharacterLibrary lib, string file)
    {
        // The party file is read first, then each of its characters is imported with the file's
        // name as its source, and every one is echoed.
        foreach (var c in lib.ImportParty(CharacterLibrary.ReadParty(file), Path.GetFileName(file)))
            output.WriteLine("imported " + Summary(c));
        return 0;
    }

    /// <summary>
    /// Returns the word after the first occurrence of name, or null when the name is absent or is
    /// the last word. The next word is taken as is, so "--game --apply" yields "--apply".
    /// </summary>
    private static string? Opt(List<string> argv, string name)
    {
        var at = argv.IndexOf(name);
        return at < 0 || at + 1 >= argv.Count ? null : argv[at + 1];
    }
}
