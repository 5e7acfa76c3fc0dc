/*
 * Drives the training-hall menu loop and plays the end-game sequence. Run rebuilds the entry list
 * on every pass from TrainingHall.MenuFlags, asks the dialog, and dispatches each letter key
 * either to its own handlers (password, train, view, save, begin, quit) or to a HallContext hook,
 * falling back to a notice when no hook exists. Train checks an offer, shows the resulting levels
 * on HallState.Page, asks for confirmation, then lets TrainingHall.Train call back into Learn for
 * spell choices. Message and Train set HallState fields only for one ask and clear them in finally
 * blocks. EndGameSequence installs an EndScene on the player, plays EndGame's steps through it,
 * and then removes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play
{
    public static class HallScreens
    {
        public const char PasswordKey = 'J';

        private const byte CaptionColour = 11;

        public static void Run(HallContext h)
        {
            var camp = h.Camp;
            h.Memory.Disk = 3;
            // Becomes true only after a correct password and stays true for the rest of this Run.
            // It is passed to MenuFlags and handed to Train as its cheat argument.
            bool trusted = false;
            var state = h.State;
            // first is true on every pass except the one directly after a member row was picked,
            // so the picture is reset only on fresh passes.
            bool first = true;
            // Records whether a save succeeded since the last key other than E or S; Quit relies
            // on it to decide whether to save again.
            bool saved = false;
            while (true)
            {
                if (first) state.PictureOver = HallPicture.None;
                first = true;
                var party = camp.Party;
                // The flags are indexed by Entry value, which both the cast when building the
                // labels and the enabled check before dispatch depend on.
                bool[] enabled = TrainingHall.MenuFlags(party.Current != null,
                    h.Memory.Read(TrainingHall.HallMaskCell), trusted, h.Defaults);
                var entries = new List<HallEntry>();
                for (int k = 0; k < enabled.Length; k++)
                {
                    if (!enabled[k]) continue;
                    string text = AmigaView.Case(h.Text.Entry((TrainingHall.Entry)k));
                    // The hotkey is the label's first character, or '?' when the label is empty.
                    entries.Add(new HallEntry(text, text.Length > 0 ? text[0] : '?'));
                }
                state.Page = null;
                var answer = camp.Dialog.Ask(new HallMenuRequest(entries,
                    AmigaView.Case(h.Text["Hall.ChooseFunction"].TrimEnd())));
                // An int answer is a party row: it selects that member and redraws without
                // resetting the picture.
                if (answer is int row)
                {
                    camp.Trade.SelectMember(row);
                    if (state.PictureOver != HallPicture.None) state.PictureOver = HallPicture.UnderList;
                    first = false;
                    continue;
                }
                // Any answer that is neither a row nor a key is ignored and the menu is asked
                // again.
                if (!(answer is char key))
                {
                    continue;
                }

                // Accepts the EntryOf letters plus the password key, space and NUL. Space and NUL
                // pass this filter but map to no entry, so they only redraw the menu.
                bool ours = "CDMTVARLSBEJ".Contains(char.ToUpperInvariant(key)) || key == ' '
                    || key == '\0';
                if (!ours) continue;

                // For example, S then E leaves saved true and Quit does not save again, while S
                // then T then E clears it and forces a new save.
                if (char.ToUpperInvariant(key) != 'E' && char.ToUpperInvariant(key) != 'S')
                    saved = false;

                if (char.ToUpperInvariant(key) == PasswordKey)
                {
                    if (Password(h.Trainer())) trusted = true;
                    continue;
                }

                var entry = EntryOf(key);
                if (entry == null) continue;
                // A key that maps to an entry still does nothing while that entry is disabled.
                if (!enabled[(int)entry]) continue;

                switch (entry)
                {
                    case TrainingHall.Entry.Train:
                        Train(h.Trainer(), trusted);
                        break;
                    case TrainingHall.Entry.View:
                        if (h.Hooks.View != null) h.Hooks.View(); else CharacterView.Run(camp.Trade,
                            Venue.PartyMenu);
                        break;
                    case TrainingHall.Entry.Save:
                        saved = CampScreens.Save(camp);
                        break;
                    case TrainingHall.Entry.Start:
                        return;
                    case TrainingHall.Entry.Quit:
                        // Declining the prompt breaks back to the menu without saving or quitting.
                        if (!camp.Dialog.YesNo(AmigaView.HallQuit(AmigaView.Case(h.Text["Hall.QuitToDos"])),
                            (byte)14, default)) break;
                        while (!saved && party.Members.Count > 0 && camp.Save != null) saved = CampScreens.Save(camp);
                        // If Quit is null or returns, the loop simply continues.
                        camp.Quit?.Invoke();
                        break;
                    default:
                    {
                        var hook = h.Hooks.For(entry.Value);
                        if (hook != null)
                        {
                            // The member count is taken before the hook runs, so the size change
                            // it causes can be measured afterwards.
                            int before = party.Members.Count;
                            hook();
                            if (entry == TrainingHall.Entry.Load && state.LeaveAfterLoad) return;
                            int members = camp.Party.Members.Count - before;
                            // Every hook except Load adds its member change to the party-size
                            // cell: adding two members when the cell holds 3 writes 5, and
                            // dropping one writes 2.
                            if (members != 0 && entry != TrainingHall.Entry.Load)
                                h.Memory.Write(EclPartyRules.PartySizeCell, (ushort)(h.Memory.Read(EclPartyRules.PartySizeCell) + members));
                            // The notice is queried after every hook run that reaches this point
                            // and is shown only when it is not null.
                            var note = h.Hooks.Notice?.Invoke();
                            if (note != null) Message(h.Trainer(), note, 14);
                        }
                        else
                        {
                            // An enabled entry with no hook shows its uppercased label followed by
                            // a not-in-this-build notice.
                            Message(h.Trainer(),
                                h.Text.Entry(entry.Value).ToUpperInvariant() + ": NOT IN THIS BUILD YET.", 14);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>Checks the word the program was started with against the program file's
        /// password. A correct answer trusts the rest of the run.</summary>
        public static bool Password(HallTrainer h)
        {
            // The program word is fetched again on every attempt; a mismatch returns false without
            // showing any message.
            if (!IsProgramWord(h.Text, h.ProgramWord())) return false;
            Message(h, h.Text["Hall.Understood"], 10);
            return true;
        }

        public static bool IsProgramWord(HallText text, string? tail)
        {
            string? word = text.Program?.Text("Hall.Password");
            // A missing or empty password never matches, whatever the program word is.
            return word is { Length: > 0 } && ParamStr1(tail) == word;
        }

        /// <summary>
        /// Returns the first token, treating every character at or below a space as a separator.
        /// For "  abc def" it skips two characters, starts at 2, stops at 5 and returns "abc"; a
        /// null or all-blank tail returns an empty string.
        /// </summary>
        public static string ParamStr1(string? tail)
        {
            if (tail == null) return "";
            int i = 0;
            while (i < tail.Length && tail[i] <= ' ') i++;
            int start = i;
            while (i < tail.Length && tail[i] > ' ') i++;
            return tail[start..i];
        }

        /// <summary>
        /// Case-insensitive; the password key, space and every other character give null.
        /// </summary>
        internal static TrainingHall.Entry? EntryOf(char key)
        {
            switch (char.ToUpperInvariant(key))
            {
                case 'C': return TrainingHall.Entry.Create;
                case 'D': return TrainingHall.Entry.Drop;
                case 'M': return TrainingHall.Entry.Modify;
                case 'T': return TrainingHall.Entry.Train;
                case 'V': return TrainingHall.Entry.View;
                case 'A': return TrainingHall.Entry.Add;
                case 'R': return TrainingHall.Entry.Remove;
                case 'L': return TrainingHall.Entry.Load;
                case 'S': return TrainingHall.Entry.Save;
                case 'B': return TrainingHall.Entry.Start;
                case 'E': return TrainingHall.Entry.Quit;
                default: return null;
            }
        }

        /// <summary>A line shown for the message pause, then cleared.</summary>
        public static void Message(HallTrainer h, string text, byte colour)
        {
            // The notice is cleared in the finally block, so a pause that throws leaves nothing
            // behind; the delay length comes from the game speed.
            h.State.Message = (AmigaView.Case(text), colour);
            try { h.Ask(new DelayRequest(AmigaView.MessagePause(h.GameSpeed))); }
            finally { h.State.Message = null; }
        }

        public static void Train(HallTrainer h, bool cheat)
        {
            var character = h.Party.Current;
            // Needs both a current character and the tables; without either, a notice is shown and
            // nothing else happens.
            if (character == null || h.Tables == null)
            {
                Message(h, "TRAINING NEEDS THE GAME'S TABLES.", 14);
                return;
            }
            var offer = TrainingHall.Check(character, h.HallMask, cheat, h.Tables);
            if (offer.Refused)
            {
                // Unconscious, BrokePockets and WrongClass each have their own text, and every
                // other refusal shows the not-enough-experience text.
                string key = offer.Refusal switch
                {
                    TrainingRefusal.Unconscious => "Hall.NotConscious",
                    TrainingRefusal.BrokePockets => "Hall.Costs",
                    TrainingRefusal.WrongClass => "Hall.WrongClass",
                    _ => "Hall.NotEnoughXp"
                };
                Message(h, h.Text[key], 14);
                return;
            }

            string name = AmigaView.Case(character.Name);
            // The name goes at column 4 of row 4 and the follow-on text starts right after it, so
            // a five-letter name puts it at column 9.
            var page = new List<(int, int, string, byte)>
            {
                (4, 4, name, CaptionColour),
                (name.Length + 4, 4, AmigaView.Case(h.Text["Hall.WillBecome"]), 10)
            };
            // The row is incremented before each line, so the first raised class lands on row 5
            // with the ALevel text and later ones use AndALevel on rows 6, 7 and onwards.
            int row = 4;
            foreach (var (classNo, level) in TrainingHall.Raised(character, offer.Train, h.Tables))
            {
                row++;
                string tail = AmigaView.Case(row == 5 ? h.Text["Hall.ALevel"] : h.Text["Hall.AndALevel"]);
                string className = AmigaView.Case(h.Resources.ClassName(classNo) ?? "CLASS " + classNo);
                page.Add((6, row, tail + level.ToString(CultureInfo.InvariantCulture) + " " + className,
                    10));
            }
            // The page stays up through the question and the congratulations, and the finally
            // block clears it even when the player declines.
            h.State.Page = page;
            try
            {
                // Declining returns before TrainingHall.Train is reached, so nothing changes.
                if (!h.YesNo(AmigaView.Case(h.Text["Hall.WishToTrain"]))) return;
                Message(h, h.Text["Hall.Congratulations"], 10);
            }
            finally { h.State.Page = null; }

            // A ProgramHaltException is first passed to Halt and then rethrown, so the caller
            // still sees it.
            try { TrainingHall.Train(character, offer.Train, cheat, h.Tables, h.Random, select => Learn(h, character, select)); }
            catch (ProgramHaltException ex) { h.Halt?.Invoke(ex); throw; }
        }

        /// <summary>
        /// Shows the offered spells grouped under level labels and loops until a real spell row is
        /// chosen, returning that spell's code.
        /// </summary>
        private static int Learn(HallTrainer h, EclCharacter who, IReadOnlyList<int> spells)
        {
            // One list, the spells grouped under a label row for each level.
            var lines = new List<string>();
            var codes = new List<int>();
            var labels = new HashSet<int>();
            int current = 0;
            foreach (int spell in spells)
            {
                // A label row is inserted whenever the level differs from the previous spell's.
                // Input that is not sorted by level repeats labels, and level-0 spells at the
                // start get no label because current begins at 0.
                int level = h.Resources.Spells?[spell].Level ?? 0;
                if (level != current)
                {
                    // The label's index is its position in lines, and its code of 0 is what makes
                    // it unselectable below.
                    labels.Add(lines.Count);
                    lines.Add(AmigaView.Case(h.Resources.LevelName(level) ?? "LEVEL " + level));
                    codes.Add(0);
                    current = level;
                }
                lines.Add("  " + AmigaView.Case(h.Resources.SpellName(spell) ?? "SPELL " + spell));
                codes.Add(spell);
            }
            string caption = AmigaView.Case(who.Name) + "'S " + h.Resources.Texts[Msg.SpellsWord]
                + AmigaView.Case(h.Text["Hall.ToChooseFrom"]);
            // Selection and scroll position carry over from one ask to the next, so the list keeps
            // its place after a rejected choice.
            int selected = 0, top = 0;
            for (;;)
            {
                var answer = h.Ask(new ListRequest(
                    new[] { new ListLine(caption, CaptionColour, 1) }, lines,
                    new[] { AmigaView.Case(h.Text["Hall.Learn"]) },
                    null, 5, 18)
                {
                    Labels = labels,
                    RowActions = new HashSet<int> { 0 },
                    Paging = SpellLists.Paging(h.Resources.CombatTexts),
                    Selected = selected, Top = top,
                    Spell = new SpellPageLayout(AmigaView.Case(who.Name), CombatChooser.NameColour(who),
                        AmigaView.Case(h.Resources.Texts[Msg.SpellsWord] + h.Text["Hall.ToChooseFrom"]))
                    {
                        Prompt = AmigaView.Case(h.Resources.Texts[Msg.ChooseSpell].TrimEnd()) + " "
                    }
                }) as ListAnswer ?? new ListAnswer(-1);
                selected = Math.Max(0, answer.Row);
                top = answer.Top;
                // Only action 0 with a row inside the list counts; label rows carry code 0 and
                // fall through to another ask.
                if (answer.Action != 0 || answer.Row < 0 || answer.Row >= codes.Count) continue;
                if (codes[answer.Row] != 0) return codes[answer.Row];
            }
        }

        /// <summary>Plays the ending: the Amiga sequence when its art is all there, the
        /// other sequence otherwise.</summary>
        public static void EndGameSequence(ClientPlayer player, TextWindow text, Func<PlayerRequest, object> ask,
            EclMemory memory)
        {
            // The sequence is fixed once up front; the same flag picks the steps, the clearing
            // style and where line text comes from.
            bool amiga = AmigaEndGame(player, memory.Disk);
            var scene = new EndScene(memory.Disk) { Amiga = amiga };
            player.Scene = scene;
            int speed = memory.GameSpeed;
            try
            {
                // The Amiga steps take no inputs, while the other sequence depends on the
                // party-size cell and the game speed.
                foreach (var step in amiga ? EndGame.AmigaSteps() : EndGame.Steps(memory.Read(EclPartyRules.PartySizeCell), speed))
                {
                        switch (step)
                        {
                            // In the Amiga sequence a clear keeps the frame spill, whereas the
                            // other sequence clears the whole text window.
                            case EndGameClearText _ when amiga:
                                text.ClearKeepingFrameSpill();
                                break;
                            case EndGameClearText _:
                                text.Clear();
                                break;
                            case EndGameLine line:
                            {
                                string? phrase;
                                // Amiga line text comes from AmigaView.Strings when the view is on
                                // and has the key; otherwise it comes from HallTexts.End for the
                                // same number.
                                text.Put(line.Row, 1,
                                        amiga && AmigaView.On && AmigaView.Strings.TryGetValue("EndGame.Line" + line.Text, out phrase) ? phrase
                                        : AmigaView.Case(player.Resources.HallTexts.End(line.Text)), 10);
                                break;
                            }
                            case EndGamePicture picture:
                                // A still picture first removes every animated layer, then adds a
                                // static layer at frame 0.
                                scene.Layers.RemoveAll(x => x.Animation);
                                scene.Layers.Add(new EndLayer(picture.Block, picture.Column, picture.Row, 0, false));
                                break;
                            case EndGameAnimation animation:
                                Animate(scene, animation, speed, ask, player);
                                break;
                            case EndGamePause _:
                                ask(new DelayRequest(EndGame.Pause(speed)));
                                break;
                            case EndGameFrames frames:
                            {
                                // The frame count comes from the block's art and is 0 when there
                                // is no art; FrameOrder decides the order of frames.
                                int count = player.EndArt?.Invoke(scene.Disk, frames.Block)?.Frames.Count ?? 0;
                                foreach (int frame in EndGame.FrameOrder(frames, count))
                                {
                                    var added = new EndLayer(frames.Block, frames.Column, frames.Row, frame, true);
                                    // With exactly one layer in the scene, each frame replaces it;
                                    // otherwise every frame is added as a further layer.
                                    if (scene.Layers.Count == 1) scene.Layers[0] = added; else scene.Layers.Add(added);
                                    ask(new DelayRequest(EndGame.AmigaFrameTime) { Animation = true });
                                }
                                break;
                            }
                        }
                    }
            }
            finally
            {
                // The finally block removes the scene and clears the text even if a step throws.
                player.Scene = null;
                text.Clear();
            }
        }

        /// <summary>Whether the Amiga sequence is to run: the toggle, and art for every block it names.</summary>
        public static bool AmigaEndGame(ClientPlayer player, int disk)
        {
            // Needs the toggle on and an art source, and every named block must have art that is
            // not the "dos" variant and has at least one frame.
            if (!player.AmigaEndGame || player.EndArt == null) return false;
            var art = player.EndArt;
            return GoldBox.Core.Game.EndGame.AmigaBlocks.All(b =>
            {
                var image = art(disk, b);
                return image != null && image.Variant != "dos" && image.Frames is { Count: > 0 };
            });
        }

        /// <summary>Runs the block's frames on their own delays for the animation's loops,
        /// replacing any animated layer; without delays nothing is drawn.</summary>
        private static void Animate(EndScene scene, EndGameAnimation a, int speed, Func<PlayerRequest, object> ask,
            ClientPlayer player)
        {
            var hold = player.EndArtDelays?.Invoke(scene.Disk, a.Block) ?? Array.Empty<uint>();
            // With no delays the call returns before touching the layers, so any earlier animated
            // layer stays.
            if (hold.Count == 0) return;
            var layer = new EndLayer(a.Block, a.Column, a.Row, 0, true);
            scene.Layers.RemoveAll(x => x.Animation);
            scene.Layers.Add(layer);
            // Each loop shows every frame once with its own delay: two loops over three delays
            // make six timed asks. The loop writes to the last layer, which is the one just added.
            for (int loop = 0; loop < a.Loops; loop++)
                for (int frame = 0; frame < hold.Count; frame++)
                {
                    scene.Layers[^1] = layer with { Frame = frame };
                    ask(new DelayRequest(EndGame.FrameTime(speed, hold[frame])) { Chained = true });
                }
        }
    }
}
