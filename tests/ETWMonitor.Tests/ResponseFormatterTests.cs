using EtwMonitor.Desktop.Services;

namespace ETWMonitor.Tests;

public class ResponseFormatterTests
{
    [Fact]
    public void AnswerText_IsEncodedEverywhere_OnlyTheFormattersTagsAreMarkup()
    {
        var html = ResponseFormatter.Format("<b>x</b> & \"y\"\n## <img src=x>\n- <script>alert(1)</script>\n1. `a<b`\n```\n</pre><i>\n```");

        Assert.DoesNotContain("<b>", html);
        Assert.DoesNotContain("<img", html);
        Assert.DoesNotContain("<script>", html);
        Assert.DoesNotContain("<i>", html);
        Assert.Contains("&lt;b&gt;x&lt;/b&gt; &amp; &quot;y&quot;", html);
        Assert.Contains("<span class=\"etd-fmt-section-title\">&lt;img src=x&gt;</span>", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        Assert.Contains("<code class=\"etd-fmt-code\">a&lt;b</code>", html);
        Assert.Contains("<pre class=\"etd-fmt-codeblock\">&lt;/pre&gt;&lt;i&gt;</pre>", html);
    }

    [Fact]
    public void Headings_OpenSections_AfterAPreamble_DeeperHeadingsAreSubheadings()
    {
        var html = ResponseFormatter.Format("Intro line\nsecond line\n\n## First\nbody one\n### Detail\n# Second\nbody two");

        Assert.Equal(
            "<div class=\"etd-fmt-preamble\"><p>Intro line<br/>second line</p></div>" +
            "<details class=\"etd-fmt-section\" open><summary class=\"etd-fmt-section-header\"><span class=\"etd-fmt-section-title\">First</span>" +
            "<span class=\"etd-fmt-section-chevron\">▶</span></summary><div class=\"etd-fmt-section-body\"><p>body one</p>" +
            "<div class=\"etd-fmt-subheading\">Detail</div></div></details>" +
            "<details class=\"etd-fmt-section\" open><summary class=\"etd-fmt-section-header\"><span class=\"etd-fmt-section-title\">Second</span>" +
            "<span class=\"etd-fmt-section-chevron\">▶</span></summary><div class=\"etd-fmt-section-body\"><p>body two</p></div></details>",
            html);
    }

    [Fact]
    public void NumberedLines_AreSteps_BulletLinesAreBullets_InlineCodeAndBoldInside()
    {
        var html = ResponseFormatter.Format("3) Restart **now**\n10. Check `svc **x**`\n* one\n• two\n-not a bullet");

        Assert.Equal(
            "<div class=\"etd-fmt-preamble\">" +
            "<div class=\"etd-fmt-step\"><span class=\"etd-fmt-step-num\">3.</span> Restart <strong>now</strong></div>" +
            "<div class=\"etd-fmt-step\"><span class=\"etd-fmt-step-num\">10.</span> Check <code class=\"etd-fmt-code\">svc **x**</code></div>" +
            "<div class=\"etd-fmt-bullet\"><span class=\"etd-fmt-bullet-dot\">•</span>one</div>" +
            "<div class=\"etd-fmt-bullet\"><span class=\"etd-fmt-bullet-dot\">•</span>two</div>" +
            "<p>-not a bullet</p></div>",
            html);
    }

    [Fact]
    public void CodeBlocks_KeepTheirLinesUnformatted_AnUnclosedFenceOrBacktickStillShowsTheText()
    {
        var block = ResponseFormatter.Format("## Fix\n```powershell\n# not a heading\n  - not a bullet\n```\nafter `open");

        Assert.Contains("<pre class=\"etd-fmt-codeblock\"># not a heading\n  - not a bullet</pre><p>after `open</p></div></details>", block);
        Assert.Equal("<div class=\"etd-fmt-preamble\"><pre class=\"etd-fmt-codeblock\">x = 1</pre></div>", ResponseFormatter.Format("```\nx = 1"));
    }
}
