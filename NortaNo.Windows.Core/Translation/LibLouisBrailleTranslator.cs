/*
 * Chooses the widechar encoding once from lou_charSize. For each request it encodes the braille,
 * lets lou_backTranslateString fill an oversized buffer, and decodes only the count liblouis
 * reports as written. Empty input returns an empty result without calling liblouis.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NortaNo.Windows.Core.Translation;

/// <summary>
/// Back-translates Unicode braille to print with liblouis. liblouis's widechar is 2 bytes in some
/// builds and 4 in others; lou_charSize says which.
/// </summary>
public sealed class LibLouisBrailleTranslator : IBrailleTranslator
{
    /// <summary>
    /// Read in the static initializer, so a liblouis that cannot be loaded shows up as a
    /// TypeInitializationException on first use.
    /// </summary>
    private static readonly int WideCharSize = lou_charSize();
    private static readonly Encoding WideCharEncoding = WideCharSize == 4 ? new UTF32Encoding(false, false) : new UnicodeEncoding(false, false);

    public TranslationResult Translate(TranslationRequest request)
    {
        if (string.IsNullOrEmpty(request.BrailleText))
        {
            return new TranslationResult(string.Empty);
        }

        var table = request.TableName ?? (request.Grade == BrailleGrade.Grade2 ? "en-ueb-g2.ctb" : "en-ueb-g1.ctb");
        var input = WideCharEncoding.GetBytes(request.BrailleText);
        // Counts widechars, not bytes. Two braille cells give 8 bytes with a 4-byte widechar and 4
        // bytes with a 2-byte one, a length of 2 either way.
        var inputLength = input.Length / WideCharSize;
        // Contractions expand, so the output gets room for several characters per cell.
        var outputLength = inputLength * 16 + 16;
        // For two cells, outputLength is 2 × 16 + 16 = 48 widechars.
        var output = new byte[outputLength * WideCharSize];
        // liblouis rewrites outputLength with the number of widechars it wrote; a return of 0
        // means failure.
        if (lou_backTranslateString(table, input, ref inputLength, output, ref outputLength, IntPtr.Zero, IntPtr.Zero, 0) == 0)
        {
            throw new InvalidOperationException($"liblouis could not back-translate with table {table}.");
        }

        return new TranslationResult(WideCharEncoding.GetString(output, 0, outputLength * WideCharSize));
    }

    [DllImport("liblouis", CallingConvention = CallingConvention.Cdecl)]
    private static extern int lou_charSize();

    [DllImport("liblouis", CallingConvention = CallingConvention.Cdecl)]
    private static extern int lou_backTranslateString(
        [MarshalAs(UnmanagedType.LPStr)] string tableList,
        byte[] inbuf,
        ref int inlen,
        byte[] outbuf,
        ref int outlen,
        IntPtr typeform,
        IntPtr spacing,
        int mode);
}
