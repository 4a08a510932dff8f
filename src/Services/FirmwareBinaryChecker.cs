using System.Buffers.Binary;
using System.IO;

namespace IxbeRia.Services;

/// <summary>
/// Contrôles d'un binaire firmware avant programmation : présence, lecture, taille et
/// table des vecteurs ARM Cortex-M en tête de fichier.
/// </summary>
public static class FirmwareBinaryChecker
{
    const long MinSize = 1024;              // 1 Kio
    const long MaxSize = 4 * 1024 * 1024;   // 4 Mio

    /// <summary>
    /// Exists false leaves every other field at its default.
    /// </summary>
    public readonly record struct Result(bool Exists, bool ReadError, long Size, bool TooSmall, bool TooBig, bool SignatureOk);

    public static Result Check(string path)
    {
        if (!File.Exists(path)) return default;
        try
        {
            using var file = File.OpenRead(path);
            long size = file.Length;
            var head = new byte[8];
            // Mot 0 : pointeur de pile initial, en SRAM. Mot 1 : vecteur de reset, impair (bit Thumb).
            bool signature = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
                && BinaryPrimitives.ReadUInt32LittleEndian(head) is >= 0x20000000 and <= 0x3FFFFFFF
                && (BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4)) & 1) == 1;
            return new Result(true, false, size, size < MinSize, size > MaxSize, signature);
        }
        catch
        {
            return new Result(true, true, 0, false, false, false);
        }
    }

    /// <summary>
    /// Copies with overwrite, creating the destination folder first. On failure returns false
    /// with the exception's message in error.
    /// </summary>
    public static bool CopyLocal(string source, string destination, out string error)
    {
        try
        {
            var dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.Copy(source, destination, overwrite: true);
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
