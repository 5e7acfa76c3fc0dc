using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game
{
    public readonly record struct WeaponSet(byte[] Melee, byte[] Shield, byte[] Missile);

    /// <summary>
    /// Roles hang off item arrays by reference and weakly, so a mark lasts only as long as that
    /// array. Marks saved by Snapshot come back by slot and key after Load.
    /// </summary>
    public sealed class WeaponSetMarks
    {
        /// <summary>
        /// Reads bytes 46-50 as ten hex digits and throws for items shorter than 51 bytes.
        /// </summary>
        public static string KeyOf(byte[] item) =>
            Convert.ToHexString(item, 46, 5);

        private ConditionalWeakTable<byte[], StrongBox<WeaponRole>> _roles = new();
        private readonly List<MemberMarks> _pending = new();

        public WeaponRole Role(byte[] item) =>
            _roles.TryGetValue(item, out var r) ? r.Value : WeaponRole.None;

        // Marking an item clears the same role from the character's other
        // items; unmarking only ever clears the item's own role.
        public void Mark(EclCharacter c, byte[] item, WeaponRole role)
        {
            Settle(c);
            if (role != WeaponRole.None)
                foreach (var other in c.Items)
                    if (other != item && Role(other) == role) _roles.Remove(other);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            _roles.Remove(item);
            if (role != WeaponRole.None) _roles.Add(item, new StrongBox<WeaponRole>(role));
        }

        // The character's item that holds the role, if any.
        public byte[] Marked(EclCharacter c, WeaponRole role)
        {
            Settle(c);
            return c.Items.FirstOrDefault(i => Role(i) == role);
        }

        public sealed record MarkRef(int Index, string Key);
        public sealed record MemberMarks(string Name, MarkRef Melee, MarkRef Shield, MarkRef Missile);

        // Each party member's marks by inventory slot and item key; pending
        // marks of characters outside the party are carried along.
        public IReadOnlyList<MemberMarks> Snapshot(IEnumerable<EclCharacter> party)
        {
            var self = this;
            var result = new List<MemberMarks>();
            // A party member's name also drops any leftover pending entry under that name.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in party)
            {
                Settle(c);
                MarkRef FindRole(WeaponRole r)
                {
                    for (var i = 0; i < c.Items.Count; i++)
                        if (self.Role(c.Items[i]) == r)
                            return new MarkRef(i, KeyOf(c.Items[i]));
                    return null;
                }
                var m = new MemberMarks(c.Name, FindRole(WeaponRole.Melee),
                    FindRole(WeaponRole.Shield), FindRole(WeaponRole.Missile));
                seen.Add(c.Name);
                // Members with no mark are left out.
                if (m.Melee != null || m.Shield != null || m.Missile != null) result.Add(m);
            }
            result.AddRange(_pending.Where(p => !seen.Contains(p.Name)));
            return result;
        }

        // A collection replaces the inventories the pending marks index.
        public void Load(IEnumerable<MemberMarks> marks)
        {
            _roles = new ConditionalWeakTable<byte[], StrongBox<WeaponRole>>();
            _pending.Clear();
            _pending.AddRange(marks);
        }

        // Applies a character's pending marks: the recorded slot if its key
        // still matches, otherwise the first unmarked item with that key.
        private void Settle(EclCharacter c)
        {
            // Pending entries match by name and are used up once, so later calls return straight
            // away.
            var i = _pending.FindIndex(p => p.Name == c.Name);
            if (i < 0) return;
            var p = _pending[i];
            _pending.RemoveAt(i);
            void Apply(MarkRef m, WeaponRole r)
            {
                if (m is null) return;
                // The key fallback skips items that already hold a role, so marks on identical
                // items land on separate copies.
                var item = m.Index >= 0 && m.Index < c.Items.Count && KeyOf(c.Items[m.Index]) == m.Key
                    ? c.Items[m.Index]
                    : c.Items.FirstOrDefault(i => KeyOf(i) == m.Key && Role(i) == WeaponRole.None);
                if (item is null) return;
                _roles.Remove(item);
                _roles.Add(item, new StrongBox<WeaponRole>(r));
            }
            Apply(p.Melee, WeaponRole.Melee);
            Apply(p.Shield, WeaponRole.Shield);
            Apply(p.Missile, WeaponRole.Missile);
        }
    }
}
