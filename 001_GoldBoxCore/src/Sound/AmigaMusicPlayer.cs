namespace GoldBox.Core.Sound;

using System.Buffers.Binary;

/// <summary>
/// The music player, transcribed from the 68000 routine. It runs on its own copy of the relocated
/// player image; the host calls <see cref="Tick"/> once a vertical retrace, and the player writes the
/// audio registers through <see cref="IPaulaRegisters"/>.
/// </summary>
public sealed class AmigaMusicPlayer
{
    private readonly byte[] _m;
    private readonly IPaulaRegisters _out;

    /// <summary>
    /// The address the image is taken to start at: each relocated pointer is an offset plus Base,
    /// and At and SampleAt subtract it again, reading 0 outside the image.
    /// </summary>
    public const int Base = 0x1000000;

    private byte _command;

    // The portamento's target note and length, shared by all four voices.
    private byte _portaTarget, _portaLen;

    public AmigaMusicPlayer(AmigaSoundImage image, IPaulaRegisters output)
    {
        // The player keeps its state in this memory, so it gets a private copy. Each relocation
        // then adds Base to the long at that offset, so 0x200 becomes 0x1000200.
        _m = (byte[])image.Music.Clone();
        foreach (int o in image.MusicRelocs)
        {
            L(o, L(o) + Base);
        }

        _out = output;
    }

    public ReadOnlySpan<byte> Memory => _m;

    /// <summary>
    /// One byte of the player's memory at an Amiga address, zero outside it.
    /// </summary>
    public sbyte SampleAt(int address)
    {
        int o = address - Base;
        return o >= 0 && o < _m.Length ? (sbyte)_m[o] : (sbyte)0;
    }

    /// <summary>
    /// Whether a tune is playing, or one is waiting to start at the next tick.
    /// </summary>
    public bool IsPlaying => _m[Playing] != 0 || _command is >= 1 and <= 7;

    /// <summary>
    /// Queues tune <paramref name="n"/> (0 stops the music) for the next tick and silences the voices.
    /// </summary>
    public void PlaySong(int n)
    {
        // 0 stops and 1-7 starts that tune at the next Tick. Any higher value, including the 255
        // that Entry leaves behind, just runs the current tune.
        _command = (byte)n;
        Reset();
    }

    /// <summary>One vertical retrace of the host machine's clock.</summary>
    public void Tick() => Entry();

    // ---- memory ---------------------------------------------------------------------------

    private int W(int o) => BinaryPrimitives.ReadUInt16BigEndian(_m.AsSpan(o));

    private void W(int o, int v) => BinaryPrimitives.WriteUInt16BigEndian(_m.AsSpan(o), (ushort)v);

    private int L(int o) => BinaryPrimitives.ReadInt32BigEndian(_m.AsSpan(o));

    private void L(int o, int v) => BinaryPrimitives.WriteInt32BigEndian(_m.AsSpan(o), v);

    private byte At(int address)
    {
        int o = address - Base;
        return o >= 0 && o < _m.Length ? _m[o] : (byte)0;
    }

    /// <summary>The current voice's byte of field <paramref name="f"/>.</summary>
    private ref byte F(int f) => ref _m[Vs + f + _voice]; // the fields hold one byte per voice side by side

    // ---- TICK -----------------------------------------------------------------------------

    private void Entry()
    {
        if (_command == 0)
        {
            _m[Playing] = 0;
            SilenceAll();
            // 255 is neither 0 nor 1-7, so the following ticks go to Running.
            _command = 255;

            return;
        }

        if (_command <= 7)
        {
            // The tune's 16-byte header over the live one, then the four tracks.
            Buffer.BlockCopy(_m, Songs + 16 * (_command - 1), _m, Song, 16);
            for (_voice = 3; _voice >= 0; _voice--)
            {
                // Time, effect mode and track position are cleared, so each voice starts its track
                // from the beginning.
                F(20) = 0;
                F(24) = 0;
                F(12) = 0;
                NextPattern();
            }

            // Reset clears Playing, so Playing is set only after it.
            Reset();
            _m[Playing] = 1;
            _m[DmaOff] = 15; // all four voices held off until their first notes
            _command = 255;

            return;
        }

        Running();
    }

    private void Reset()
    {
        SilenceAll();
        _m[SpeedCount] = 0;
        _m[Playing] = 0;
    }

