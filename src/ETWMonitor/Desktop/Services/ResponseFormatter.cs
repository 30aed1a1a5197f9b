using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Turns an AI answer (markdown-like text) into the HTML the Fleet session pages show as markup,
/// with the etd-fmt-* classes their style blocks define. All of the answer's text is HTML-encoded;
/// only the formatter's own tags are markup.
/// <list type="bullet">
/// <item>"# " or "## " lines open a collapsible section (a details element, open); text before the first one is the preamble.</item>
/// <item>"### " and deeper headings are subheadings; "1." or "1)" lines are numbered steps; "- ", "* " or "• " lines are bullets.</item>
/// <item>``` fences enclose a code block; `text` is inline code and **text** bold; other lines form paragraphs.</item>
/// </list>
/// </summary>
public static partial class ResponseFormatter
{
    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"^(\d+)[.)]\s+(.*)$")]
    private static partial Regex StepLine();

    [GeneratedRegex(@"^[-*•]\s+(.*)$")]
    private static partial Regex BulletLine();

    [GeneratedRegex(@"\*\*(.+?)\*\*")]
    private static partial Regex Bold();

    public static string Format(string text)
    {
        var html = new StringBuilder();
        var paragraph = new List<string>();
        var code = (StringBuilder?)null;
        var inSection = false;
        var preambleOpen = false;

        void FlushParagraph()
        {
            if (paragraph.Count == 0) return;
            html.Append("<p>").Append(string.Join("<br/>", paragraph)).Append("</p>");
            paragraph.Clear();
        }
        // Everything outside a section goes into the one preamble before the first section.
        void OpenPreamble()
        {
            if (inSection || preambleOpen) return;
            html.Append("<div class=\"etd-fmt-preamble\">");
            preambleOpen = true;
        }
        // Writes the open code block and closes it.
        void CloseCode()
        {
            html.Append("<pre class=\"etd-fmt-codeblock\">").Append(WebUtility.HtmlEncode(code!.ToString().TrimEnd('\n'))).Append("</pre>");
            code = null;
        }

        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();
            if (code != null)
            {
                if (trimmed.StartsWith("```")) CloseCode();
                else code.Append(raw).Append('\n');
                continue;
            }

            if (trimmed.StartsWith("```"))
            {
                FlushParagraph();
                OpenPreamble();
                code = new StringBuilder();
                continue;
            }
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            if (HeadingLine().Match(trimmed) is { Success: true } heading)
            {
                FlushParagraph();
                if (heading.Groups[1].Length <= 2)
                {
                    if (preambleOpen) { html.Append("</div>"); preambleOpen = false; }
                    if (inSection) html.Append("</div></details>");
                    html.Append("<details class=\"etd-fmt-section\" open><summary class=\"etd-fmt-section-header\">")
                        .Append("<span class=\"etd-fmt-section-title\">").Append(Inline(heading.Groups[2].Value)).Append("</span>")
                        .Append("<span class=\"etd-fmt-section-chevron\">▶</span></summary><div class=\"etd-fmt-section-body\">");
                    inSection = true;
                }
                else
                {
                    OpenPreamble();
                    html.Append("<div class=\"etd-fmt-subheading\">").Append(Inline(heading.Groups[2].Value)).Append("</div>");
                }
            }
            else if (StepLine().Match(trimmed) is { Success: true } step)
            {
                FlushParagraph();
                OpenPreamble();
                html.Append("<div class=\"etd-fmt-step\"><span class=\"etd-fmt-step-num\">").Append(step.Groups[1].Value).Append(".</span> ")
                    .Append(Inline(step.Groups[2].Value)).Append("</div>");
            }
            else if (BulletLine().Match(trimmed) is { Success: true } bullet)
            {
                FlushParagraph();
                OpenPreamble();
                html.Append("<div class=\"etd-fmt-bullet\"><span class=\"etd-fmt-bullet-dot\">•</span>").Append(Inline(bullet.Groups[1].Value)).Append("</div>");
            }
            else
            {
                OpenPreamble();
                paragraph.Add(Inline(trimmed));
            }
        }

        FlushParagraph();
        // An unclosed fence still shows its code.
        if (code != null) CloseCode();
        if (preambleOpen) html.Append("</div>");
        if (inSection) html.Append("</div></details>");
        return html.ToString();
    }

    /// <summary>One line's text, encoded: `code` spans first (nothing is formatted inside them), then **bold**.</summary>
    private static string Inline(string text)
    {
        var parts = text.Split('`');
        var html = new StringBuilder();
        for (var i = 0; i < parts.Length; i++)
        {
            // An odd part lies between two backticks; a last odd part has no closing one.
            if (i % 2 == 1 && i < parts.Length - 1)
                html.Append("<code class=\"etd-fmt-code\">").Append(WebUtility.HtmlEncode(parts[i])).Append("</code>");
            else
                html.Append(Bold().Replace(WebUtility.HtmlEncode(i % 2 == 1 ? "`" + parts[i] : parts[i]), "<strong>$1</strong>"));
        }
        return html.ToString();
    }
}
