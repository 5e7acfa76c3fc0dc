using System.Collections.Generic;
using GoldBox.Core.Sound;

namespace GoldBox.Data.Module
{
    /// <summary>
    /// audio/dos/pcsound.json -- the PC-speaker sound driver: the driver image, its origin, and the
    /// song, note and voice counts and timer values that go with it.
    /// </summary>
    public sealed record PcSoundDocument
    {
        public const string RelativePath = "audio/dos/pcsound.json";

        public required string Driver { get; init; }
        public int Origin { get; init; }
        public required byte[] Data { get; init; }
        public int SpeakerSongs { get; init; }
        public int TandySongs { get; init; }
        public int SpeakerNotes { get; init; }
        public int TandyNotes { get; init; }
        public int SpeakerVoices { get; init; }
        public int TandyVoices { get; init; }
        public int VoiceSize { get; init; }
        public int TuneCount { get; init; }
        public int TimerDivisor { get; init; }
        public int BiosChainTicks { get; init; }

        /// <summary>
        /// The cue trigger table's location, <c>null</c> when none is known.
        /// </summary>
        public int? CueTable { get; init; }

        /// <summary>
        /// The sound command buffer's words, <c>null</c> when absent.
        /// </summary>
        public int[]? CueWords { get; init; }

        /// <summary>
        /// The sound command buffer's unit: absent (or <c>por-1.3</c>), the 1.3 words;
        /// <c>cotab-1.3</c>, the COTAB unit.
        /// </summary>
        public string? Commands { get; init; }

        /// <summary>
        /// Besides naming the driver, this value is also accepted in Commands as the 1.3 words.
        /// From writes null there instead, and CommandUnit maps both to Por13.
        /// </summary>
        public const string DriverPor13 = "por-1.3";
        public const string CommandsCotab13 = "cotab-1.3";

        /// <summary>
        /// The command buffer's own unit, <c>Commands</c> read: absent is the 1.3 words; <c>cotab-1.3</c>
        /// is the COTAB unit. A name outside the contract raises.
        /// </summary>
        public GoldBox.Core.Sound.PcSoundCommandUnit CommandUnit() => Commands switch
        {
            null or DriverPor13 => GoldBox.Core.Sound.PcSoundCommandUnit.Por13,
            CommandsCotab13 => GoldBox.Core.Sound.PcSoundCommandUnit.Cotab13,
            _ => throw new System.FormatException(
                $"{RelativePath}: unknown sound command unit '{Commands}'"),
        };

        public SourceRef Source { get; init; }

        /// <summary>Encode the image ToImage decodes, with the cue table location and
        /// the command buffer's words and unit.</summary>
        public static PcSoundDocument From(PcSoundDriverImage d, int? cueTable,
            IReadOnlyList<int>? cueWords = null, PcSoundCommandUnit unit = PcSoundCommandUnit.Por13) => new()
        {
            CueWords = cueWords == null ? null : System.Linq.Enumerable.ToArray(cueWords),
            Commands = unit == PcSoundCommandUnit.Cotab13 ? CommandsCotab13 : null,
            Driver = DriverPor13,
            Origin = d.Origin,
            Data = d.Bytes,
            SpeakerSongs = d.SpeakerSongs,
            TandySongs = d.TandySongs,
            SpeakerNotes = d.SpeakerNotes,
            TandyNotes = d.TandyNotes,
            SpeakerVoices = d.SpeakerVoices,
            TandyVoices = d.TandyVoices,
            VoiceSize = d.VoiceSize,
            TuneCount = d.TuneCount,
            TimerDivisor = d.TimerDivisor,
            BiosChainTicks = d.BiosChainTicks,
            CueTable = cueTable,
            Source = new SourceRef { Container = "START.EXE" },
        };

