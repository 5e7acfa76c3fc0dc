using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GoldBox.Data.Module;

/// <summary>
/// JSON Schema generator for the module document model.
/// </summary>
/// <remarks>
/// Schemas are generated from the C# types rather than hand-written, so
/// they can't drift from the DTOs.
/// 
/// $schema is stamped 2020-12 and placed, together with the type name as
/// title, ahead of the generated keywords.
/// </remarks>
public static class ModuleSchemas
{
    /// <summary>The document types that get a schema, paired with their file names.</summary>
    public static readonly IReadOnlyList<(string FileName, Type Type)> Documents =
        [
            ("module.schema.json", typeof(ModuleManifest)),
            ("area.schema.json", typeof(AreaDocument)),
            ("map.schema.json", typeof(MapDocument)),
            ("script-sidecar.schema.json", typeof(ScriptSidecar)),
            ("monster.schema.json", typeof(MonsterDocument)),
            ("record-list.schema.json", typeof(RecordListDocument)),
            ("item-types.schema.json", typeof(ItemTypesDocument)),
            ("art.schema.json", typeof(ArtDocument)),
            ("program-rules.schema.json", typeof(ProgramRulesDocument)),
            ("text.schema.json", typeof(TextDocument)),
            ("save.schema.json", typeof(EngineSaveDocument)),
            ("rules-spells.schema.json", typeof(SpellsDocument)),
            ("rules-experience.schema.json", typeof(ExperienceDocument)),
            ("rules-level-stats.schema.json", typeof(LevelStatsDocument)),
            ("rules-turn-undead.schema.json", typeof(TurnUndeadDocument)),
            ("rules-ai-steps.schema.json", typeof(AiStepsDocument)),
            ("rules-random-items.schema.json", typeof(RandomItemsDocument)),
            ("rules-temple.schema.json", typeof(TempleDocument)),
            ("rules-combat-map.schema.json", typeof(CombatMapDocument)),
            ("overland.schema.json", typeof(OverlandDocument)),
            ("pcsound.schema.json", typeof(PcSoundDocument)),
            ("amiga-sound.schema.json", typeof(AmigaSoundDocument)),
            ("amiga-icon-colours.schema.json", typeof(AmigaIconColoursDocument)),
            ("amiga-text-pens.schema.json", typeof(AmigaTextPensDocument)),
            ("amiga-overland-recovery.schema.json", typeof(AmigaOverlandRecoveryDocument)),
            ("transfer.schema.json", typeof(TransferDocument)),
        ];

    /// <summary>
    /// Strict options: the project-wide <see cref="ModuleJson.Options"/>
    /// plus <see cref="JsonUnmappedMemberHandling.Disallow"/>.
    /// </summary>
    public static JsonSerializerOptions Strict { get; } = new(ModuleJson.Options)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>Generate the schema for <paramref name="type"/> as pretty-printed JSON text.</summary>
    public static string Generate(Type type)
    {
        // The exporter gets its own copy of the shared options with a reflection-based resolver,
        // so ModuleJson.Options itself is not changed. Reference types without nullable
        // annotations are exported as non-nullable.
        var schema = JsonSchemaExporter.GetJsonSchemaAsNode(
            new JsonSerializerOptions(ModuleJson.Options)
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            },
            type,
            new JsonSchemaExporterOptions { TreatNullObliviousAsNonNullable = true });

        // Only an object schema can hold keywords; any other node, such as a boolean schema, is
        // returned as exported, without $schema or title.
        if (schema is JsonObject obj)
        {
            // Rebuild with $schema/title first (remove + re-insert keeps
            // the relative order of everything else).
            var rebuilt = new JsonObject
            {
                ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
                ["title"] = type.Name,
            };
            // ToList takes a snapshot because entries are removed from obj inside the loop.
            foreach (var (key, value) in obj.ToList())
            {
                // A JsonNode can have only one parent, so each value must be detached before it is
                // added to rebuilt.
                obj.Remove(key);
                rebuilt[key] = value;
            }

            schema = rebuilt;
        }

        // The trailing newline makes each file end with a line break.
        return schema.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }

    /// <summary>Write every schema into <paramref name="folder"/>.</summary>
    public static void WriteAll(string folder)
    {
        // This does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        foreach (var (fileName, type) in Documents)
        {
            // Existing schema files are overwritten.
            File.WriteAllText(Path.Combine(folder, fileName), Generate(type));
        }
    }
}