    private void SilenceAll()
    {
        for (int a = 0; a < 4; a++)
        {
            _out.Word(AmigaSfx.Ch + 16 * a + AmigaSfx.Vol, 0);
        }

        // The player's own copy of the volumes as well.
        for (int b = 0; b < 4; b++)
        {
            _m[Volumes + b] = 0;
        }
    }

    // ---- NEXTPATTERN ----------------------------------------------------------------------

    /// <summary>
    /// Points the current voice's track at its next pattern, taking restarts and transpositions
    /// on the way.
    /// </summary>
    private void NextPattern()
    {
        int o = _voice * 4;
        L(TrackTmp, L(Song + o));
        while (true)
        {
            // F(12) is a byte, so the position wraps after 256 entries.
            int track = L(TrackTmp), pos = F(12);
            F(12)++;
            byte b = At(track + pos);
            if (b <= 192)
            {
                // 0-192 picks a pattern from the 4-byte pointer table at Patterns.
                int pattern = L(Patterns + 4 * b);
                L(PatPtr + o, pattern);
                L(PatTmp, pattern);
                break;
            }

            if (b == 255)
            {
                F(12) = 0; // end of the track: back to its start
                continue;
            }

            // The sum wraps in a byte: 230 gives 6, and 200 gives 232, which is −24 as a signed
            // note offset.
            F(32) = (byte)(b + 32); // 193-254: a transposition, the byte less 224, and read again
        }
    }

    /// <summary>
    /// <see cref="_voice"/> is the current voice's number, <see cref="_rowBytesRead"/> the count of the row's
    /// bytes read.
    /// </summary>
    private int _voice;
    private int _rowBytesRead;

    // ---- the voices -----------------------------------------------------------------------

    private void Running()
    {
        if (_m[Playing] == 0)
        {
            _command = 255;

            return;
        }

        // Voices 3 down to 0; a voice that stops or changes the tune ends the tick.
        _m[VoiceNo] = 3;
        do
        {
            _voice = _m[VoiceNo];
            // These are this voice's byte offsets into the 4-byte and 2-byte per-voice tables,
            // kept in memory for the routines below.
            L(V4, _voice * 4);
            L(V2, _voice * 2);
            // F(0) is this voice's offset into the channel registers, counted from AmigaSfx.Ch.
            _m[RegOff] = F(0);
            if (!Voice())
            {
                return; // the tune stopped or changed
            }

            // The count is a byte: 0 − 1 is 255, which is negative as an sbyte, so the loop ends
            // after voice 0.
            _m[VoiceNo]--;
        } while ((sbyte)_m[VoiceNo] >= 0);

        // Output switches DMA on, which latches each new note's pointer and length. The writes
        // below only change the values the synth reloads when a sample ends.
        Output();

        // Each channel's repeat: the length and the point it restarts from when its sample ends.
        for (int v = 3; v >= 0; v--)
        {
            _out.Word(AmigaSfx.Ch + 16 * v + AmigaSfx.Len, W(RepLen + 2 * v) >> 1);
            // A clear loop flag repeats from the Silence slot, which is pointer slot 15
            // (SamplePtrs + 60).
            int start = (uint)_m[LoopFlags + v] == 0 ? Silence : SampleStart;
            int point = W(RepOff + 2 * v) + L(start == Silence ? Silence : start + 4 * v);
            _out.Long(AmigaSfx.Ch + 16 * v + AmigaSfx.Ptr, point);
        }

        // Next tick: count down, and start again from the speed after the last.
        _m[SpeedCount]--;
        // Rows are read only when the count is 0, so a row lasts Speed + 1 ticks: speed 5 gives 6.
        if ((sbyte)_m[SpeedCount] < 0)
        {
            _m[SpeedCount] = _m[Speed];
        }

        _command = 255;
    }

    /// <summary>One pass of the per-voice code; false when the whole routine returned.</summary>
    private bool Voice()
    {
        // Between rows, only the effects and the envelope run.
        if (_m[SpeedCount] != 0)
        {
            // While F(52) is set, the note starts two indices up and drops back on its first tick
            // between rows.
            if (F(52) != 0)
            {
                F(52) = 0;
                F(8) -= 2;
                SetPeriod();
                Envelope();

                return true;
            }

            Effects();

            return true;
        }

        // The row's tick: the note's time runs down.
        if (--F(20) == 0 && F(112) == 0)
        {
            // Out of time with no hold: the voice goes off.
            _m[DmaOff] |= (byte)(1 << _voice);
        }
        else if ((sbyte)F(20) < 0)
        {
            // F(20) starts at the duration d and drops once a row, so a note spans d + 1 rows.
            // Duration 3 reads again on the fourth row after it, and duration 0 on the very next
            // row.
            return ReadEvent(); // the note is over: read the next row
        }

        // Slides move one note index per row, on the row's tick only.
        if (F(44) != 0)
        {
            F(8)--;
            SetPeriod();
            Envelope();
        }
        else if (F(48) != 0)
        {
            F(8)++;
            SetPeriod();
            Envelope();
        }
        else
        {
            Effects();
        }

        return true;
    }

