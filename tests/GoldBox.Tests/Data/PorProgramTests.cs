using GoldBox.Data.Por;

namespace GoldBox.Tests.Data;

/// <summary>Invented MZ programs read through <see cref="PorProgram"/>.</summary>
public class PorProgramTests
{
    /// <summary>
    /// An MZ file: a 32-byte header, then <paramref name="image"/>, with the entry at
    /// <paramref name="cs"/>:<paramref name="ip"/>.
    /// </summary>
    private static byte[] Exe(byte[] image, ushort cs = 0, ushort ip = 0)
    {
        var size = 32 + image.Length;
        var exe = new byte[size];
        exe[0] = (byte)'M'; exe[1] = (byte)'Z';
        BitConverter.GetBytes((ushort)(size % 512)).CopyTo(exe, 2);
        BitConverter.GetBytes((ushort)((size + 511) / 512)).CopyTo(exe, 4);
        BitConverter.GetBytes((ushort)2).CopyTo(exe, 8);
        BitConverter.GetBytes(ip).CopyTo(exe, 0x14);
        BitConverter.GetBytes(cs).CopyTo(exe, 0x16);
        image.CopyTo(exe, 32);
        return exe;
    }

    /// <summary>A 96-byte image whose data segment is paragraph 4 (offset 64), holding "HELLO" at DS:2.</summary>
    private static byte[] Image(byte[] code, int codeAt = 0)
    {
        var image = new byte[96];
        code.CopyTo(image, codeAt);
        image[64 + 2] = 5;
        "HELLO"u8.CopyTo(image.AsSpan(64 + 3));
        return image;
    }

    [Theory]
    // mov ax,4 / mov ds,ax at the entry
    [InlineData(new byte[] { 0xB8, 4, 0, 0x8E, 0xD8 }, 0)]
    // call far 0002:0000 at the entry, the start-up routine at 0x20 loading DS through DX
    [InlineData(new byte[] { 0x9A, 0, 0, 2, 0 }, 0x20)]
    public void The_data_segment_is_the_one_the_start_up_code_loads(byte[] entry, int routine)
    {
        byte[] code = routine == 0 ? entry : [.. entry, .. new byte[routine - entry.Length], 0xBA, 4, 0, 0x8E, 0xDA];
        var program = new PorProgram(Exe(Image(code)), overlay: null);

        Assert.Equal(96, program.Image.Length);
        Assert.Equal(64, program.DataSegment);
        Assert.Equal("HELLO", program.PascalString(2, 40));
        Assert.Null(program.PascalString(2, 4)); // longer than allowed
    }

    [Fact]
    public void The_entry_point_is_read_from_cs_and_ip()
    {
        var (image, load, entry) = PorProgram.LoadImage(Exe(Image([0xB8, 4, 0, 0x8E, 0xD8], 0x13), cs: 1, ip: 3));

        Assert.Equal((96, 96, 0x13), (image.Length, load, entry));
        Assert.Equal(64, PorProgram.FindDataSegment(image, load, entry));
        Assert.Null(PorProgram.FindDataSegment(image, load, 0x20)); // nothing loads DS from there on
    }

    [Theory]
    [InlineData(new byte[] { 0x4E, 0x5A, 1, 2 })]           // not MZ
    [InlineData(new byte[] { 0x4D, 0x5A, 0, 0, 9, 0, 0, 0, 2, 0 })] // header says 9 pages
    public void A_file_that_is_no_MZ_program_is_refused(byte[] start)
    {
        var exe = new byte[64];
        start.CopyTo(exe, 0);
        Assert.Throws<FormatException>(() => PorProgram.LoadImage(exe));
    }

    [Fact]
    public void A_row_table_is_found_only_when_its_base_is_unique()
    {
        // mov dx,10 / mul dx / mov di,ax / add di,cx / mov al,[di+0x0010] in the overlay.
        byte[] load = [0xBA, 10, 0, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x8A, 0x85, 0x10, 0x00];
        var ds = new byte[200];
        var image = new byte[64 + ds.Length];
        image[0] = 0xB8; image[1] = 4; image[3] = 0x8E; image[4] = 0xD8;

        var one = new PorProgram(Exe(image), [.. load, .. load]);
        var two = new PorProgram(Exe(image), [.. load, .. load[..^2], 0x20, 0x00]);

        Assert.Equal(0x10, one.TurnUndeadBase());
        Assert.Null(two.TurnUndeadBase());
        Assert.Null(one.AiStepOffsetsBase()); // the 5-byte stride is not there
    }
}
