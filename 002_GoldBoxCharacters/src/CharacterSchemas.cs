using GoldBox.Data.Module;

namespace GoldBox.Characters;

/// <summary>The JSON Schemas of the character and party documents.</summary>
public static class CharacterSchemas {
   /// <summary>File name → document type, in the order WriteAll writes them.</summary>
   public static readonly IReadOnlyList<(string Name, Type Document)> Documents =
      [("character.schema.json", typeof(CharacterDocument)),
       ("party.schema.json", typeof(PartyDocument))];

   public static void WriteAll(string folder) {
      Directory.CreateDirectory(folder);
      foreach (var (name, type) in Documents) {
         // WriteAllText replaces any schema already there. The folder is created first because
         // writing into a missing folder throws.
         File.WriteAllText(Path.Combine(folder, name), ModuleSchemas.Generate(type));
      }
   }
}