    private bool ReadEvent()
    {
        // Mode 2 (command 124) keeps its arpeggio across rows; any other mode ends here.
        if (F(24) != 2)
        {
            F(24) = 0;
            F(28) = 0;
        }

        _m[RowPos] = 0;
        F(36) = 0; // No portamento
        F(44) = 0;
        F(48) = 0;
        F(108) = 0; // The envelope starts again
        L(PatTmp, L(PatPtr + L(V4))); // The voice's pattern pointer

        // One row's bytes, read one at a time with the row counter advancing with each.
        int rowAt;
        byte Next()
        {
            _rowBytesRead++;
            return At(rowAt++);
        }

        // The pattern's end: the track's next one, from its first row.
        void NextRowsPattern()
        {
            NextPattern();
            _m[RowPos] = 0;
        }

        while (true)
        {
            // _rowBytesRead counts the row's bytes from here. Note stores the count in RowPos and moves the
            // pattern pointer past them.
            _rowBytesRead = _m[RowPos];
            _m[RowPos]++;
            rowAt = L(PatTmp);
            byte first = Next();

            if (first == 255)
            {
                NextRowsPattern();
                continue;
            }

            if (first == 254)
            {
                _command = 0; // the tune is over
                Entry();
                return false;
            }

            if (first == 252)
            {
                _command = At(rowAt); // Jump: the byte after the command is which tune
                Entry();
                return false;
            }

            // Speed (240 and up, using four low bits).
            if (first > 239)
            {
                // This is any byte from 240 up except 252, 254 and 255; 245 sets speed 5.
                _m[Speed] = (byte)(first & 0xF);
                first = Next();
            }

            // Instrument number (224-239).
            if (first > 223)
            {
                // Instrument records are 8 bytes long: 227 picks number 3, at offset 24.
                F(76) = (byte)((first & 0xF) << 3);
                first = Next();
                if (first == 255)
                {
                    NextRowsPattern();
                    continue;
                }
            }

            // Envelope number (192-223).
            if (first > 191)
            {
                // Envelope records are 8 bytes long: 197 picks number 5, at offset 40.
                F(80) = (byte)((first & 0x1F) << 3);
                first = Next();
                if (first == 255)
                {
                    NextRowsPattern();
                    continue;
                }
            }

            // Duration (128-191).
            if (first > 127)
            {
                // The low six bits: 131 gives duration 3.
                F(16) = (byte)(first & 0x3F);
                first = Next();
            }

            // Effects.
            if (first > 95)
            {
                switch (first)
                {
                    case 127: // slide down.
                        F(44) = 1;
                        F(48) = 0;
                        F(24) = 1;
                        first = Next();
                        break;

                    case 126: // slide up.
                        F(48) = 1;
                        F(44) = 0;
                        F(24) = 1;
                        first = Next();
                        break;

                    case 125: // arpeggio, with its mask
                    case 124:
                        // Mode 1 (125) lasts the row; mode 2 (124) is kept by the next ReadEvent.
                        F(24) = (byte)(first == 125 ? 1 : 2);
                        first = Next();
                        F(28) = first;
                        _m[ArpMask] = first;
                        BuildArpeggio();
                        first = Next();
                        break;

                    case 123: // portamento: the target note and its timing
                        F(28) = 0;
                        F(24) = 1;
                        // The target note takes the track's transposition, just like the played
                        // note.
                        F(36) = (byte)(At(rowAt++) + F(32));
                        // The high nibble is the rows before the glide starts; the low nibble is
                        // its length in rows.
                        F(40) = At(rowAt++);
                        _rowBytesRead += 2;
                        first = Next();
                        break;

                    case 122: // vibrato delay
                        // The note byte is read in place without moving rowAt, and the 2 added to _rowBytesRead
                        // counts both it and the delay.
                        F(68) = At(rowAt++);
                        first = At(rowAt);
                        _rowBytesRead += 2;
                        break;
                }
            }

            // Whatever byte is left is the note index.
            Note(first);

            return true;
        }
    }

