using System.Globalization;
using GoldBox.Data.Module;

namespace GoldBox.Characters;

/// <summary>A folder of character documents, one per character under
/// <c>characters/&lt;id&gt;.json</c>, every replacement preceded by a backup
/// under <c>backups/&lt;id&gt;/</c> and recorded in the document's own history.
/// Parties are kept under <c>parties/</c>. <see cref="Now"/> is injected so
/// backup names and history stamps can be controlled by a test.</summary>
public sealed class CharacterLibrary(string folder) {
   /// <summary>
   /// Resolved once, so a later change of the current directory doesn't move the library.
   /// </summary>
   public string Folder { get; } = Path.GetFullPath(folder);
   string Characters => Path.Combine(Folder, "characters");
   string Backups => Path.Combine(Folder, "backups");
   string Parties => Path.Combine(Folder, "parties");

   /// <summary>Injected, so a test's backups are nameable. UTC by default.</summary>
   public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

   public IEnumerable<CharacterDocument> List() {
      if (!Directory.Exists(Characters)) return [];
      // Files are read lazily. One of another format throws FormatException partway through the
      // listing.
      return Directory.EnumerateFiles(Characters, "*.json").Select(Read)
         .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase);
   }

   public CharacterDocument? Get(string id) => File.Exists(PathOf(id)) ? Read(PathOf(id)) : null;

   /// <summary>Every character whose id starts with <paramref name="key"/> or
   /// whose name is <paramref name="key"/> — case-insensitive.</summary>
   public List<CharacterDocument> Find(string key) =>
      List().Where(c => c.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase)
         || string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();

   /// <summary>The character whose native record, items and effects are these
   /// bytes, whatever its id. Null when <paramref name="c"/> has no native
   /// record, when a character with its id already exists, or when there is no
   /// such character.</summary>
   public CharacterDocument? FindSame(CharacterDocument c) {
      // An existing id means the document already has its place, so this only looks for the same
      // bytes under another id.
      if (c.Native is null || Get(c.Id) is not null) return null;
      // Counts are compared before Zip because Zip stops at the shorter list and would let extra
      // items or effects pass.
      return List().FirstOrDefault(o => o.Native is { } n
         && n.Format == c.Native.Format
         && n.Record.AsSpan().SequenceEqual(c.Native.Record)
         && o.Items.Count == c.Items.Count && o.Effects.Count == c.Effects.Count
         && o.Items.Zip(c.Items).All(p => p.First.Raw.AsSpan().SequenceEqual(p.Second.Raw))
         && o.Effects.Zip(c.Effects).All(p => p.First.Raw.AsSpan().SequenceEqual(p.Second.Raw)));
   }

   /// <summary>Replaces a character's document, keeping the old version as a
   /// backup and recording the replacement in the document's history.</summary>
   public CharacterDocument Put(CharacterDocument c, string @event,
         string? target = null, string? note = null) {
      ValidateId(c.Id);
      // A brand-new id has no file yet, so nothing is backed up on its first save.
      if (File.Exists(PathOf(c.Id))) Backup(c.Id);
      // The history entry goes on a copy. The caller's record is left unchanged, and the returned
      // copy is what was written.
      var recorded = c with { History = [.. c.History,
         new HistoryEntry { At = Stamp(), Event = @event, Target = target, Note = note }] };
      ModuleJson.Write(PathOf(c.Id), recorded);
      return recorded;
   }

   /// <summary>Removes a character's document — after a backup of it, the same
   /// rule <see cref="Put"/> observes. False when there was nothing at the path.</summary>
   public bool Delete(string id) {
      ValidateId(id);
      if (!File.Exists(PathOf(id))) return false;
      Backup(id);
      File.Delete(PathOf(id));
      return true;
   }

   /// <summary>The character's backups, ordered by stamp and then by numeric suffix.</summary>
   public List<string> Versions(string id) {
      ValidateId(id);
      var folder = Path.Combine(Backups, id);
      return Directory.Exists(folder)
         ? [.. Directory.EnumerateFiles(folder, "*.json")
            .OrderBy(f => VersionKey(f).Stamp, StringComparer.Ordinal)
            .ThenBy(f => VersionKey(f).N)] : [];
   }

   static (string Stamp, int N) VersionKey(string path) {
      var name = Path.GetFileNameWithoutExtension(path);
      var dash = name.IndexOf('-');
      if (dash < 0) return (name, 0);
      return (name[..dash], int.TryParse(name[(dash + 1)..], NumberStyles.None,
         CultureInfo.InvariantCulture, out var n) ? n : 0);
   }

   /// <summary>Restores the character's last backup and returns it, or null when
   /// there is none. The displaced document is kept beside the backups as an
   /// <c>.undone</c> file, because what was replaced should never be the only
   /// copy of anything.</summary>
   public CharacterDocument? Undo(string id) {
      var versions = Versions(id);
      if (versions.Count == 0) return null;
      // The last entry in Versions' order is the newest backup.
      var backup = versions[^1];
      // The .undone name is outside Versions' *.json pattern, so a displaced document is never
      // picked up as a backup.
      if (File.Exists(PathOf(id))) File.Move(PathOf(id),
         Path.Combine(Backups, id, Path.GetFileNameWithoutExtension(backup) + ".undone"));
      // A move, not a copy, so the backup is used up and the next Undo steps one version further
      // back.
      File.Move(backup, PathOf(id));
      return Read(PathOf(id));
   }

   public IEnumerable<PartyDocument> ListParties() => !Directory.Exists(Parties)
      ? [] : Directory.EnumerateFiles(Parties, "*.json").Select(ReadParty);

   /// <summary>Saves a party under <c>parties/</c> and returns the file's path.</summary>
   public string SaveParty(string name, IEnumerable<CharacterDocument> members) {
      var party = new PartyDocument { Name = name, Members = [.. members] };
      // Different names can map to one file ("a b" and "a_b" both give a_b.json). The later save
      // replaces the earlier without a backup.
      var path = Path.Combine(Parties, SafeName(name) + ".json");
      ModuleJson.Write(path, party);
      return path;
   }

   /// <summary>Reads a <c>goldbox-party/1</c> on its <c>format</c> line, like
   /// the other libraries.</summary>
   public static PartyDocument ReadParty(string path) {
      var p = ModuleJson.Read<PartyDocument>(path);
      if (p.Format != PartyDocument.CurrentFormat)
         throw new FormatException($"{path}: format {p.Format}, expected {PartyDocument.CurrentFormat}");
      return p;
   }

   /// <summary>Imports a party document's characters under their own ids, or
   /// under a new id when a character of another name already holds it.</summary>
   public List<CharacterDocument> ImportParty(PartyDocument party, string source) =>
      [.. party.Members.Select(m =>
         Put(Get(m.Id) is { } have && have.Name != m.Name
            ? m with { Id = Guid.NewGuid().ToString() } : m, @event: "import",
            target: PartyDocument.CurrentFormat, note: $"party {party.Name} from {source}"))];

   /// <summary>Reads a <c>goldbox-character/1</c> document, checking the version.</summary>
   public static CharacterDocument Read(string path) {
      var doc = ModuleJson.Read<CharacterDocument>(path);
      if (doc.Format != CharacterDocument.CurrentFormat)
         throw new FormatException($"{path}: format {doc.Format}, expected {CharacterDocument.CurrentFormat}");
      return doc;
   }

   public static void Write(string path, CharacterDocument c) => ModuleJson.Write(path, c);

   public static string ToJson(CharacterDocument c) =>
      System.Text.Json.JsonSerializer.Serialize(c, ModuleJson.Options);

   public static CharacterDocument FromJson(string json) =>
      System.Text.Json.JsonSerializer.Deserialize<CharacterDocument>(json, ModuleJson.Options)
         ?? throw new FormatException("empty JSON");

   void Backup(string id) {
      var folder = Path.Combine(Backups, id);
      Directory.CreateDirectory(folder);
      // Fixed-width fields, largest unit first, so the ordinal name order in Versions follows time
      // order for distinct stamps.
      var name = Now().ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture);
      var target = Path.Combine(folder, name + ".json");
      // Two backups in one millisecond, or a test's fixed Now, get -1, -2… suffixes. Without this,
      // File.Copy would throw on the existing file.
      for (var n = 1; File.Exists(target); n++) target = Path.Combine(folder, $"{name}-{n}.json");
      File.Copy(PathOf(id), target);
   }

   string Stamp() => Now().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

   string PathOf(string id) => Path.Combine(Characters, id + ".json");

   static void ValidateId(string id) {
      // Only ASCII letters, digits and '-' are allowed, so an id can't hold a separator or "..",
      // and the file stays inside characters/. An empty id is refused.
      if (id.Length == 0 || id.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-'))
         throw new ArgumentException($"bad character id '{id}'");
   }

   /// <summary>A party's name as a file name — ASCII letters, digits, <c>-_</c>
   /// only, so no platform path rule can reach the file.</summary>
   static string SafeName(string name) {
      var clean = new string([.. name.Select(ch =>
         char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_')]);
      // A name made only of replaced characters still has length, so only an empty name reaches
      // "_".
      return clean.Length == 0 ? "_" : clean;
   }
}
