/*
 * Draws the party roster into an indexed frame and closes itself by popping from the host. Each
 * Draw clears the frame and writes every visible member's rows as text at fixed columns up to 39,
 * with levels, experience and effect labels supplied by helper classes and the training tables in
 * the resources. Update and MapClick only handle leaving, and the screen keeps no state beyond
 * what the constructor stores.
 */
using System.Globalization;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Client.Screens;

/// <summary>The full-screen party roster. Each member, up to eight, gets a block of three
/// lines:
/// <list type="bullet">
/// <item>name, class levels and hit points;</item>
/// <item>armour class, experience, the level-up state and the level;</item>
/// <item>level drain and the markers of running effects.</item>
/// </list>
/// A member not in play has the name drawn in a different colour. Cancel, confirm, party info,
/// controls or a click closes the screen.</summary>
public sealed class PartyHudScreen : IScreen {

    private readonly TextFont font;
    private readonly IScreenHost host;
    private readonly IReadOnlyList<EclCharacter> members;
    private readonly ClientResources resources;

    public PartyHudScreen(TextFont font, IScreenHost host,
        IReadOnlyList<EclCharacter> members, ClientResources resources) {
        this.font = font;
        this.host = host;
        this.members = members;
        this.resources = resources;
    }

    /// <summary>
    /// Invariant culture keeps digits and signs the same whatever the player's locale is.
    /// </summary>
    private static string N(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every click, wherever it lands, is reported as Cancel.
    /// </summary>
    public GameAction? MapClick(ScreenClick click) => GameAction.Cancel;

    public void Update(ActionInput input) {
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Confirm)
            || input.Pressed(GameAction.PartyInfo) || input.Pressed(GameAction.Controls))
            host.Pop();
    }

    public void Draw(IndexedFrame f, ActionInput input) {
        f.Clear(0);
        Chrome.Text(f, font, 1, 0, "PARTY", 7);

        var tables = resources.Training;
        for (int slot = 0; slot < members.Count && slot < 8; slot++) {
            var pc = members[slot];
            // Row 0 holds the title and prompt, so slot 0 starts at row 1 and the eighth slot ends
            // at row 24.
            int top = 1 + slot * 3;

            // A zero InPlay value marks a member outside the party, drawn in colour 12 instead of
            // 11.
            bool inParty = pc[CreatureFacts.InPlay] != 0;
            Chrome.Text(f, font, 1, top, Fit(pc.Name, 15), inParty ? (byte)11 : (byte)12);

            Chrome.Text(f, font, 17, top, Fit(CreatureFacts.LevelsText(pc), 8), 15);

            int hp = pc[CreatureFacts.Hp];
            int hpMax = pc[CreatureFacts.HpMax];
            Chrome.Text(f, font, 26, top, "HP " + N(hp) + "/" + N(hpMax), PartyHud.BarColour(hp, hpMax));

            Chrome.Text(f, font, 1, top + 1, "AC " + CreatureFacts.SixtyMinus(pc[CreatureFacts.Ac]), 10);
            Chrome.Text(f, font, 7, top + 1, Fit("EXP " + N(CreatureFacts.Experience(pc)), 13), 10);
            // XpText can return the values "MAX" and "TRAIN": MAX is shown as the longer "NO MORE
            // LEVELS", and TRAIN is drawn in colour 14.
            string xp = PartyHud.XpText(pc, tables);
            string level = PartyHud.LevelText(pc, tables);
            Chrome.Text(f, font, 21, top + 1, Fit(xp == "MAX" ? "NO MORE LEVELS" : xp, 12),
                xp == "TRAIN" ? (byte)14 : (byte)7);
            Chrome.TextRight(f, font, 39, top + 1, level, 7);

            // x is the next free column on the third row, and each item leaves one blank column
            // after it.
            int x = 2;
            int drained = CreatureFacts.Drained(pc);
            if (drained > 0) {
                string s = "DRAINED " + N(drained);
                Chrome.Text(f, font, x, top + 2, s, 13);
                x += s.Length + 1;
            }
            foreach (byte[] header in pc.Effects) {
                // The first header byte picks the label, so an empty header has nothing to show.
                if (header.Length == 0) continue;
                var (marker, kind) = EffectLabels.Of(header[0]);
                // A marker that would pass column 39 becomes ".." and ends the row. With x at 38
                // and a three-letter marker, 41 exceeds 39 and Math.Min moves ".." back to column
                // 37.
                if (x + marker.Length > 39) {
                    Chrome.Text(f, font, Math.Min(x, 37), top + 2, "..", 7);
                    break;
                }
                Chrome.Text(f, font, x, top + 2, marker, kind switch {
                    EffectKind.Good => (byte)10,
                    EffectKind.Bad => (byte)12,
                    _ => (byte)7,
                });
                x += marker.Length + 1;
            }
        }

        string prompt = input.LastDevice == InputDevice.Mouse
            ? "CLICK TO GO BACK"
            : PromptLabels.For(input.Bindings, GameAction.Cancel, input.LastDevice) + " BACK";
        Chrome.TextRight(f, font, 39, 0, prompt, 7);
    }

    /// <summary>
    /// Cuts the text to its first n characters, so a 20-character name keeps 15 and shorter text is
    /// unchanged.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
