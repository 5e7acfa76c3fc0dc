using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Module;

namespace GoldBox.Client.Play;

/// <summary>The race hack's record across sessions: each hacked member's original race, kept in the save's QoL sections.</summary>
public sealed class RaceHackStore
{
    public const string Key = "raceHack";
    private readonly List<(string Name, byte Race)> _members = new();

    public IReadOnlyList<(string Name, byte Race)> Members => _members;

    public bool Any => _members.Count > 0;

    public static RaceHackStore For(QolSaveSections qol)
    {
        var store = new RaceHackStore();
        store.Register(qol);
        return store;
    }

    public void Register(QolSaveSections qol) => qol.Register(Key, Write, Read, null);

    /// <summary>Applies the race hack to each member it takes, recording the original race; returns how many.</summary>
    public int Hack(EclParty party)
    {
        var n = 0;
        foreach (var c in party.Members)
        {
            if (PartyTools.RaceHack(c) is { } stock)
            {
                // Records are keyed by name: a new hack replaces any earlier record, so each name
                // has at most one entry.
                _members.RemoveAll(m => m.Name == c.Name);
                _members.Add((c.Name, stock));
                n++;
            }
        }
        return n;
    }

    /// <summary>Gives recorded members still carrying the hacked race their original race back and drops their
    /// records; a member whose race changed since is left as is. Returns how many were restored.</summary>
    public int Restore(EclParty party)
    {
        var n = 0;
        foreach (var c in party.Members)
        {
            // Members sharing a name share the single record; the first such member consumes it.
            var i = _members.FindIndex(m => m.Name == c.Name);
            if (i >= 0)
            {
                // The original race is given back only while the race is still 7. The record is
                // dropped either way, so a later change is never undone.
                if (c[PartyTools.Race] == 7) { PartyTools.RestoreRace(c, _members[i].Race); n++; }
                _members.RemoveAt(i);
            }
        }
        return n;
    }

    /// <summary>
    /// Nothing recorded writes null instead of an empty list.
    /// </summary>
    public JsonNode Write() => _members.Count == 0 ? null : new JsonObject
    {
        ["members"] = new JsonArray([.. _members.Select(m => (JsonNode)new JsonObject { ["name"] = m.Name, ["race"] = (int)m.Race })])
    };

    public void Read(JsonNode node)
    {
        // Reading replaces everything held. A missing or malformed section leaves the store empty,
        // and entries with no name or a race outside 0 to 255 are skipped.
        _members.Clear();
        if (node?["members"] is not JsonArray a) return;
        foreach (var item in a)
            if (item?["name"]?.GetValue<string>() is { } name && item["race"]?.GetValue<int>() is { } race and >= 0 and <= 255)
                _members.Add((name, (byte)race));
    }
}