    /// <summary>Starts note <paramref name="note"/> on the current voice.</summary>
    private void Note(byte note)
    {
        _m[DmaOff] &= (byte)~(1 << _voice);
        // With bit 15 clear, the synth turns off the voices named by the low bits, so Output's
        // on-write later this tick reloads them from the pointer set below.
        _out.Word(AmigaSfx.Dma, F(100));
        _m[RowPos] = (byte)_rowBytesRead;

        SetInstrument();
        SetEnvelope();
        // The transposition wraps in a byte.
        note += F(32);
        F(8) = note;
        // Index 0 gets no offset here, and in Effects it gets only the envelope.
        if (note != 0 && F(28) == 0 && F(52) != 0)
        {
            F(8) += 2;
        }

        SetPeriod();

        // The pattern pointer moves past the row just read.
        L(PatPtr + L(V4), L(PatPtr + L(V4)) + _m[RowPos]);
        F(20) = F(16); // the row's duration
        F(72) = F(68); // the vibrato's delay
        // Arpeggio steps start just past this voice's base, F(4), in ArpBuf, which is where
        // BuildArpeggio writes them.
        F(56) = F(4);
        F(56)++; // the arpeggio's first step
        Envelope();
    }

    /// <summary>
    /// Loads the voice's instrument: its sample, its length, and the repeat for the next tick.
    /// </summary>
    private void SetInstrument()
    {
        // Record layout: sample number, loop flag, length, repeat offset, repeat length. The last
        // three are big-endian byte counts.
        int it = Instruments + F(76), inst = _m[it];
        F(120) = _m[it + 1];
        // With the loop flag set, the first pass runs to the end of the repeat: offset 1000 and
        // length 500 give 1500 bytes, or 750 words for the register.
        int len = F(120) == 0 ? W(it + 2) : (W(it + 4) + W(it + 6)) & 0xFFFF;
        W(RepLen + L(V2), W(it + 6));
        W(RepOff + L(V2), W(it + 4));

        int c = _m[RegOff];
        _out.Word(AmigaSfx.Ch + c + AmigaSfx.Len, len >> 1);
        int p = L(SamplePtrs + 4 * inst);
        _out.Long(AmigaSfx.Ch + c + AmigaSfx.Ptr, p);
        // Kept as the repeat's base at the end of the tick.
        L(SampleStart + L(V4), p);
    }

    /// <summary>SETENVELOPE.</summary>
    private void SetEnvelope()
    {
        int it = Envelopes + F(80);

        // Record layout: start volume, peak, rise step, fall step, hold, vibrato byte, arpeggio
        // mask, flags.
        F(96) = _m[it];
        F(84) = _m[it + 1];
        F(88) = _m[it + 2];
        F(92) = _m[it + 3];
        F(112) = _m[it + 4];
        F(104) = _m[it + 5];

        // A mask in the envelope starts an arpeggio, just as one from the row does.
        if (_m[it + 6] != 0)
        {
            F(28) = _m[it + 6];
            F(24) = 124;
            _m[ArpMask] = _m[it + 6];
            BuildArpeggio();
        }

        if ((_m[it + 7] & 8) != 0)
        {
            F(39) = 1;
        }
    }

    /// <summary>The arpeggio's steps: an interval for each set bit of the mask.</summary>
    private void BuildArpeggio()
    {
        int dest = (byte)(F(4) + 1);
        for (int i = 0; i < 8; i++)
        {
            byte bits = _m[ArpMask];
            // The low bit comes first: mask 5 takes intervals 0 and 2, followed by the 255 end
            // mark.
            if ((bits & 1) != 0)
            {
                _m[ArpBuf + dest++] = _m[ArpIntervals + i];
            }

            _m[ArpMask] = (byte)(bits >> 1);
        }

        _m[ArpBuf + dest] = 255;
        // An arpeggio rules out a portamento.
        F(36) = 0;
    }

    /// <summary>Both period words, so a slide or vibrato can move one the next tick.</summary>
    private void SetPeriod()
    {
        // Periods holds one word per note index. The byte cast keeps the offset under 256, so
        // indices wrap at 128.
        int p = W(Periods + (byte)(F(8) << 1));
        W(BasePeriod + L(V2), p);
        W(OutPeriod + L(V2), p);
    }

