using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Core.Ecl;

/// <summary>
/// Party-level rules of the ECL virtual machine: dice, member selection and removal,
/// party checks, spell search, robbery, saving throws, hit rolls and damage.
/// </summary>
public sealed class EclPartyRules {
	/// <summary>Absolute address of the party-size word in <c>ECL</c>'s data segment.</summary>
	public const ushort PartySizeCell = 0x6E3E;

	// Character-record offsets read by these rules.
	public const int Hp = 0x011B;
	public const int Status = 0x010C;
	public const int InPlay = 0x010D;
	public const int Hostile = 0x010E;
	public const int Ac = 0x0111;
	public const int SaveBonus = 0x0101;

	/// <summary>Offset of the saving-throw targets, indexed by save type.</summary>
	public const int Saves = 0x6D;
	public const int Morale = 0x84;
	public const int Money = 0x88;
	/// <summary>Number of <c>u16</c> coin groups wire order platinum, gold, electrum, silver, copper, gems and jewels.</summary>
	public const int MoneyWords = 7;

	public const int ItemWeight = 0x37;

	/// <param name="memory">Backing store; profiles that keep the party there will share it.</param>
	/// <param name="random">Random source: given a bound n, returns a value in 0..n-1.</param>
	public EclPartyRules( EclMemory memory, System.Func<int, int> random ) {
		Memory = memory;
		Random = random;
	}

	public EclMemory Memory {
		get;
	}

	public System.Func<int, int> Random {
		get;
	}

	public System.Func<EclCharacter, int, int, int>? EffectTrigger { get; set; }

	/// <summary>Save type of the most recent saving throw that reached the effect triggers.</summary>
	public int LastSaveType {
		get;
		private set;
	}

	/// <summary>Raised with a message when an effect handler is not modelled.</summary>
	public event System.Action<string>? Diagnostic;

	/// <summary>Resolved damage, before the party entry has applied it.</summary>
	public event System.Action<EclDamageReport>? Damaged;

	/// <summary>Character whose <see cref="Status">state</see> damage writes.</summary>
	public event System.Action<EclCharacter>? DamageApplied;

	private EclParty Party => Memory.Party ?? throw new System.InvalidOperationException("no party attached");

	/// <summary>Roll <paramref name="count"/> dice of <paramref name="sides"/> sides; both are
	/// taken as bytes and the sum wraps at 256.</summary>
	public int Dice(int count, int sides) {
		int sum = 0;
		// Both arguments are cut to a byte, so a count of 300 rolls 44 dice. The sum wraps: rolls
		// of 100, 100 and 60 on 3d100 return 4.
		for (int i = 0; i < (byte)count; i++) sum += Random((byte)sides) + 1;
		return sum & 0xFF;
	}

	/// <summary>Select the indexed member; with bit 7 set and both removal flags raised, remove it.</summary>
	public EclCharacter? LoadCharacter(int v) {
		var party = Party;
		party.ChangedByScript = true;
		// Bit 7 requests removal, and the low seven bits are the index. For example, 0x83 selects
		// member 3 and asks to remove it.
		int index = v & 0x7F;
		bool found = index < party.Members.Count;
		if (found) party.CurrentIndex = index;
		// Only these handler sets record a miss. An out-of-range index leaves the current index
		// unchanged.
		if (Memory.Profile.Handlers is EclHandlerSet.Sotsb or EclHandlerSet.Cotab)
			Memory.MemberMissing = !found;
		// Removal needs bit 7 and both data-segment flags. Both flags are cleared once a member is
		// removed.
		if ((v & 0x80) == 0 || !Memory.Ds84D2 || !Memory.Ds84D3) return null;
		// When the member being removed is also the selected one, the flag raised above is cleared
		// again.
		if (ReferenceEquals(party.Current, party.Selected)) party.ChangedByScript = false;
		var removed = RemoveCurrent();
		Memory.Ds84D2 = false;
		Memory.Ds84D3 = false;
		return removed;
	}

