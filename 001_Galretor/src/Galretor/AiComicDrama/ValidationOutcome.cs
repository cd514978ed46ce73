/*
 * Turns a validation result into report text, with each error on its own "- " line. ToAdvisoryText
 * adds a fixed header saying delivery is allowed and the content check is only advisory. Both
 * methods add the warning section only when warnings exist.
 */
namespace Galretor.AiComicDrama;

internal sealed record ValidationOutcome(bool Passed, IReadOnlyList<string> Errors, IReadOnlyList<string>? Warnings = null)
{
    internal string ToText()
    {
        // Errors ["a","b"] give "FORMAT_VALIDATION_FAIL\n- a\n- b".
        var text = Passed
            ? "FORMAT_VALIDATION_PASS"
            : "FORMAT_VALIDATION_FAIL\n- " + string.Join("\n- ", Errors);
        return Warnings is { Count: > 0 }
            ? text + "\nMOTHER_IMAGE_WARNING\n- " + string.Join("\n- ", Warnings)
            : text;
    }

    /// <summary>
    /// Presents validation results as advisory feedback.
    /// The caller must not use it as a blocking gate.
    /// </summary>
    internal string ToAdvisoryText()
    {
        var text = "CONTENT_REVIEW_ADVISORY\n交付允许：是；内容检查仅提供建议，由用户决定是否修改或继续。\n";
        var status = Passed
            ? "FORMAT_VALIDATION_PASS"
            : "FORMAT_VALIDATION_ISSUES\n- " + string.Join("\n- ", Errors);
        return text + status + (Warnings is { Count: > 0 }
            ? "\nMOTHER_IMAGE_WARNING\n- " + string.Join("\n- ", Warnings)
            : "");
    }
}