    // ---- the per-tick effects -------------------------------------------------------------

    private void Effects()
    {
        if (F(8) == 0)
        {
            Envelope();
            return;
        }

        // With no row effect, the envelope's vibrato takes the tick alone.
        if (F(24) == 0)
        {
            if (F(104) != 0)
            {
                Vibrato();
                Envelope();
                return;
            }

            F(128) = F(78);
        }

        // An arpeggio takes precedence over a portamento.
        if (F(28) != 0)
        {
            Arpeggio();
        }
        else if (F(36) != 0)
        {
            Portamento();
            if (F(128) != 0)
            {
                Vibrato();
            }
        }

        Envelope();
    }

    /// <summary>VIBRATO.</summary>
    private void Vibrato()
    {
        byte depth = F(104);
        // The low nibble is the speed, the high nibble the depth.
        _m[VibSpeed] = (byte)(depth & 0xF);
        _m[VibDepth] = (byte)(depth >> 4);

        int here = Periods + (byte)(F(8) << 1);
        // The step starts as the gap between this note's period and the next index's.
        W(VibStep, W(here) - W(here + 2));

        // The step: the semitone's width, halved once for each count of the speed.
        while ((sbyte)--_m[VibSpeed] >= 0)
        {
            // The step never drops below 1: 28 with speed 2 becomes 15, then 7.
            W(VibStep, (W(VibStep) >> 1) | 1);
        }

        // The position moves up to the depth and back down.
        bool keep = true;
        // While F(60) is negative, the position falls back toward 0; at 0 the direction resets, so
        // it rises again.
        if ((sbyte)F(60) < 0)
        {
            if (--F(64) != 0 || (sbyte)++F(60) >= 0)
            {
                keep = false;
            }
        }

        if (keep && ++F(64) > _m[VibDepth])
        {
            F(60)--;
        }

        // The position keeps moving during the delay; only the period is left alone.
        if (F(72) != 0)
        {
            F(72)--; // still in the delay after a new note
            return;
        }

        // The period: the note's, raised by half the depth's steps and lowered by the position's.
        W(VibWork, W(BasePeriod + L(V2)));
        // Depth 4 and step 7 give base + 14 − 7 × position.
        for (int i = (_m[VibDepth] >> 1) - 1; i >= 0; i--)
        {
            W(VibWork, W(VibWork) + W(VibStep));
        }

        int v = F(64);
        while ((sbyte)(--v & 0xFF) >= 0)
        {
            W(VibWork, W(VibWork) - W(VibStep));
        }

        W(OutPeriod + L(V2), W(VibWork));
    }

    /// <summary>
    /// Steps through the arpeggio's intervals, starting over at their end.
    /// </summary>
    private void Arpeggio()
    {
        byte off;
        while ((off = _m[ArpBuf + F(56)]) == 255)
        {
            F(56) = F(4);
        }

        int period = Periods + (byte)((byte)(off + F(8)) << 1);
        W(OutPeriod + L(V2), W(period));
        F(56)++;
    }

    /// <summary>Glides the period toward the portamento's target note.</summary>
    private void Portamento()
    {
        _portaTarget = F(36);
        _portaLen = (byte)(F(40) & 15);
        // at is the start nibble plus the rows left, so the glide begins once that many rows of
        // the note have passed.
        byte at = (byte)((F(40) >> 4) + F(20));

        if ((sbyte)at > (sbyte)F(16))
        {
            return; // not started yet
        }

        at += _portaLen;
        // After start + length rows, the period settles on the last stored target.
        if (at <= F(16))
        {
            W(BasePeriod + L(V2), W(TargetPeriod + L(V2))); // the glide is over: settle on the target
        }
        else
        {
            byte from = F(8);
            int target = W(Periods + (byte)(_portaTarget << 1));
            W(TargetPeriod + L(V2), target);

            int here = W(Periods + (byte)(from << 1));
            // A higher target index subtracts the step from the period.
            if (from < _portaTarget)
            {
                _m[SlideDir] = 1;
                W(SlideStep, here - target);
            }
            else
            {
                _m[SlideDir] = 0;
                W(SlideStep, target - here);
            }

            // The difference spread over the glide's length for each count of the speed.
            byte groups = 0;
            // The loop runs Speed + 1 times, with the sum wrapping in a byte: a gap of 60 with
            // length 2 and speed 4 gives 6 per tick.
            for (int s = _m[Speed]; s >= 0; s--)
            {
                groups += _portaLen;
            }

            if (groups != 0)
            {
                W(SlideStep, W(SlideStep) / groups);
            }
            
            int p = W(BasePeriod + L(V2));
            p = _m[SlideDir] != 0 ? p - W(SlideStep) : p + W(SlideStep);
            W(BasePeriod + L(V2), p);
            W(OutPeriod + L(V2), W(BasePeriod + L(V2)));
        }
    }