	/// <summary>Remove selected member and account for array shift.</summary>
	public EclCharacter? RemoveCurrent() {
		EclParty party = Party;
		EclCharacter? item = party.Current;
		if (item is null) return null;
		int index = party.CurrentIndex;
		party.Members.RemoveAt(index);
		Memory.SpellGlobals.MemberLeft(item);
		// The selection moves back one place, because the list has shifted down. Removing index 2
		// selects 1, removing index 0 selects the new head, and removing the last member gives -1.
		party.CurrentIndex = (index > 0) ? index - 1 : (party.Members.Count > 0) ? 0 : -1;
		ushort sizeCell = Memory.Profile.Cells.PartySize;
		// The size word is decremented, not recomputed, so it must already match the member count.
		Memory.Write(sizeCell, (ushort)(Memory.Read(sizeCell) - 1));
		return item;
	}

	/// <summary>Selector 0 reports whether any member has <paramref name="effect"/>; the known
	/// stat selectors report the minimum, maximum and average of that stat over the party.</summary>
	/// <returns><c>null</c> for an unknown selector. A stat selector over an empty party
	/// faults, as the original divides by zero there.</returns>
	public EclPartyCheck? CheckParty( ushort selector, int effect ) {
		var members = Party.Members;
		if (selector == 0)
			return new EclPartyCheck( 0, 0, 0, (ushort)(members.Any( m => m.HasEffect( (byte)effect ) ) ? 1 : 0) );

		// Only these two selectors map to a character-record offset. Any other selector returns
		// null.
		int offset = selector switch {
			0x6BA7 => 0x79,
			0x6C1B => 0x11C,
			_ => -1
		};
		if (offset < 0) return null;
		// Min starts at 0xFF and max at 0, so values are compared as bytes.
		int min = 0xFF, max = 0, sum = 0;
		foreach (var m in members) {
			min = System.Math.Min( min, m[offset] );
			max = System.Math.Max( max, m[offset] );
			sum += m[offset];
		}
		// Checked after the loop, so an empty party still reaches this fault rather than returning
		// the seeds.
		if (members.Count == 0)
			throw new EclVmFault( "CHKPARTY over an empty party list: division by zero in the program" );
		// The average truncates. For stats 10, 11 and 13 it is 34 / 3 = 11.
		return new EclPartyCheck( (ushort)min, (ushort)max, (ushort)((sum / members.Count) & 0xFF), 0 );
	}

	/// <summary>Search the first member's spell bytes for <paramref name="spell"/>.</summary>
	/// <returns>The 1-based slot (0xFF when not found) and 1; or (1, 0) when
	/// <paramref name="foundResidue"/> is set or the party is empty.</returns>
	public (byte SlotResidue, byte FoundByte) Spell( int spell, byte foundResidue ) {
		var party = Party.Members;
		if (foundResidue != 0 || party.Count == 0) return (1, 0);
		var first = party[0];
		int slot = 1;
		// Slots 1 to 82 are compared. A mismatch at slot 82 gives 0xFF.
		while (first[CreatureField.SpellsMemorised.PastEnd + slot] != (byte)spell) {
			if (slot > 81) { slot = 0xFF; break; }
			++slot;
		}
		return ((byte)slot, 1);
	}

