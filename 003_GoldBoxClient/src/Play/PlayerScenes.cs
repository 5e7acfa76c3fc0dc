/*
 * Holds the ending's scene: its disk, its Amiga flag and an ordered list of layers that the ending
 * code adds, replaces and removes. Each EndLayer records a block, a position, a frame and whether
 * it is animated.
 */
using System.Collections.Generic;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play
{
    /// <summary>The ending's pictures, drawn as layers over the disk's art.</summary>
    public sealed class EndScene
    {
        public EndScene(int disk)
        {
            Disk = disk;
            Layers = new List<EndLayer>();
        }

        public int Disk { get; }

        public bool Amiga { get; init; }

        public List<EndLayer> Layers { get; }
    }

    public sealed record EndLayer(int Block, int Column, int Row, int Frame, bool Animation);
}
