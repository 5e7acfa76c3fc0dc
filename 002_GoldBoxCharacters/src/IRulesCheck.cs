namespace GoldBox.Characters;

/// <summary>One check a format's character studio has: passes or not</summary>
public interface IRulesCheck
{
    /// <summary>The rules' name</summary>
    string Rules { get; }

    /// <summary>The problems in a character against these rules: each says where and why (empty when it passes)</summary>
    List<RuleIssue> Check(CharacterDocument c);
}
