/*
 * Wraps a stored ESC/POS raster logo file in commands that center it and then restore line spacing
 * and left alignment. The file must hold exactly one raster store command and a fixed seven-byte
 * print command after it.
 */
using System.Buffers.Binary;

namespace OblaRo.Core;

/// <summary>Adds the store's stored raster logo to a dedicated ESC/POS print job and restores text alignment.</summary>
public static class ReceiptLogo
{
    /// <summary>Centers the complete monochrome raster, then restores default line spacing and left alignment.</summary>
    public static byte[] Commands(ReadOnlySpan<byte> file, int printerModel)
    {
        if (printerModel is not (0 or 2))
            throw new InvalidDataException("This receipt logo requires the configured ESC/POS command mode.");
        if (file.Length is < 23 or > 1048576 || file[0] != 0x1D || file[2] != (byte)'L' ||
            file[1] is not (40 or 56)) throw new InvalidDataException("The receipt logo is not in the supported raster format.");
        // The command byte selects the length field: 56 means a four-byte length after a
        // seven-byte header, and 40 means a two-byte length after a five-byte header.
        var offset = file[1] == 56 ? 7 : 5;
        var length = file[1] == 56 ? BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(3, 4)) :
            BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(3, 2));
        // At least seven bytes must remain after the data for the print command.
        if (length < 11 || length > (uint)(file.Length - offset - 7)) throw new InvalidDataException("The receipt logo data is incomplete.");
        var envelope = file.Slice(offset, checked((int)length));
        var width = BinaryPrimitives.ReadUInt16LittleEndian(envelope.Slice(6, 2));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(envelope.Slice(8, 2));
        // The length must match the packed raster: 10 header bytes plus whole bytes per row times
        // height. For example, width 16 and height 2 give 10 + 2×2 = 14.
        if (envelope[0] != 0x30 || envelope[1] != 0x70 || envelope[2] != 0x30 ||
            envelope[3] is not (1 or 2) || envelope[4] is not (1 or 2) || envelope[5] != 0x31 ||
            width is 0 or > 2047 || height is 0 or > 2047 || length != 10 + (width + 7) / 8 * height)
            throw new InvalidDataException("The receipt logo's monochrome raster dimensions are invalid.");
        if (!file.Slice(offset + envelope.Length).SequenceEqual<byte>([0x1D, 0x28, 0x4C, 2, 0, 0x30, 0x32]))
            throw new InvalidDataException("The logo contains commands outside its raster image.");
        return [0x1B, (byte)'a', 1, .. file.ToArray(), 0x1B, (byte)'2', 0x1B, (byte)'a', 0];
    }
}
