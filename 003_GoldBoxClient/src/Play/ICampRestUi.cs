using GoldBox.Core.Ecl;

namespace GoldBox.Client.Play;

/// <summary>
/// What a rest in camp shows and asks while it runs (CampRest, CampFix): the rest time and its menu,
/// the stop question, and the lines for healing, spells learned and an interruption.
/// </summary>
public interface ICampRestUi
{
    /// <summary>Draws the rest time line with field <paramref name="highlight"/> lit (0 = none).</summary>
    void Draw(int highlight);

    /// <summary>Lets the player set the rest time; true to rest, false to leave.</summary>
    bool ChooseRestTime(RestTimeMenu menu);

    /// <summary>A key was pressed while resting and the player answered yes to stopping.</summary>
    bool StopAsked();

    /// <summary>Redraws the rest time as it counts down.</summary>
    void ShowRestTime();

    /// <summary>The party is healed; <paramref name="anyone"/> when hit points changed on screen.</summary>
    void PartyHealed(bool anyone, bool showRestTime);

    /// <summary>A member has learned a spell.</summary>
    void Memorised(EclCharacter who, int spell);

    /// <summary>A member has copied a spell from a scroll into the book.</summary>
    void Scribed(EclCharacter who, int spell);

    /// <summary>The rest was cut short.</summary>
    void Interrupted();
}