    /// <summary>The volume envelope: a rise while held, then a fall to silence.</summary>
    private void Envelope()
    {
        if (F(20) == 0)
        {
            return; // the note's time is up
        }

        if (F(108) == 0)
        {
            if (F(112) == 0)
            {
                F(108) = 1; // no hold: the fall starts with the next tick
                return;
            }

            if (F(112) == 255)
            {
                return; // held until the next note
            }

            // The hold is nonzero here: duration 12 with hold 3 rises until 4 rows are left, then
            // falls.
            byte k = (byte)(F(16) / F(112));
            if ((byte)(F(20) - k) != 0)
            {
                if (F(96) != F(84)) // rising until the peak
                {
                    F(96) = (byte)(F(96) + F(88));
                }

                return;
            }
        }

        F(108) = 1; // the hold is used up

        byte vol = (byte)(F(96) - F(92));
        // The byte is read as signed, so a fall below zero ends the note silent.
        if (vol == 0 || (sbyte)vol < 0)
        {
            F(96) = 0;
            _m[DmaOff] |= (byte)(1 << _voice); // silent: stop this voice
        }
        else
        {
            F(96) = vol;
        }
    }

    /// <summary>The periods, the voices' DMA and the volumes to the hardware.</summary>
    private void Output()
    {
        for (int v = 0; v < 4; v++)
        {
            _out.Word(AmigaSfx.Ch + 16 * v + AmigaSfx.Per, W(OutPeriod + 2 * v));
        }

        // Bit 15 means on and bit 9 goes with it. The XOR clears both and flips the low four bits:
        // DmaOff 5 gives 0x820A, then 0x0005, turning voices 0 and 2 off.
        int a = (~_m[DmaOff] & 15) | 0x8200;
        _out.Word(AmigaSfx.Dma, a);
        _out.Word(AmigaSfx.Dma, a ^ 0x820F); // then the voices held off are turned off

        for (int v = 0; v < 4; v++)
        {
            _out.Word(AmigaSfx.Ch + 16 * v + AmigaSfx.Vol, _m[Volumes + v]);
        }
    }

    // ---- the player's memory --------------------------------------------------------------

    private const int Periods = 0x16E8;
    private const int OutPeriod = 0x1748;
    private const int Vs = 0x1750;
    private const int VoiceNo = 0x17D4, Playing = 0x17D5, Speed = 0x17D6, SpeedCount = 0x17D7;
    private const int VibDepth = 0x17D8, VibSpeed = 0x17D9, ArpMask = 0x17DA, RowPos = 0x17DB;
    private const int RegOff = 0x17DC, SlideDir = 0x17DE, DmaOff = 0x17E0;
    private const int BasePeriod = 0x17E2, TargetPeriod = 0x17EA, SlideStep = 0x17F2;
    private const int SampleStart = 0x17FC, RepLen = 0x180C, RepOff = 0x1814, PatPtr = 0x181C;
    private const int Song = 0x182C, TrackTmp = Song + 16, PatTmp = TrackTmp + 4;
    private const int VibStep = PatTmp + 4, VibWork = VibStep + 4, V4 = VibWork + 4, V2 = V4 + 4;
    private const int ArpBuf = V2 + 4;
    private const int SamplePtrs = 0x187C;
    /// <summary>
    /// Slot 15 of the sample pointer table.
    /// </summary>
    private const int Silence = SamplePtrs + 60;
    private const int Instruments = 0x18C4;
    private const int ArpIntervals = Instruments + 96;
    private const int Envelopes = ArpIntervals + 8;
    private const int Songs = Envelopes + 8 * 10;
    /// <summary>
    /// Songs holds six 16-byte tune headers.
    /// </summary>
    private const int Patterns = Songs + 16 * 6;
    /// <summary>
    /// Both lie among the per-voice fields (Vs + 96 and Vs + 120). Playing, 6101, is the byte
    /// IsPlaying reads.
    /// </summary>
    private const int Volumes = 6064, LoopFlags = 6088;
}