        /// <summary>
        /// The typed image GoldBox.Core.Sound works on: a driver name the code does not know
        /// raises here instead of guessing.
        /// </summary>
        public GoldBox.Core.Sound.PcSoundDriverImage ToImage()
        {
            // Driver is checked before the image is built, so an unknown driver raises
            // FormatException naming the file instead of decoding bytes laid out for a driver the
            // code does not know.
            if (Driver != DriverPor13)
                throw new System.FormatException(
                    $"{RelativePath}: unknown sound driver '{Driver}'");
            var image = new GoldBox.Core.Sound.PcSoundDriverImage(
                Origin, Data, SpeakerSongs, TandySongs, SpeakerNotes, TandyNotes,
                SpeakerVoices, TandyVoices, VoiceSize, TuneCount, TimerDivisor,
                BiosChainTicks);
            // Validate runs on every load, so an image returned from here has passed its own
            // checks, not just the JSON shape.
            image.Validate();
            return image;
        }
    }

    /// <summary>
    /// audio/amiga/sound.json -- the Amiga sound driver: the music and effect code with their
    /// relocation words, the effect samples and the cue table.
    /// </summary>
    public sealed record AmigaSoundDocument
    {
        public const string RelativePath = "audio/amiga/sound.json";

        public const string DriverPor10 = "amiga-por-1.0";

        public required string Driver { get; init; }
        public required byte[] Music { get; init; }
        public required int[] MusicRelocs { get; init; }
        public required byte[] Effects { get; init; }
        public int EffectsOrigin { get; init; }
        public required int[] EffectRelocs { get; init; }
        public required byte[] EffectSamples { get; init; }
        public required int[] Cues { get; init; }
        public SourceRef Source { get; init; }

        public static AmigaSoundDocument From(AmigaSoundImage d) => new()
        {
            Driver = DriverPor10,
            Music = d.Music,
            MusicRelocs = d.MusicRelocs,
            Effects = d.Effects,
            EffectsOrigin = d.EffectsOrigin,
            EffectRelocs = d.EffectRelocs,
            EffectSamples = d.EffectSamples,
            Cues = d.Cues,
            Source = new SourceRef { Container = "program" },
        };

        /// <summary>
        /// The typed image GoldBox.Core.Sound works on: a driver name the code does not know
        /// raises here instead of guessing.
        /// </summary>
        public GoldBox.Core.Sound.AmigaSoundImage ToImage()
        {
            // From always writes DriverPor10, so any document it produced passes this check. Any
            // other name raises before the image is built.
            if (Driver != DriverPor10)
                throw new System.FormatException(
                    $"{RelativePath}: unknown sound driver '{Driver}'");
            var image = new GoldBox.Core.Sound.AmigaSoundImage(
                Music, MusicRelocs, Effects, EffectsOrigin, EffectRelocs, EffectSamples, Cues);
            // Validate runs on each call, so a document edited by hand is checked every time it is
            // turned into an image.
            image.Validate();
            return image;
        }
    }

    /// <summary>
    /// A transfer document, format "goldbox-transfer/1": the target and its accepted entries.
    /// Read refuses a document in any other format.
    /// </summary>
    public sealed record TransferDocument
    {
        public const string CurrentFormat = "goldbox-transfer/1";

        /// <summary>
        /// When Format is left unset, this default passes Read's check. An explicit null or any
        /// other string fails it.
        /// </summary>
        public string Format { get; init; } = CurrentFormat;
        public required string Target { get; init; }
        /// <summary>
        /// Accepts starts empty, so a document without entries still yields a usable list rather
        /// than null.
        /// </summary>
        public System.Collections.Generic.List<TransferEntry> Accepts { get; init; }
            = new();

        public static TransferDocument Read(string path)
        {
            var document = ModuleJson.Read<TransferDocument>(path);
            // The format is checked after the whole file is deserialized, so a mismatched format
            // raises here and not from the JSON reader.
            if (document.Format != CurrentFormat)
                throw new System.FormatException(
                    $"{path}: format {document.Format}, expected {CurrentFormat}");
            return document;
        }
    }

    public sealed record TransferEntry
    {
        public required string From { get; init; }
        public string? Source { get; init; }
        /// <summary>
        /// Steps starts empty, so an entry without steps yields an empty list rather than null.
        /// </summary>
        public System.Collections.Generic.List<TransferStep> Steps { get; init; } = new();
    }
}
