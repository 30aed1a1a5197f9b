/*
 * Converts Markdown text into a Word document written to a file, using Markdig to parse and the
 * Open XML SDK to build the package. Render creates the style and numbering parts first, then
 * walks the top-level blocks through EmitBlock, which hands each kind of block to its own emitter.
 * Paragraph-like emitters fill Word paragraphs through AppendInlines, which recurses through
 * emphasis and other container inlines. A shared RenderContext carries the main part and the list
 * numbering ids, so hyperlinks, images and ordered lists can add relationships, image parts and
 * numbering instances while the walk runs. Images are embedded from local paths and sized from a
 * header probe of their pixel dimensions.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.AutoLinks;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Linq;
using Wml = DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;

namespace EtwMonitor.Desktop.Services;

// Renders a subset of Markdown into a Word (.docx) document. Supports:
//   Headings (H1-H6), paragraphs, unordered/ordered lists (nested),
//   fenced/indented code blocks, inline code, emphasis (bold/italic),
//   horizontal rules, block quotes, tables, hyperlinks, and inline images.
// Images are resolved from local file paths.
internal static class KbDocxRenderer
{
    // Letter page with 0.75" margins.
    // We cap inline images at 6 inches wide while preserving aspect ratio.
    private const long EmuPerInch = 914_400L;
    /// <summary>
    /// Word measures drawings in EMUs: 914,400 per inch, so a 96-DPI pixel is 914,400 / 96 = 9,525
    /// EMU and the 6-inch width cap is 5,486,400 EMU.
    /// </summary>
    private const long EmuPerPixel96 = EmuPerInch / 96;            // 9525 EMU per 96-DPI pixel
    private const long MaxImageWidthEmu = EmuPerInch * 6;          // 6 inches

    /// <summary>
    /// Converts Markdown text to a .docx file at the specified path.
    /// </summary>
    /// <param name="targetPath">Output .docx file path.</param>
    /// <param name="markdownText">Source Markdown content.</param>
    public static void Render(string targetPath, string markdownText)
    {
        // Only pipe tables and autolinks are added to the base pipeline, so other extension
        // syntax, such as strikethrough, footnotes or task lists, is read as ordinary Markdown.
        var pipeline = new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseAutoLinks()
            .Build();

        var doc = Markdown.Parse(markdownText, pipeline);

        // The document is declared after the file stream, so it is disposed first and writes its
        // package into the stream while that stream is still open.
        using var fs = File.Create(targetPath);
        using var wordDoc = WordprocessingDocument.Create(fs, WordprocessingDocumentType.Document);

        var mainPart = wordDoc.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // The styles and numbering parts must exist before any block is emitted: paragraphs
        // reference their style ids, and AddOrderedInstance looks up the numbering part through
        // the main part.
        AppendStylesPart(mainPart);
        // Keep track of numbering IDs so we can reference them when emitting
        // list items.
        var (orderedId, unorderedId) = AppendNumberingPart(mainPart);

        // One context is shared by the whole walk; the numbering ids it holds are the instance ids
        // 1 and 2 that AppendNumberingPart creates.
        var ctx = new RenderContext(mainPart, orderedId, unorderedId);

        // Only the top-level blocks are visited here; nested blocks reach the emitters through
        // EmitList, EmitListItem, EmitQuote and EmitTable.
        foreach (var block in doc)
        {
            EmitBlock(body, block, ctx);
        }

        // Section properties (page size/margins) must be in the body's <w:sectPr>.
        body.Append(BuildSectionProperties());
    }

    // ---- Styles ----

    private static void AppendStylesPart(MainDocumentPart mainPart)
    {
        // Builds the document defaults and every style id the emitters reference: Normal, Heading1
        // to Heading6, InlineCode, CodeBlock and Hyperlink. Sizes are in half-points (22 is 11 pt)
        // and spacing is in twentieths of a point, so After 120 gives 6 pt below a paragraph and
        // an automatic Line of 290 gives 290/240, about 1.21 lines.
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        var styles = new Styles();

        // Document defaults: Segoe UI 11pt with dark text color.
        styles.Append(new DocDefaults(
            new RunPropertiesDefault(
                new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI", ComplexScript = "Segoe UI" },
                    new FontSize { Val = "22" },
                    new Wml.Color { Val = "111111" }
                )
            ),
            new ParagraphPropertiesDefault(
                new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "120", Line = "290", LineRule = LineSpacingRuleValues.Auto }
                )
            )
        ));

        // Normal paragraph style (default).
        styles.Append(new Wml.Style(
            new StyleName { Val = "Normal" }
        )
        { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });

        // Heading styles H1-H6 with increasing font sizes and bold.
        styles.Append(BuildHeadingStyle("Heading1", "heading 1", 40, 0, 0, 240, false));
        // Arguments are style id, display name, size in half-points, zero-based outline level,
        // space before and after in twips, and whether to draw a bottom border; H2 alone sets that
        // flag, so it alone gets the rule under it.
        styles.Append(BuildHeadingStyle("Heading2", "heading 2", 28, 1, 360, 120, true));
        styles.Append(BuildHeadingStyle("Heading3", "heading 3", 24, 2, 280, 120, false));
        styles.Append(BuildHeadingStyle("Heading4", "heading 4", 22, 3, 200, 80, false));
        styles.Append(BuildHeadingStyle("Heading5", "heading 5", 22, 4, 200, 80, false));
        styles.Append(BuildHeadingStyle("Heading6", "heading 6", 22, 5, 200, 80, false));

        // Inline code: monospace font with gray background.
        styles.Append(new Wml.Style(
            new StyleName { Val = "Inline Code" },
            new StyleRunProperties(
                new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" },
                new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F4F4F4" }
            )
        )
        { Type = StyleValues.Character, StyleId = "InlineCode", CustomStyle = true });

        // Code block: monospace, light gray background, single line spacing (240 = single).
        styles.Append(new Wml.Style(
            new StyleName { Val = "Code Block" },
            new BasedOn { Val = "Normal" },
            new NextParagraphStyle { Val = "Normal" },
            new StyleParagraphProperties(
                new SpacingBetweenLines { Before = "120", After = "120", Line = "240", LineRule = LineSpacingRuleValues.Auto },
                new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F4F4F4" }
            ),
            new StyleRunProperties(
                new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" },
                new FontSize { Val = "20" }
            )
        )
        { Type = StyleValues.Paragraph, StyleId = "CodeBlock", CustomStyle = true });

        // Hyperlink: blue, underlined.
        styles.Append(new Wml.Style(
            new StyleName { Val = "Hyperlink" },
            new StyleRunProperties(
                new Wml.Color { Val = "0563C1", ThemeColor = ThemeColorValues.Hyperlink },
                new Wml.Underline { Val = UnderlineValues.Single }
            )
        )
        { Type = StyleValues.Character, StyleId = "Hyperlink" });

        // The styles are attached only after all of them have been appended to the Styles element.
        stylesPart.Styles = styles;
    }

    /// <summary>
    /// Every heading style is bold Segoe UI based on Normal, with KeepNext so the heading stays on
    /// the same page as the paragraph after it and KeepLines so it is never split. The outline
    /// level places it in Word's navigation pane, where level 0 is the top.
    /// </summary>
    private static Wml.Style BuildHeadingStyle(
        string styleId,
        string name,
        int sizeHalfPoints,
        int outlineLevel,
        int spaceBeforeTwips,
        int spaceAfterTwips,
        bool bottomBorder)
    {
        var style = new Wml.Style(
            new StyleName { Val = name },
            new BasedOn { Val = "Normal" },
            new NextParagraphStyle { Val = "Normal" },
            new StyleParagraphProperties(
                new KeepNext(),
                new KeepLines(),
                new SpacingBetweenLines { Before = spaceBeforeTwips.ToString(), After = spaceAfterTwips.ToString() },
                new OutlineLevel { Val = outlineLevel }
            ),
            new StyleRunProperties(
                new Wml.RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" },
                new Bold(),
                new FontSize { Val = sizeHalfPoints.ToString() },
                new Wml.Color { Val = "111111" }
            )
        )
        { Type = StyleValues.Paragraph, StyleId = styleId };

        // The border is added to the paragraph properties the constructor already made, so it
        // follows the spacing and outline elements in the same properties element.
        if (bottomBorder)
        {
            // Add a gray bottom border under H2 headings for visual separation.
            var pPr = style.StyleParagraphProperties!;
            pPr.Append(new ParagraphBorders
            {
                BottomBorder = new BottomBorder { Val = BorderValues.Single, Color = "CCCCCC", Size = 4, Space = 1 }
            });
        }

        return style;
    }

    /// <summary>
    /// Defines two abstract lists, 0 for numbers and 1 for bullets, each with nine levels, and one
    /// numbering instance for each. The returned pair must match the NumberID values given to those
    /// instances, because list paragraphs reference instances, never abstract ids.
    /// </summary>
    private static (int orderedNumId, int unorderedNumId) AppendNumberingPart(MainDocumentPart mainPart)
    {
        var numPart = mainPart.AddNewPart<NumberingDefinitionsPart>();
        var numbering = new Wml.Numbering();

        var absOrdered = new AbstractNum { AbstractNumberId = 0 };
        absOrdered.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });
        for (var i = 0; i < 9; i++)
        {
            // Level i shows its own counter followed by a period, so level 0 prints "%1." as "1."
            // and level 1 prints "%2." as its own count; each level's left indent is 360 twips (a
            // quarter inch) deeper, 360 for level 0 and 720 for level 1.
            absOrdered.Append(BuildLevel(i, NumberFormatValues.Decimal, $"%{i + 1}.", 360 * (i + 1)));
        }

        numbering.Append(absOrdered);

        var absBullet = new AbstractNum { AbstractNumberId = 1 };
        absBullet.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });
        // Bullet glyphs per level: •, ◦, ▪.
        string[] bullets = ["•", "◦", "▪"];
        for (var i = 0; i < 9; i++)
        {
            // The glyphs repeat every three levels through the modulo, so levels 0, 3 and 6 all
            // use the first glyph.
            absBullet.Append(BuildLevel(i, NumberFormatValues.Bullet, bullets[i % bullets.Length], 360 * (i + 1)));
        }

        numbering.Append(absBullet);

        var instOrdered = new NumberingInstance { NumberID = 1 };
        instOrdered.Append(new AbstractNumId { Val = 0 });
        numbering.Append(instOrdered);

        var instBullet = new NumberingInstance { NumberID = 2 };
        instBullet.Append(new AbstractNumId { Val = 1 });
        numbering.Append(instBullet);

        numPart.Numbering = numbering;

        // Ordered lists don't use instance 1 directly; EmitList gives each of them a new instance
        // that shares abstract definition 0.
        return (1, 2);
    }

    /// <summary>
    /// Builds one list level counting from 1, with a hanging indent of 360 twips so the number or
    /// bullet hangs to the left of the text, whose left edge sits at indent.
    /// </summary>
    private static Wml.Level BuildLevel(int levelIndex, NumberFormatValues format, string levelText, int indent)
    {
        var lvl = new Wml.Level { LevelIndex = levelIndex };
        lvl.Append(new StartNumberingValue { Val = 1 });
        lvl.Append(new NumberingFormat { Val = format });
        lvl.Append(new LevelText { Val = levelText });
        lvl.Append(new LevelJustification { Val = LevelJustificationValues.Left });
        lvl.Append(new PreviousParagraphProperties(
            new Indentation { Left = indent.ToString(), Hanging = "360" }
        ));
        // Bullet levels also get run properties that set the glyph's font.
        if (format == NumberFormatValues.Bullet)
        {
            // Bullets get a Symbol font for the glyph.
            lvl.Append(new NumberingSymbolRunProperties(new RunFonts { Ascii = "Symbol", HighAnsi = "Symbol", Hint = FontTypeHintValues.Default }));
        }
        return lvl;
    }

    /// <summary>
    /// Letter size is 12,240 x 15,840 twips (8.5 x 11 inches at 1,440 twips per inch), and each
    /// 1,080-twip margin is 0.75 inch.
    /// </summary>
    private static SectionProperties BuildSectionProperties()
    {
        return new SectionProperties(
            new PageSize { Width = 12_240, Height = 15_840 },  // Letter: 8.5x11in in twips
            new PageMargin
            {
                Top = 1080, Right = 1080, Bottom = 1080, Left = 1080,  // 0.75in margins
                Header = 720, Footer = 720, Gutter = 0
            }
        );
    }

    /// <summary>
    /// Holds the values every emitter needs: the main part, for adding relationships, image parts
    /// and numbering instances, and the two base numbering instance ids. It is set once in the
    /// constructor and never changed.
    /// </summary>
    private sealed class RenderContext
    {
        public MainDocumentPart MainPart { get; }
        public int OrderedId { get; }
        public int UnorderedId { get; }
        public RenderContext(MainDocumentPart mainPart, int orderedId, int unorderedId)
        {
            MainPart = mainPart;
            OrderedId = orderedId;
            UnorderedId = unorderedId;
        }
    }

    // ---- Block emitter ----

    /// <summary>
    /// Dispatches a Markdig block to the correct Word element emitter.
    /// </summary>
    /// <param name="parent">Parent OpenXML element to append to.</param>
    /// <param name="block">Markdig block node (heading, paragraph, list, code, table, etc.).</param>
    /// <param name="ctx">Shared render context (document part, numbering IDs).</param>
    private static void EmitBlock(OpenXmlElement parent, Block block, RenderContext ctx)
    {
        // Blocks that are not matched by a case and are not leaf blocks with lines, for example an
        // empty container, produce nothing. The fenced case comes before the CodeBlock case
        // because a FencedCodeBlock is also a CodeBlock, though both cases render the same way.
        switch (block)
        {
            case HeadingBlock h:
                EmitHeading(parent, h, ctx);
                break;
            case ParagraphBlock pBlock:
                EmitParagraph(parent, pBlock, ctx);
                break;
            case ListBlock list:
                EmitList(parent, list, ctx, depth: 0);
                break;
            case FencedCodeBlock fcb:
                EmitCodeBlock(parent, fcb.Lines.ToString());
                break;
            case CodeBlock cb:
                EmitCodeBlock(parent, cb.Lines.ToString());
                break;
            case QuoteBlock q:
                EmitQuote(parent, q, ctx);
                break;
            case ThematicBreakBlock:
                EmitThematicBreak(parent);
                break;
            case Markdig.Extensions.Tables.Table t:
                EmitTable(parent, t, ctx);
                break;
            default:
                // Unknown block: flatten to text.
                if (block is LeafBlock lb && lb.Lines.Count > 0)
                {
                    // The raw source lines go into a single unstyled run, so any Markdown syntax
                    // inside them shows as literal text.
                    var p = new Wml.Paragraph(new Wml.Run(new Wml.Text(lb.Lines.ToString())));
                    parent.Append(p);
                }
                break;
        }
    }

    private static void EmitHeading(OpenXmlElement parent, HeadingBlock h, RenderContext ctx)
    {
        var p = new Wml.Paragraph();
        // The Markdown heading level picks one of the six heading styles, and any value outside 1
        // to 6 is clamped to the nearest end.
        var styleId = $"Heading{Math.Clamp(h.Level, 1, 6)}";
        p.ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = styleId });

        if (h.Inline != null)
        {
            // Headings start with no bold or italic flags because the heading style already makes
            // the text bold.
            AppendInlines(p, h.Inline, ctx, inHeading: true, makeBold: false, makeItalic: false);
        }

        parent.Append(p);
    }

    /// <summary>
    /// A paragraph whose only visible content is one image becomes a centered image paragraph; any
    /// other paragraph becomes one Word paragraph holding its inline runs.
    /// </summary>
    private static void EmitParagraph(OpenXmlElement parent, ParagraphBlock pBlock, RenderContext ctx)
    {
        var container = pBlock.Inline;
        // If the paragraph is a single inline image, emit it as a full-width
        // centered paragraph instead of a run inside the body text flow.
        if (container != null && IsSingleImageParagraph(container, out var imgLink))
        {
            EmitStandaloneImage(parent, imgLink!, ctx);
            return;
        }

        var p = new Wml.Paragraph();
        if (pBlock.Inline != null)
        {
            AppendInlines(p, pBlock.Inline, ctx, inHeading: false, makeBold: false, makeItalic: false);
        }
        parent.Append(p);
    }

    /// <summary>
    /// Whitespace-only literals are dropped before counting, so "  ![a](b.png)  " counts as one
    /// child and qualifies. Text, a second image or a line break around the image makes the count
    /// more than one, and the image then stays inline.
    /// </summary>
    private static bool IsSingleImageParagraph(ContainerInline container, out LinkInline? imgLink)
    {
        imgLink = null;

        var children = container.Where(c => c is not LiteralInline lit || !string.IsNullOrWhiteSpace(lit.Content.ToString())).ToList();
        if (children.Count != 1)
        {
            return false;
        }

        if (children[0] is LinkInline link && link.IsImage)
        {
            imgLink = link;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each item is emitted at the same depth, and nested lists call this method again with depth +
    /// 1.
    /// </summary>
    private static void EmitList(OpenXmlElement parent, ListBlock list, RenderContext ctx, int depth)
    {
        // Every bulleted list points at one shared numbering instance. Each ordered list gets its
        // own instance of the ordered definition, restarting at the list's first number.
        var numId = list.IsOrdered ? AddOrderedInstance(ctx, depth, list.OrderedStart) : ctx.UnorderedId;

        foreach (var item in list.OfType<ListItemBlock>())
        {
            EmitListItem(parent, item, ctx, numId, depth);
        }
    }

    /// <summary>
    /// The new id is one more than the highest id present, so the first ordered list in a document
    /// gets 3, the next 4, and so on. A missing or non-numeric start, such as null, falls back to
    /// 1.
    /// </summary>
    private static int AddOrderedInstance(RenderContext ctx, int depth, string? orderedStart)
    {
        var numbering = ctx.MainPart.NumberingDefinitionsPart!.Numbering!;
        var numId = numbering.Elements<NumberingInstance>().Max(n => n.NumberID!.Value) + 1;
        // The instance shares abstract definition 0 with instance OrderedId; the override sets the
        // start of the list's own level, e.g. 3 for "3. three".
        var start = int.TryParse(orderedStart, out var first) ? first : 1;
        // The start override is set only on the level equal to this list's depth, because that is
        // the level its items use; a list beginning "3." at depth 0 counts 3, 4, 5 from there.
        numbering.Append(new NumberingInstance(
            new AbstractNumId { Val = 0 },
            new LevelOverride(new StartOverrideNumberingValue { Val = start }) { LevelIndex = depth }
        ) { NumberID = numId });
        return numId;
    }

    /// <summary>
    /// Only the item's first paragraph gets the number or bullet; each paragraph after it is
    /// indented to the same text position, (depth + 1) x 360 twips, which is 720 at depth 1 and
    /// matches that level's left indent. Child blocks that are neither paragraphs nor lists go
    /// through EmitBlock without that indentation.
    /// </summary>
    private static void EmitListItem(OpenXmlElement parent, ListItemBlock item, RenderContext ctx, int numId, int depth)
    {
        var first = true;
        foreach (var child in item)
        {
            if (child is ParagraphBlock para)
            {
                var p = new Wml.Paragraph();
                var pPr = new ParagraphProperties();

                // A nested list doesn't clear the flag, so if a sub-list comes before the item's
                // first paragraph, that paragraph still gets the marker.
                if (first)
                {
                    pPr.Append(new NumberingProperties(
                        new NumberingLevelReference { Val = depth },
                        new NumberingId { Val = numId }
                    ));
                }
                else
                {
                    pPr.Append(new Indentation { Left = ((depth + 1) * 360).ToString() });
                }

                p.ParagraphProperties = pPr;

                if (para.Inline != null)
                {
                    AppendInlines(p, para.Inline, ctx, inHeading: false, makeBold: false, makeItalic: false);
                }

                parent.Append(p);
                first = false;
            }
            else if (child is ListBlock subList)
            {
                // Nested list: increment depth.
                EmitList(parent, subList, ctx, depth + 1);
            }
            else
            {
                EmitBlock(parent, child, ctx);
                first = false;
            }
        }
    }

    /// <summary>
    /// Each source line becomes its own CodeBlock paragraph. Line endings are normalized and
    /// trailing newlines removed, so "a\r\nb\n" gives two paragraphs, "a" and "b"; empty code still
    /// gives one empty paragraph, because Split returns one empty string.
    /// </summary>
    private static void EmitCodeBlock(OpenXmlElement parent, string code)
    {
        // Normalize line endings and split into lines.
        var lines = code.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var p = new Wml.Paragraph();
            p.ParagraphProperties = new ParagraphProperties(
                new ParagraphStyleId { Val = "CodeBlock" }
            );

            // Preserve keeps leading spaces and runs of spaces, which carry the indentation of the
            // code.
            var run = new Wml.Run(new Wml.Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
            p.Append(run);

            parent.Append(p);
        }
    }

    /// <summary>
    /// Each direct paragraph of the quote gets its own indented, left-bordered paragraph; other
    /// child blocks, nested quotes included, go back through EmitBlock and keep their own
    /// formatting, without the border.
    /// </summary>
    private static void EmitQuote(OpenXmlElement parent, QuoteBlock q, RenderContext ctx)
    {
        foreach (var block in q)
        {
            if (block is ParagraphBlock para)
            {
                // Emit quote blocks as indented paragraphs with a left border.
                var p = new Wml.Paragraph();
                p.ParagraphProperties = new ParagraphProperties(
                    new Indentation { Left = "360" },
                    new ParagraphBorders
                    {
                        LeftBorder = new LeftBorder { Val = BorderValues.Single, Color = "CCCCCC", Size = 12, Space = 8 }
                    }
                );

                if (para.Inline != null)
                {
                    AppendInlines(p, para.Inline, ctx, inHeading: false, makeBold: false, makeItalic: false);
                }

                parent.Append(p);
            }
            else
            {
                EmitBlock(parent, block, ctx);
            }
        }
    }

    /// <summary>
    /// A horizontal rule is drawn as an empty paragraph with a 0.75-pt (size 6) bottom border.
    /// </summary>
    private static void EmitThematicBreak(OpenXmlElement parent)
    {
        var p = new Wml.Paragraph();
        p.ParagraphProperties = new ParagraphProperties(
            new ParagraphBorders
            {
                BottomBorder = new BottomBorder { Val = BorderValues.Single, Color = "999999", Size = 6, Space = 1 }
            }
        );
        parent.Append(p);
    }

    /// <summary>
    /// Builds a full-width bordered table with one Word row per Markdown row and one cell per
    /// Markdown cell. Header rows are marked to repeat at the top of each page, and their text is
    /// centered and bold.
    /// </summary>
    private static void EmitTable(OpenXmlElement parent, Markdig.Extensions.Tables.Table table, RenderContext ctx)
    {
        var wordTable = new Wml.Table();

        var tblPr = new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },  // 100% in fiftieths of %
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" }
            )
        );
        wordTable.Append(tblPr);

        foreach (var row in table.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            var wordRow = new Wml.TableRow();

            if (row.IsHeader)
            {
                wordRow.Append(new TableRowProperties(
                    new TableHeader()
                ));
            }

            foreach (var cell in row.OfType<Markdig.Extensions.Tables.TableCell>())
            {
                // Auto cell widths let Word size the columns from their content within the full
                // table width.
                var wordCell = new Wml.TableCell(
                    new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto })
                );

                var hadCellContent = false;
                foreach (var block in cell)
                {
                    // Only paragraph blocks inside a cell are rendered; other blocks in a cell are
                    // skipped.
                    if (block is ParagraphBlock para)
                    {
                        var p = new Wml.Paragraph();
                        if (row.IsHeader)
                        {
                            p.ParagraphProperties = new ParagraphProperties(
                                new Justification { Val = JustificationValues.Center }
                            );
                        }
                        if (para.Inline != null)
                        {
                            AppendInlines(p, para.Inline, ctx, inHeading: false, makeBold: row.IsHeader, makeItalic: false);
                        }
                        wordCell.Append(p);
                        hadCellContent = true;
                    }
                }

                // A cell left without a paragraph still gets an empty one, because Word needs
                // every table cell to contain at least one paragraph.
                if (!hadCellContent)
                {
                    wordCell.Append(new Wml.Paragraph());
                }

                wordRow.Append(wordCell);
            }

            wordTable.Append(wordRow);
        }

        // Add an empty paragraph after the table so the body doesn't end
        // with a table, which Word dislikes.
        parent.Append(wordTable);
        // The table has already been appended before this paragraph, so the paragraph always comes
        // right after it.
        parent.Append(new Wml.Paragraph());
    }

    // ---- Inline renderer ----

    private static void AppendInlines(Paragraph p, ContainerInline container, RenderContext ctx, bool inHeading = false, bool makeBold = false, bool makeItalic = false)
    {
        // Appends one run, or a hyperlink, per inline to the same paragraph, with the makeBold and
        // makeItalic flags carried down through nested containers so inner text keeps the emphasis
        // of every enclosing span.
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline lit:
                    AppendTextRun(p, lit.Content.ToString(), makeBold, makeItalic);
                    break;

                case EmphasisInline em:
                {
                    // A delimiter count of 2 (**x**) turns on bold and 1 (*x*) turns on italic;
                    // flags from outer spans are kept, so italic text inside bold gets both.
                    var bold = makeBold || em.DelimiterCount >= 2;
                    var italic = makeItalic || em.DelimiterCount == 1;
                    AppendInlines(p, em, ctx, inHeading, bold, italic);
                    break;
                }

                case CodeInline code:
                    // Code spans ignore the surrounding emphasis flags, because the run carries
                    // only the InlineCode style.
                    AppendInlineCodeRun(p, code.Content);
                    break;

                // Images inside running text are added inline at their computed size; a paragraph
                // holding only an image has already been taken by EmitParagraph.
                case LinkInline link:
                    if (link.IsImage)
                    {
                        AppendInlineImage(p, link, ctx);
                    }
                    else
                    {
                        AppendHyperlink(p, link, ctx, makeBold, makeItalic);
                    }
                    break;

                case LineBreakInline br:
                    var run = new Wml.Run();
                    // A hard break becomes a Word line break in the same paragraph, while a soft
                    // break becomes a preserved space, so wrapped source lines join into one line
                    // of text.
                    if (br.IsHard)
                    {
                        run.Append(new Wml.Break());
                    }
                    else
                    {
                        run.Append(new Wml.Text(" ") { Space = SpaceProcessingModeValues.Preserve });
                    }
                    p.Append(run);
                    break;

                case AutolinkInline al:
                    // An e-mail autolink holds the bare address; its target gets the mail scheme.
                    AppendHyperlinkSimple(p, al.IsEmail ? "mailto:" + al.Url : al.Url, al.Url, ctx);
                    break;

                case HtmlInline html:
                    // Inline HTML tags are rare; just emit the text.
                    AppendTextRun(p, html.Tag, makeBold, makeItalic);
                    break;

                default:
                    // For any container inline we don't handle (footnote refs,
                    // etc.), recursively walk children so we still get text.
                    if (inline is ContainerInline c)
                    {
                        AppendInlines(p, c, ctx, inHeading, makeBold, makeItalic);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Empty text produces no run at all, and run properties are added only when bold or italic is
    /// needed, so plain text gets a bare run.
    /// </summary>
    private static void AppendTextRun(Paragraph p, string text, bool bold = false, bool italic = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var run = new Wml.Run();

        if (bold || italic)
        {
            var rProps = new RunProperties();
            if (bold)
            {
                rProps.Append(new Bold());
            }
            if (italic)
            {
                rProps.Append(new Italic());
            }
            run.Append(rProps);
        }

        run.Append(new Wml.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        p.Append(run);
    }

    /// <summary>
    /// The character style supplies the monospace font and the gray shading; the text is preserved
    /// exactly, spaces included.
    /// </summary>
    private static void AppendInlineCodeRun(Paragraph p, string code)
    {
        var run = new Wml.Run();
        run.Append(new RunProperties(
            new RunStyle { Val = "InlineCode" }
        ));
        run.Append(new Wml.Text(code) { Space = SpaceProcessingModeValues.Preserve });
        p.Append(run);
    }

    /// <summary>
    /// The label is the text of the link's first child only when that child is a plain literal;
    /// "[**bold**](u)" starts with an emphasis node, so its label falls back to the URL, and text
    /// after the first child is not shown.
    /// </summary>
    private static void AppendHyperlink(Paragraph p, LinkInline link, RenderContext ctx, bool bold, bool italic)
    {
        var url = link.Url ?? "";
        var label = (link.FirstChild as LiteralInline)?.Content.ToString() ?? url;

        // Add an external hyperlink relationship so it works when opened.
        var rel = ctx.MainPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), isExternal: true);

        // The hyperlink element points to the external relationship through its id, and History
        // set to true marks the link for Word's visited-link tracking.
        var hyperlink = new Wml.Hyperlink() { History = OnOffValue.FromBoolean(true), Id = rel.Id };

        var run = new Wml.Run();
        var rProps = new RunProperties(new RunStyle { Val = "Hyperlink" });
        if (bold)
        {
            rProps.Append(new Bold());
        }
        if (italic)
        {
            rProps.Append(new Italic());
        }
        run.Append(rProps);
        run.Append(new Wml.Text(label) { Space = SpaceProcessingModeValues.Preserve });

        hyperlink.Append(run);
        p.Append(hyperlink);
    }

    /// <summary>
    /// Used for autolinks, where the shown label is the bare address and the target may carry a
    /// mailto prefix; it takes no bold or italic flags.
    /// </summary>
    private static void AppendHyperlinkSimple(Paragraph p, string url, string label, RenderContext ctx)
    {
        var rel = ctx.MainPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), isExternal: true);

        var hyperlink = new Wml.Hyperlink() { History = OnOffValue.FromBoolean(true), Id = rel.Id };
        var run = new Wml.Run();
        run.Append(new RunProperties(new RunStyle { Val = "Hyperlink" }));
        run.Append(new Wml.Text(label) { Space = SpaceProcessingModeValues.Preserve });
        hyperlink.Append(run);
        p.Append(hyperlink);
    }

    // ---- Image handling ----

    // Images in Markdown are rendered as a full-width paragraph at the
    // document body level so that the image vector doesn't get embedded
    // inside a text paragraph (which Word renders as a tiny inline image).
    private static void EmitStandaloneImage(OpenXmlElement parent, LinkInline imgLink, RenderContext ctx)
    {
        var p = new Wml.Paragraph();
        p.ParagraphProperties = new ParagraphProperties(
            new Justification { Val = JustificationValues.Center }
        );

        AppendInlineImage(p, imgLink, ctx);
        parent.Append(p);
    }

    private static void AppendInlineImage(Paragraph p, LinkInline imgLink, RenderContext ctx)
    {
        var url = imgLink.Url ?? "";
        // When the path can't be resolved or no such file exists, the image becomes bracketed
        // text: "![chart](x.png)" gives "[chart]", and an image with no literal alt text gives
        // "[[image]]".
        if (!TryResolveLocalImagePath(url, out var localPath) || !File.Exists(localPath))
        {
            var label = (imgLink.FirstChild as LiteralInline)?.Content.ToString() ?? "[image]";
            AppendTextRun(p, $"[{label}]");
            return;
        }

        // Use the original image format for Word; Word renders PNG/JPEG/GIF/BMP well.
        var ext = Path.GetExtension(localPath).ToLowerInvariant();
        // Only .png, .gif and .bmp are matched by extension; every other extension, .jpg and .jpeg
        // included, is stored as a JPEG part.
        PartTypeInfo partType = ext switch
        {
            ".png" => ImagePartType.Png,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            _ => ImagePartType.Jpeg  // default to JPEG for unknown/jpg
        };

        // The part is added before its data is fed, and the relationship id read from it
        // afterwards is what the drawing's blip embeds to point at the stored bytes.
        var imagePart = ctx.MainPart.AddImagePart(partType);
        using (var fs = File.OpenRead(localPath))
        {
            imagePart.FeedData(fs);
        }

        var relId = ctx.MainPart.GetIdOfPart(imagePart);

        // Capture natural pixel dimensions at 96 DPI for Word's EMU scaling.
        var (pxWidth, pxHeight) = ReadImageDimensions(localPath);
        // The pixel size is read from the file header, then scaled to EMUs with the width capped
        // at 6 inches.
        var (cx, cy) = ComputeDisplayEmu(pxWidth, pxHeight);

        // Use alt text from the markdown title or image alt text.
        var alt = (imgLink.FirstChild as LiteralInline)?.Content.ToString() ?? "Image";

        var drawing = BuildInlineImageDrawing(relId, cx, cy, alt);
        var run = new Wml.Run(drawing);
        p.Append(run);
    }

    private static bool TryResolveLocalImagePath(string url, out string localPath)
    {
        localPath = "";

        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && abs.IsFile)
        {
            localPath = abs.LocalPath;
            return true;
        }

        // Rooted local path.
        if (Path.IsPathRooted(url))
        {
            localPath = url;
            return true;
        }

        // Relative paths are not resolved.
        return false;
    }

    // Scale to fit within MaxImageWidthEmu while preserving aspect ratio.
    // If the image is smaller than the cap, use its natural size.
    // Default when dimensions are unknown: 3 inches wide, 2 inches tall.
    private static (long cx, long cy) ComputeDisplayEmu(int pxWidth, int pxHeight)
    {
        // Width or height at zero or below, for example a BMP header with zero width, uses a 3 x 2
        // inch box instead of the pixel-based size.
        if (pxWidth <= 0 || pxHeight <= 0)
        {
            return (EmuPerInch * 3 /* 3 in wide */, EmuPerInch * 2 /* 2 in tall */);
        }

        // Each pixel is 9,525 EMU: a 400 x 300 image becomes 3,810,000 x 2,857,500 EMU, about 4.17
        // x 3.13 inches, which is below the cap and is kept.
        var cx = (long)pxWidth * EmuPerPixel96;
        var cy = (long)pxHeight * EmuPerPixel96;

        // An 800 x 600 image gives 7,620,000 EMU wide, over the 5,486,400 cap; the scale is 0.72,
        // so the width becomes 6 inches and the height 5,715,000 x 0.72 = 4,114,800 EMU (4.5 in).
        // The 1200 x 800 fallback of the size probe scales by 0.48 to 6 x 4 inches.
        if (cx > MaxImageWidthEmu)
        {
            var scale = (double)MaxImageWidthEmu / cx;
            cx = MaxImageWidthEmu;
            cy = (long)(cy * scale);
        }

        return (cx, cy);
    }

    /// <summary>
    /// Builds an inline picture whose size in the Extent matches the shape's transform extents, so
    /// the embedded image is drawn at exactly cx by cy and the aspect lock keeps resizing in Word
    /// proportional.
    /// </summary>
    private static OpenXmlElement BuildInlineImageDrawing(string imageRelId, long cx, long cy, string alt)
    {
        // The drawing id comes from a new Guid's hash code and the picture id is that value plus
        // one; the alt text is stored as the drawing's description and as the picture's name.
        var docPropsId = (uint)Math.Abs(Guid.NewGuid().GetHashCode());
        var blipId = docPropsId + 1;

        return new Wml.Drawing(new Drawing.Wordprocessing.Inline(
            new Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
            new Drawing.Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
            new Drawing.Wordprocessing.DocProperties { Id = docPropsId, Name = $"Picture {docPropsId}", Description = alt },
            new Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(new Drawing.GraphicFrameLocks { NoChangeAspect = true }),
            new Drawing.Graphic(
                new Drawing.GraphicData(
                    new Pic.Picture(
                        new Pic.NonVisualPictureProperties(
                            new Pic.NonVisualDrawingProperties { Id = blipId, Name = alt },
                            new Pic.NonVisualPictureDrawingProperties()
                        ),
                        new Pic.BlipFill(
                            new Drawing.Blip { Embed = imageRelId, CompressionState = Drawing.BlipCompressionValues.Print },
                            new Drawing.Stretch(new Drawing.FillRectangle())
                        ),
                        new Pic.ShapeProperties(
                            new Drawing.Transform2D(
                                new Drawing.Offset { X = 0L, Y = 0L },
                                new Drawing.Extents { Cx = cx, Cy = cy }
                            ),
                            new Drawing.PresetGeometry(new Drawing.AdjustValueList()) { Preset = Drawing.ShapeTypeValues.Rectangle }
                        )
                    )
                )
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
            )
        )
        {
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U,
        });
    }

    // Lightweight PNG / JPEG / GIF / BMP pixel-size probe. Does not decode the image body.
    // Returns (width, height) in pixels, or a 1200x800 fallback if unknown.
    private static (int width, int height) ReadImageDimensions(string path)
    {
        // Reads the first two bytes to tell the format apart and hands JPEG and PNG streams,
        // positioned just after those bytes, to their own readers. Any exception, or a header that
        // matches no format, ends in the 1200 x 800 fallback.
        try
        {
            using var fs = File.OpenRead(path);
            var magic = new byte[2];
            if (fs.Read(magic, 0, 2) != 2)
            {
                return (1200, 800);
            }

            if (magic[0] == 0xFF && magic[1] == 0xD8)
            {
                // JPEG: walk markers until a SOF marker, which carries dims.
                return ReadJpegDimensions(fs);
            }

            // Only 0x89 'P' is tested for PNG. Other files fall through to the default size.
            if (magic[0] == 0x89 && magic[1] == 0x50)
            {
                // PNG: width at bytes 16-19, height at 20-23 of the file.
                return ReadPngDimensions(fs);
            }

            // The shared buffer takes the bytes after the first two, so for GIF header[4..7] are
            // file bytes 6 to 9, and for BMP header[16] and header[20] are file bytes 18 and 22.
            var header = new byte[24];
            // The Read call runs only when the magic test before it passes, so a file that isn't a
            // GIF doesn't consume bytes that the BMP check needs next.
            if (magic[0] == 'G' && magic[1] == 'I' && fs.Read(header, 0, 8) == 8)
            {
                // GIF: width at bytes 6-7, height at 8-9, little-endian.
                return (header[4] | header[5] << 8, header[6] | header[7] << 8);
            }

            if (magic[0] == 'B' && magic[1] == 'M' && fs.Read(header, 0, 24) == 24)
            {
                // BMP: width at bytes 18-21, height at 22-25, little-endian; a negative height
                // means the rows are stored top-down.
                return (BitConverter.ToInt32(header, 16), Math.Abs(BitConverter.ToInt32(header, 20)));
            }
        }
        catch
        {
            // Fall through to default when the file is not a valid image.
        }

        return (1200, 800);
    }

    /// <summary>
    /// Walks the JPEG marker segments from just after SOI and returns the width and height from the
    /// first start-of-frame segment; end of stream, a short read or no frame segment gives 1200 x
    /// 800.
    /// </summary>
    private static (int width, int height) ReadJpegDimensions(Stream fs)
    {
        var frameHeader = new byte[4];
        var len = new byte[2];
        while (fs.Position < fs.Length - 1)
        {
            // Sync to next 0xFF marker byte.
            int b;
            // Each byte up to the next 0xFF is skipped; -1 means the end of the stream was
            // reached.
            while ((b = fs.ReadByte()) != 0xFF && b != -1)
            {
            }

            if (b == -1)
            {
                break;
            }

            // Skip any 0xFF fill bytes.
            do
            {
                b = fs.ReadByte();
            } while (b == 0xFF);

            if (b == -1)
            {
                break;
            }

            var markerId = b;
            // Markers C0 to CF are start-of-frame except C4, C8 and CC, which are excluded and
            // skipped like any other segment.
            var isSofCore = markerId is >= 0xC0 and <= 0xCF &&
                    markerId != 0xC4 && markerId != 0xC8 && markerId != 0xCC;

            // Restart markers, SOI and EOI carry no length field, so the walk goes on to the next
            // marker without reading one.
            if (markerId >= 0xD0 && markerId <= 0xD9)
            {
                // Either RST, SOI, or EOI: no payload. Keep walking.
                continue;
            }

            if (fs.Read(len, 0, 2) != 2)
            {
                break;
            }

            // The segment length is big-endian and counts its own two bytes, which is why the seek
            // below moves segLen - 2 to reach the next marker.
            var segLen = (len[0] << 8) | len[1];

            if (isSofCore)
            {
                // SOF0-SOF15: precision(1) + height(2) + width(2).
                if (fs.Read(frameHeader, 0, 1) != 1 || fs.Read(frameHeader, 0, 4) != 4)
                {
                    // The first single-byte read takes the sample precision, which the next read
                    // then overwrites with height and width, each two bytes in big-endian order.
                    break;
                }

                var h = (frameHeader[0] << 8) | frameHeader[1];
                var w = (frameHeader[2] << 8) | frameHeader[3];
                return (w, h);
            }

            // Other segments are skipped whole, leaving the stream just before the next marker.
            fs.Seek(segLen - 2, SeekOrigin.Current);
        }

        return (1200, 800);
    }

    /// <summary>
    /// Expects the stream just after the two signature bytes already read: it skips the rest of the
    /// signature, reads the IHDR chunk's length and type without checking them, then reads its
    /// big-endian width and height.
    /// </summary>
    private static (int width, int height) ReadPngDimensions(Stream fs)
    {
        // Move past the rest of "\x89PNG\r\n\x1A\n", then read the 4-byte chunk length + "IHDR".
        fs.Seek(6, SeekOrigin.Current);

        var tag = new byte[8];
        if (fs.Read(tag, 0, 8) != 8)
        {
            return (1200, 800);
        }

        // Width and height follow the chunk type.
        if (fs.Read(tag, 0, 8) != 8)
        {
            return (1200, 800);
        }

        // Both values are assembled from four big-endian bytes; a width whose top bit is set comes
        // out negative, which ComputeDisplayEmu maps to its 3 x 2 inch default.
        var w = (tag[0] << 24) | (tag[1] << 16) | (tag[2] << 8) | tag[3];
        var h = (tag[4] << 24) | (tag[5] << 16) | (tag[6] << 8) | tag[7];

        return (w, h);
    }
}
