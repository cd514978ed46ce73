/*
 * Source-generated regular expressions, each anchored at line start, recognize label lines in
 * several layouts: timed ranges with bracketed fields, bare bracketed fields, comma-separated
 * fields, and numbered image captions.
 */
using System.Text.RegularExpressions;

namespace AlviVik.App;

internal static partial class CapCutActionLabelRegexFactory
{
    /// <summary>
    /// Matches a range like "1.5-3 秒:" followed by four bracketed fields; text after them is
    /// allowed.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+(?:\.\d+)?\s*(?:—|-|~|至)\s*\d+(?:\.\d+)?\s*秒\s*[:：]\s*\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    public static partial Regex TimedFourBracketRegex();

    /// <summary>
    /// The range sits inside 【】 and only three fields must follow.
    /// </summary>
    [GeneratedRegex(@"^\s*【\s*\d+(?:\.\d+)?\s*(?:—|-|~|至)\s*\d+(?:\.\d+)?\s*秒\s*】\s*\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    public static partial Regex TimedBracketHeaderRegex();

    [GeneratedRegex(@"^\s*\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    public static partial Regex FourBracketFieldsRegex();

    [GeneratedRegex(@"^【[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+】")]
    public static partial Regex CommaSeparatedBracketRegex();

    /// <summary>
    /// Group 1 captures the number, which rejects zero or leading zeros, and group 2 captures the
    /// caption text.
    /// </summary>
    [GeneratedRegex(@"^image([1-9]\d*) ：（([^（）\r\n]+)）$")]
    public static partial Regex ImageCaptionRegex();
}