	/// <summary>Take <paramref name="percent"/> of every coin group from the current member
	/// (<paramref name="who"/> 0) or from every member, then drop each item with that chance,
	/// lowered for heavy items.</summary>
	public void Rob(int who, int percent) {
		var party = Party;
		// Despite the name, this is the percentage taken. At 30, a coin word of 1000 becomes 1000
		// * 70 / 100 = 700.
		int keep = (byte)percent;
		var targets = ((byte)who == 0)
			? ((party.Current is { } current) ? new List<EclCharacter>(1) { current } : new List<EclCharacter>())
			: party.Members.ToList();
		foreach (var c in targets) {
			for (int i = 0; i < MoneyWords; i++) {
				int coin = c.Word(Money + 2 * i);
				c.SetWord(Money + 2 * i, (ushort)(coin * (100 - keep) / 100));
			}
			// The loss is not reset for each item. A heavy item lowers the chance for every later
			// item of that member as well.
			int loss = keep;
			foreach (var g in c.Items.ToList()) {
				// The weight is a little-endian word. Records too short to hold it count as weight
				// 0.
				int weight = g.Length > ItemWeight + 1 ? g[ItemWeight] | g[ItemWeight + 1] << 8 : 0;
				// Above 255 the chance drops by 90, and above 24 it drops by 50, never below 0.
				// For example, 95 with a weight of 300 leaves 5.
				if (weight > 255) loss = loss > 90 ? loss - 90 : 0;
				else if (weight > 24) loss = loss > 50 ? loss - 50 : 0;
				// One d100 is rolled per item, in list order. Iterating a copy lets items be
				// removed inside the loop.
				if (Dice(1, 100) <= loss) c.Items.Remove(g);
			}
		}
	}

	/// <summary>Save and damage path. Damage is <paramref name="n"/>d<paramref name="s"/>+<paramref name="b"/>.
	/// With bit 7 of <paramref name="f"/> set, one member, the current member or (bit 6) every
	/// member may save against it; otherwise <paramref name="f"/> attacks each roll to hit a random member.</summary>
	/// <returns>True if no member remains in play.</returns>
	public bool Damage( int f, int n, int s, int b, int t ) {
		var party = Party;
		var members = party.Members;
		int index = party.CurrentIndex;
		// In every save path, each member shares this one damage roll.
		int damageRoll = Dice(n, s) + b;
		bool area = (f & 0x40) != 0;
		int targ = 0;
		// This roll is made whenever bit 6 is clear, even on the attack path, which rolls again.
		// It consumes a random draw, so removing it shifts every later roll.
		if (!area) targ = Dice(1, Memory.Read(PartySizeCell) & 0xFF);
		if ((f & 0x80) != 0) {
			int type = f & 0x1F;
			int bonus = t & 7;
			if (area) {
				foreach (var m in members.ToList()) {
					// Bit 5 exempts the whole area from saving, so everyone takes the damage.
					bool exempt = (f & 0x20) != 0;
					if (exempt || !SavingThrow(m, type, bonus)) Apply(m, damageRoll);
				}
			} else if ((t & 0x80) != 0) {
				var m = party.Current;
				// Bit 7 of t targets the current member. A bonus of 0 there means no save is
				// allowed.
				if (m is not null && (bonus == 0 || !SavingThrow(m, type, bonus - 1))) Apply(m, damageRoll);
			} else {
				var m = Member( targ );
				if (m is not null && !SavingThrow(m, type, bonus)) Apply(m, damageRoll);
			}
		} else {
			// Here f counts attacks, and each attack picks its own random target.
			for (int i = 1; i <= f; i++) {
				targ = Dice(1, Memory.Read(PartySizeCell) & 0xFF);
				var m = MemberFromHead( targ );
				if (m is not null && Hits(m, t)) Apply(m, damageRoll);
				// The damage is rerolled after every attack, hit or miss, so that the random
				// sequence stays fixed.
				damageRoll = Dice(n, s) + b;
			}
		}
		// Restores the selection on entry. It becomes -1 when that index no longer names a member.
		party.CurrentIndex = index < members.Count ? index : -1;
		return !members.Any(m => m[InPlay] != 0);
	}

	private EclCharacter? Member( int r ) {
		var m = Party.Members;
		// A roll of 0 is treated as 1, and a roll past the end of the list selects nobody.
		int arg = System.Math.Max( r, 1 ) - 1;
		if (m.Count == 0) return null;
		if (arg >= m.Count) return null;
		return m[arg];
	}

	private EclCharacter? MemberFromHead( int r ) => Member( r );

