using System;

namespace GoldBox.Data.Dax;

/// <summary>One resource in a DAX file's index.</summary>
public readonly record struct DaxEntry(byte Id, int Offset, ushort RawSize, ushort CompSize);

/// <summary>A structurally impossible DAX file.</summary>
public sealed class DaxFormatException(string message) : Exception(message);
