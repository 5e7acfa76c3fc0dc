/*
 * Runs the party's money screens over a shared TradeContext: it pools members' coins into t.Pool,
 * shares them back out, lets the current member take coins from the pool, appraises gems and
 * jewellery, asks before leaving while money is pooled, and builds a member's coin line. Take and
 * Appraise are loops that redraw their menu after each action. They end when nothing is left to
 * act on or the player leaves the menu. Each round works on the party's current member, so a
 * member change between rounds changes whose money is affected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

public static class MoneyScreens
{
    public const int CoinKindsFirstRow = 2;
    public const int CoinKindsRows = 7;
    /// <summary>
    /// Passed as the prompt's RowColumn when Take builds its coin list.
    /// </summary>
    public const int CoinKindsColumn = 2;

    public static void Pool(TradeContext t)
    {
        ShopRules.PoolMoney(t.Party.Members, t.Pool);
    }

    /// <summary>
    /// A ProgramHaltException from ShopRules.Share is first handed to the optional Halt callback
    /// and then rethrown, so callers still unwind.
    /// </summary>
    public static void Share(TradeContext t)
    {
        try
        {
            ShopRules.Share(t.Party.Members, t.Pool, Carrying.StrengthAllowance);
        }
        catch (ProgramHaltException h)
        {
            t.Halt?.Invoke(h);
            throw;
        }
    }

    public static void Take(TradeContext t)
    {
        // Keeps the highlighted row between rounds, so the list reopens on the last coin kind
        // picked.
        int choice = 0;
        while (t.Current is { } c)
        {
            // Only the seven coin kinds (0–6) that have coins in the pool are listed, so a row
            // index must be mapped through held. Example: if kinds 1 and 3 have coins, held is [1,
            // 3], and row 1 means kind 3.
            var held = Enumerable.Range(0, 7).Where(k => t.Pool[k] > 0).ToList();
            if (held.Count == 0)
            {
                return;
            }
            // Each row shows the list name from AmigaView, or the game text coin name when that is
            // null, followed by the pooled amount.
            var items = held.Select(k => (AmigaView.CoinListName(k)
                ?? t.Text.Coin(k)) + " " + t.Pool[k].ToString(CultureInfo.InvariantCulture)).ToList();
            var request = new ListRequest([], items, ["EXIT"], 0, 2, 18)
            {
                Selected = choice,
                EnterPicks = true,
                Paging = new(t.ListWords.Item1, t.ListWords.Item2, 7, 0),
                Spell = new("", 10, "")
                {
                    CentredTitle = true,
                    RowColumn = CoinKindsColumn, Prompt = AmigaView.Case(t.Text[Msg.SelectCoin].TrimEnd()) + " ",
                },
            };
            var answer = t.Dialog.Page(request);
            // Any answer other than action -20 with a row inside the list ends the screen.
            if (answer.Action != -20 || answer.Row < 0 || answer.Row >= held.Count)
            {
                return;
            }
            choice = answer.Row;
            int kind = CombatSheet.PickedCoin(null!, held[answer.Row]);
            string line = AmigaView.AmountPrompt(GameText.Cat(GameText.Cat(t.Text[Msg.HowMuch], t.Text.Coin(kind)), t.Text[Msg.WillYouTake]));
            // The page is shown alone while the amount is asked, then cleared with null.
            t.ShowPageAlone(request);
            string text = AmigaView.Number(t.Dialog.Ask, new(line, true, AmigaView.AmountLength(AmigaView.On)) { Maximum = TakeMaximum(c, t.Pool[kind], kind) });
            t.ShowPageAlone(null!);
            // With NumberStyles.None, empty text, signs, spaces and values above 65535 all fail to
            // parse, and then zero is taken.
            if (!ushort.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ushort amount))
            {
                amount = 0;
            }
            // If ShopRules.Take refuses under the member's strength allowance, the overload
            // message is drawn over the list and the loop goes on.
            if (!ShopRules.Take(c, t.Pool, kind, amount, Carrying.StrengthAllowance(c)))
            {
                VenueScreens.RowMessageOver(t, request, t.Text[Msg.Overloaded]);
            }
        }
    }

    public static ushort TakeMaximum(EclCharacter c, uint pool, int kind)
    {
        return ShopRules.TakeMaximum(c, pool, kind);
    }

    public static void Appraise(TradeContext t)
    {
        if (t.Current is not { } c)
        {
            return;
        }
        var d = t.Dialog;
        // The "no gems" message appears only if the member had none from the start. Once something
        // has been appraised, running out ends the screen silently.
        bool clears = true;
        while (true)
        {
            int gems = c.Word(Money.Gems), jewels = c.Word(Money.Jewellery);
            if (gems == 0 && jewels == 0)
            {
                if (clears)
                {
                    d.Say(t.Text[Msg.NoGems], true, 10);
                }
                return;
            }
            d.Show(t.Text[Msg.FineCollection], true, 10);
            if (gems > 0)
            {
                d.Text.NewLine();
                d.Show(gems + t.Text[gems == 1 ? Msg.OneGem : Msg.Gems], false, 10);
            }
            if (jewels > 0)
            {
                d.Text.NewLine();
                d.Show(jewels + t.Text[jewels == 1 ? Msg.OneJewel : Msg.Jewels], false, 10);
            }
            var choices = new List<string>();
            if (gems > 0)
            {
                choices.Add(t.Text[Msg.GemsItem].Trim());
            }
            if (jewels > 0)
            {
                choices.Add(t.Text[Msg.JewelryItem].Trim());
            }
            choices.Add("EXIT");
            // The default row is EXIT. The key filter maps scan 71 to row 0 only while gems are
            // listed.
            int answer = d.Menu(choices, t.Text[Msg.AppraisePrompt], choices.Count - 1, false, null, false, scan => scan == 71 && gems > 0 ? 0 : null);
            if (answer < 0 || answer >= choices.Count - 1)
            {
                t.Recalculate(c);
                return;
            }
            // With no gems, jewellery is the only item and sits at row 0. Otherwise row 1 is
            // jewellery.
            bool jewellery = gems == 0 || answer == 1;
            ShopRules.Appraise(c, t.Pool, jewellery, t.Random,
                (value, canKeep) =>
                {
                    d.Show(GameText.Cat(t.Text[jewellery ? Msg.JewelValued : Msg.GemValued], value), true, 10);
                    string[] actions = canKeep ? ["SELL", "KEEP"] : ["SELL"];
                    return d.Menu(actions, t.Text[Msg.YouCan], 0) == 1;
                }, Carrying.StrengthAllowance(c));
            t.Recalculate(c);
            clears = false;
        }
    }

    /// <summary>
    /// Asks only when some pool slot is non-zero; with an empty pool it returns false at once.
    /// </summary>
    public static bool StayForMoney(TradeContext t, Msg leaving, Msg goBack, byte? goBackColour = null)
        => t.PoolHasMoney && StayAtExit(t, leaving, goBack, goBackColour);

    public static bool StayAtExit(TradeContext t, Msg leaving, Msg goBack, byte? goBackColour = null)
    {
        t.Dialog.Show(t.Text[leaving], true, 10);
        t.Dialog.Show(t.Text[goBack], false, goBackColour ?? 15);
        int answer;
        // A member picked while the question waits changes the current
        // member; the question is asked again.
        while (t.SelectMember(answer = t.Dialog.MenuHelper(new[] { "YES", "NO" })))
        {
            t.RosterDrawn();
        }
        // NO returns false. YES clears the rectangle (1,17)–(38,22) and returns true.
        if (answer == 1)
        {
            return false;
        }
        t.Dialog.Text.ClearRect(1, 17, 38, 22);
        return true;
    }

    public static string MoneyLine(TradeContext t, EclCharacter c)
    {
        return MoneyLine(t.Text, c);
    }

    public static string MoneyLine(GameText text, EclCharacter c)
    {
        var parts = new List<string>();
        // Coins are listed from the highest kind down. Each kind is a word at Money.Coins + 2·k,
        // so k=6 comes first. Zero amounts are skipped, and a member with no coins gives an empty
        // string.
        for (int k = 6; k >= 0; k--)
        {
            ushort amount = c.Word(Money.Coins + 2 * k);
            if (amount > 0)
            {
                parts.Add($"{amount} {text.Coin(k)}");
            }
        }
        return string.Join(" ", parts);
    }
}
