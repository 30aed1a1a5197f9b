/*
 * Renders a small statistic card with an uppercase label and an icon on one row, a large value
 * below them and an optional smaller note, all tinted by one accent color. The same Color drives
 * the corner decoration, the icon and the value text, so changing it restyles the whole card at
 * once. Value is plain text, so any number formatting is up to the caller.
 */
namespace EtwMonitor.Desktop.Components.Shared.Fleet
{
    public class _FleetStatCard : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::MudBlazor.MudPaper>(0);
            // position: relative anchors the absolutely placed corner decoration to this card, and
            // overflow: hidden clips that decoration to the card's rounded 12px corners.
            __builder.AddComponentParameter(1, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1.25rem; position: relative; overflow: hidden;"));
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(3, "div");
                // A 60px square sits in the top-right corner. Its radius of 0 12px 0 100% matches
                // the card's top-right rounding and curves the bottom-left edge into a quarter
                // circle, and at 0.08 opacity it only faintly tints the corner in the accent
                // color.
                __builder2.AddAttribute(4, "style", (string)$"position: absolute; top: 0; right: 0; width: 60px; height: 60px; border-radius: 0 12px 0 100%; background: {Color}; opacity: 0.08;");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(5, "\n    ");
                __builder2.OpenElement(6, "div");
                // space-between pushes the label to the left edge and the icon to the right edge
                // of the header row.
                __builder2.AddAttribute(7, "style", "display: flex; align-items: flex-start; justify-content: space-between; margin-bottom: 0.5rem;");
                __builder2.OpenComponent<global::MudBlazor.MudText>(8);
                __builder2.AddComponentParameter(9, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("color: #9CA3AF; font-size: 0.75rem; font-weight: 700; text-transform: uppercase; letter-spacing: 0.08em;"));
                __builder2.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(11, Label);
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(12, "\n        ");
                __builder2.OpenComponent<global::MudBlazor.MudIcon>(13);
                __builder2.AddComponentParameter(14, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Icon));
                __builder2.AddComponentParameter(15, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("color: " + Color + "; opacity: 0.6; font-size: 18px;"));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(16, "\n    ");
                __builder2.OpenComponent<global::MudBlazor.MudText>(17);
                // The value is the largest text on the card, and line-height 1 keeps its tall font
                // from adding extra space above the note below it.
                __builder2.AddComponentParameter(18, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)$"font-size: 1.8rem; font-weight: 800; color: {Color}; line-height: 1; margin-bottom: 0.25rem;"));
                __builder2.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(20, Value);
                }
                ));
                __builder2.CloseComponent();
                // The note is added only for a non-null, non-empty Sub, so a card without one ends
                // right after the value.
                if (!string.IsNullOrEmpty(Sub))
                {
                    __builder2.OpenComponent<global::MudBlazor.MudText>(21);
                    __builder2.AddComponentParameter(22, "Style", (object)"color: #6B7280; font-size: 0.78rem;");
                    __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.AddContent(24, Sub);
                    }
                    ));
                    __builder2.CloseComponent();
                }
            }
            ));
            __builder.CloseComponent();
        }

        #nullable disable
        /// <summary>
        /// EditorRequired only makes tooling warn when Label or Value is left out; nothing enforces
        /// it at run time, and a missing one renders as empty text.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter]
        [Microsoft.AspNetCore.Components.EditorRequired]
        public string Label { get; set; } = "";

        [Microsoft.AspNetCore.Components.Parameter]
        [Microsoft.AspNetCore.Components.EditorRequired]
        public string Value { get; set; } = "";

        [Microsoft.AspNetCore.Components.Parameter]
        public string Sub { get; set; } = "";

        [Microsoft.AspNetCore.Components.Parameter]
        public string Icon { get; set; } = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2z\"/>";

        [Microsoft.AspNetCore.Components.Parameter]
        public string Color { get; set; } = "#00B4DB";
    }
}
