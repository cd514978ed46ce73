/*
 * Source-generated regexes that find shot headers, time-range headers and runs of three adjacent
 * bracketed groups in storyboard text.
 */
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated;

internal static partial class ShotHeaderRegex
{
    /// <summary>
    /// Captures a two-digit shot number, start and end seconds, and a focal length.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*【镜头(\d{2})｜(\d+(?:\.\d+)?)(?:—|-)(\d+(?:\.\d+)?)秒｜(\d+(?:\.\d+)?)mm】[ \t]*\r?$", RegexOptions.Multiline)]
    internal static partial Regex Instance();
}

internal static partial class DurationHeaderRegex
{
    [GeneratedRegex(@"^\s*【\s*(\d+(?:\.\d+)?)\s*(?:—|-|~|至)\s*(\d+(?:\.\d+)?)\s*秒\s*】", RegexOptions.Multiline)]
    internal static partial Regex Instance();
}

internal static partial class BracketTripletRegex
{
    [GeneratedRegex(@"\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    internal static partial Regex Instance();
}
