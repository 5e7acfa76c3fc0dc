/*
 * Holds the state and services the training-hall menu works from. HallState is the mutable screen
 * state that the menu and training routines set around one prompt and clear afterwards.
 * HallContext bundles the camp, texts, ECL memory and tables, and Trainer() builds a fresh
 * HallTrainer from it on each call. HallHooks maps menu entries to actions supplied from outside,
 * and HallLoadException carries a slot character.
 */
using System;
using System.Collections.Generic;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play
{
    public sealed class HallState
    {
        /// <summary>
        /// Positioned lines as column, row, text and colour. Train sets this only while it asks for
        /// confirmation, and Run nulls it before every menu prompt.
        /// </summary>
        public List<(int Col, int Row, string Text, byte Colour)>? Page { get; set; }

        /// <summary>The notice shown while a message waits.</summary>
        public (string Text, byte Pen)? Message { get; set; }

        /// <summary>
        /// When set, Run returns right after the Load hook, skipping the party-size update and the
        /// notice.
        /// </summary>
        public bool LeaveAfterLoad { get; set; }

        /// <summary>
        /// Run resets this to None on each fresh menu pass. After a member row is picked it becomes
        /// UnderList instead, unless it was already None.
        /// </summary>
        public HallPicture PictureOver { get; set; }
    }

    public sealed class HallContext
    {
        public required CampContext Camp { get; init; }

        public required HallState State { get; init; }

        public required HallText Text { get; init; }

        public required EclMemory Memory { get; init; }

        public TrainingTables? Tables { get; init; }

        public required Func<ushort, ushort> Random { get; init; }

        public bool[]? Defaults { get; init; }

        /// <summary>
        /// The hall mask and game speed are read from memory at the moment of the call, so a
        /// trainer keeps those values even if memory changes later; Ask, YesNo and ProgramWord
        /// remain live delegates.
        /// </summary>
        public HallTrainer Trainer() => new()
        {
            Ask = Camp.Dialog.Ask, State = State, Text = Text, Resources = Camp.Resources,
            Party = Camp.Party, Tables = Tables,
            HallMask = Memory.Read(TrainingHall.HallMaskCell), GameSpeed = Memory.GameSpeed,
            Random = Random, Halt = Camp.Trade.Halt, ProgramWord = ProgramWord,
            YesNo = q => Camp.Dialog.YesNo(q)
        };

        public HallHooks Hooks { get; init; } = new();

        /// <summary>
        /// The default yields null, so IsProgramWord fails and the password entry does nothing
        /// until a real source is supplied.
        /// </summary>
        public Func<string?> ProgramWord { get; init; } = () => null;
    }

    public sealed class HallTrainer
    {
        public required Func<PlayerRequest, object> Ask { get; init; }

        public required HallState State { get; init; }

        public required HallText Text { get; init; }

        public required ClientResources Resources { get; init; }

        public required EclParty Party { get; init; }

        public TrainingTables? Tables { get; init; }

        public ushort HallMask { get; init; }

        public required Func<ushort, ushort> Random { get; init; }

        public Action<ProgramHaltException>? Halt { get; init; }

        public required Func<string, bool> YesNo { get; init; }

        public byte GameSpeed { get; init; } = 1;

        public Func<string?> ProgramWord { get; init; } = () => null;
    }

    public sealed class HallHooks
    {
        public Action? Create { get; set; }

        public Action? Drop { get; set; }

        public Action? Modify { get; set; }

        public Action? Add { get; set; }

        public Action? Remove { get; set; }

        public Action? Load { get; set; }

        public Action? View { get; set; }

        public Func<string?>? Notice { get; set; }

        /// <summary>
        /// Train, View, Save, Start and Quit have no hook here; Run handles them itself, so For
        /// returns null for them and for any other value.
        /// </summary>
        public Action? For(TrainingHall.Entry e)
        {
            switch (e)
            {
                case TrainingHall.Entry.Create: return Create;
                case TrainingHall.Entry.Drop: return Drop;
                case TrainingHall.Entry.Modify: return Modify;
                case TrainingHall.Entry.Add: return Add;
                case TrainingHall.Entry.Remove: return Remove;
                case TrainingHall.Entry.Load: return Load;
                default: return null;
            }
        }
    }

    public sealed class HallLoadException : Exception
    {
        public HallLoadException(char slot) : base() => Slot = slot;

        public char Slot { get; }
    }
}