	/// <summary>
	/// Saving throw for one affected character, without applying any harm.
	/// </summary>
	public bool SavingThrow( EclCharacter m, int type, int bonus )
	{
		int d = Dice(1,20);
		// A natural 1 or 20 decides the save before any modifier, and in that case the save type
		// is not recorded.
		if (d == 1) return false;
		if (d == 20) return true;
		// The sum wraps as a byte: 18 - 3 + 2 = 17.
		int total = (byte)(d + (sbyte)m[SaveBonus] + (sbyte)(byte)bonus);
		LastSaveType = type;
		total = Trigger(m, 12, total, SaveTriggerEffects);
		// The save succeeds when the target for this save type is at most the total.
		return m[Saves + type] <= (byte)total;
	}

	/// <summary>
	/// The hit roll: one d20, a rolled 1 always misses, a 20 counts as 100; after the
	/// effect modifiers, a total below zero also misses, and the struck character takes the hit
	/// when its armour class is below total + <paramref name="t"/>.
	/// </summary>
	public bool Hits( EclCharacter m, int t )
	{
		int d = Dice(1,20);
		if (d <= 1) return false;
		// A natural 20 is raised to 100 before the effect modifiers see it.
		if (d == 20) d = 100;
		// The modified roll is read as a signed byte, so results from 128 to 255 are negative and
		// miss.
		d = (sbyte)(byte)Trigger(m, 16, d, HitTriggerEffects);
		if (d < 0) return false;
		// For example, a roll of 12 with t = 3 against armour class 14 gives 15 > 14, which hits.
		return d + (byte)t > m[Ac];
	}

	private int Trigger( EclCharacter m, int cls, int roll, byte[] ids ) {
		if (EffectTrigger is { } f) return f(m, cls, roll);
		// With no trigger handler the roll passes through unchanged. A diagnostic reports only an
		// effect whose id is in the list.
		if (m.Effects.Any( e => e.Length != 0 && ids.Contains( e[0] ) ))
			Diagnostic?.Invoke( $"[?] effect handlers of trigger class {cls} not modelled ({m.Name})" );
		return roll;
	}

	public static readonly byte[] SaveTriggerEffects =
		[ 8, 9, 10, 17, 20, 33, 36, 45, 46, 49, 61, 111, 125, 90, 97 ];

	public static readonly byte[] HitTriggerEffects =
		[ 25, 71, 37, 47, 48, 89 ];

	/// <summary>Apply resolved damage. A dead character (status 6) is left alone. A deficiency
	/// above 9, or a dying character brought to 0, kills; any other deficiency leaves the
	/// character at status 5, exactly 0 HP at status 4. Only statuses 0 and 1 keep their HP.</summary>
	public void Apply( EclCharacter m, int damage ) {
		if (m[Status] == 6) return;
		// The overkill flag is computed from HP before any change: 5 HP taking 16 sets it.
		EclDamageReport report = new(m, damage, m[Hp] + 10 < damage);
		Damaged?.Invoke(report);
		// Damage above 255 wraps. A deficiency is what remains after HP reach 0.
		int hit = damage & 0xFF;
		int hp = m[Hp];
		int deficiency = 0;
		int after = 0;
		if (hp >= hit) after = hp - hit;
		else deficiency = (hit - hp) & 0xFF;
		// For example, 5 HP taking 12 leaves a deficiency of 7, giving status 5; taking 20 leaves
		// 15, giving status 6.
		if (deficiency > 9 || (after == 0 && m[Status] == 1))
			m[Status] = 6;
		else if (deficiency > 0)
			m[Status] = 5;
		else if (after == 0)
			m[Status] = 4;
		byte status = m[Status];
		if (status == 0 || status == 1)
			m[Hp] = (byte)after;
		else {
			// Any status other than 0 or 1 takes the character out of play with 0 HP.
			m[InPlay] = 0;
			m[Hp] = 0;
		}
		DamageApplied?.Invoke(m);
	}
}
