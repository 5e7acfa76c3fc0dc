/*
 * Resolves the hall's display strings in layers. The indexer prefers the program file's text, then
 * the built-in words, then the key itself. End looks up numbered ending lines and falls back to a
 * placeholder. Entry puts Amiga strings first, then the program's menu entry, then the built-in
 * label, and a null program goes straight to the built-in choices.
 */
using System.Collections.Generic;
using System.Globalization;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play
{
    public sealed class HallText
    {
        /// <summary>Our own words, used when the program file has none.</summary>
        private static readonly Dictionary<string, string> Ours = new Dictionary<string, string>
        {
            ["Hall.ChooseFunction"] = "PICK ONE ",
            ["Hall.QuitToDos"]      = "LEAVE THE GAME ",
            ["Hall.Understood"]     = "AS YOU WISH.",
            ["Hall.NotConscious"]   = "NOT AWAKE ENOUGH TO TRAIN",
            ["Hall.Costs"]          = "A LEVEL COSTS 1000 GOLD.",
            ["Hall.WrongClass"]     = "NO TEACHER HERE FOR THAT CLASS",
            ["Hall.NotEnoughXp"]    = "TOO FEW EXPERIENCE POINTS",
            ["Hall.WillBecome"]     = " RISES TO:",
            ["Hall.ALevel"]         = "    LEVEL ",
            ["Hall.AndALevel"]      = "AND LEVEL ",
            ["Hall.WishToTrain"]    = "TRAIN NOW? ",
            ["Hall.Congratulations"] = "WELL DONE.",
            ["Hall.Learn"]          = "LEARN",
            ["Hall.ToChooseFrom"]  = "TO PICK FROM"
        };

        /// <summary>
        /// Indexed by Entry value, so its eleven labels must keep the order Create, Drop, Modify,
        /// Train, View, Add, Remove, Load, Save, Start, Quit.
        /// </summary>
        private static readonly string[] OurEntries =
        {
            "CREATE A CHARACTER", "DROP A CHARACTER", "MODIFY A CHARACTER", "TRAIN A CHARACTER",
            "VIEW A CHARACTER", "ADD TO THE PARTY", "REMOVE FROM THE PARTY",
            "LOAD A SAVED GAME", "SAVE THE GAME", "BEGIN THE ADVENTURE", "EXIT TO DOS"
        };

        public HallText(PorProgramData program)
        {
            Program = program;
        }

        public PorProgramData? Program { get; }

        public string this[string key]
        {
            // A key found nowhere comes back unchanged, so missing text shows up on screen as its
            // key name.
            get { return Program?.Text(key) ?? (Ours.TryGetValue(key, out var text) ? text : key); }
        }

        public string End(int n)
        {
            // End(3) looks up "End.3", and when that is absent it shows "(END TEXT 3)".
            return Program?.Text("End." + n.ToString(CultureInfo.InvariantCulture))
                ?? "(END TEXT " + n + ")";
        }

        /// <summary>Amiga strings when the Amiga's screens are on and have the entry;
        /// then the data, then our own.</summary>
        public string Entry(TrainingHall.Entry e)
        {
            // The Amiga key is "PartyMenu." followed by the entry number, for example PartyMenu.3
            // for value 3.
            if (AmigaView.On && AmigaView.Strings.TryGetValue("PartyMenu." + (int)e, out var a))
                return a;
            return GoldBox.Data.Por.PorTrainingTables.MenuEntry(Program, e) ?? OurEntries[(int)e];
        }
    }
}
