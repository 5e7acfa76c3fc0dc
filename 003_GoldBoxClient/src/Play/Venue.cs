namespace GoldBox.Client.Play;

/// <summary>The place whose screens are up over the view: camp, a shop, a temple, the loot after a fight, and so on.</summary>
public enum Venue
{
    Explore,
    Camp,
    Shop,
    Temple,
    Loot,
    Tavern,
    Inn,
    PartyMenu,
}
