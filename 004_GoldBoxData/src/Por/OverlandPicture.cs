using System.Buffers.Binary;
using GoldBox.Core.Explore;

namespace GoldBox.Data.Por;

/// <summary>The overland map's tiles as a paintable picture: its pixels and which of them are opaque.</summary>
public sealed record OverlandPicture(byte[] Pixels, bool[] Opaque);
