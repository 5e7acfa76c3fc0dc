using static System.Environment;

namespace GoldBox.Characters;

/// <summary>Where the character library and the Pool of Radiance saves live:
/// under <c>XDG_DATA_HOME</c>, or <c>~/.local/share</c> when it is not set.</summary>
public static class CharacterPaths {
   /// <summary>
   /// Read again on every access, so a changed environment variable is seen by the next path asked
   /// for.
   /// </summary>
   static string DataHome {
      get {
         var home = GetEnvironmentVariable("XDG_DATA_HOME");
         // A whitespace-only XDG_DATA_HOME counts as unset.
         return string.IsNullOrWhiteSpace(home)
            ? Path.Combine(GetFolderPath(SpecialFolder.UserProfile), ".local", "share")
            : home;
      }
   }

   public static string Library => Path.Combine(DataHome, "goldbox", "characters");

   /// <summary>The Pool of Radiance saves folder.</summary>
   public static string PorSaves => Path.Combine(DataHome, "goldbox", "por-saves");

   /// <summary>The party roster folder inside the Pool of Radiance saves.</summary>
   public static string PorPartyRoster => Path.Combine(PorSaves, "characters");
}
