/*
 * Renders a titled card that holds an empty canvas of caller-chosen height. The card shows Title
 * above a fixed-height box and gives the canvas the id in CanvasId, so any chart has to be drawn
 * into that canvas by code that finds it by id.
 */
namespace EtwMonitor.Desktop.Components.Shared.Fleet
{
    public class _ChartCard : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::MudBlazor.MudPaper>(0);
            // The card's minimum height is Height plus 60 pixels, which leaves room for the title
            // and padding above the chart box; with the default Height of 180 the card is at least
            // 240px tall and the box below the title is 180px.
            __builder.AddComponentParameter(1, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)$"background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1.25rem; min-height: {Height + 60}px;"));
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<global::MudBlazor.MudText>(3);
                __builder2.AddComponentParameter(4, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.subtitle2));
                __builder2.AddComponentParameter(5, "Style", (object)"font-weight: 700; color: var(--mud-palette-text-primary); margin-bottom: 0.75rem;");
                __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(7, Title);
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(8, "\n    ");
                __builder2.OpenElement(9, "div");
                __builder2.AddAttribute(10, "style", (string)$"position: relative; height: {Height}px;");
                // The canvas stretches to 100% of the relatively positioned box, so its displayed
                // size follows Height and not any size of its own.
                __builder2.OpenElement(11, "canvas");
                __builder2.AddAttribute(12, "id", CanvasId);
                __builder2.AddAttribute(13, "style", "width: 100%; height: 100%;");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }

        #nullable disable
        [Microsoft.AspNetCore.Components.Parameter]
        [Microsoft.AspNetCore.Components.EditorRequired]
        public string Title { get; set; } = "";

        /// <summary>
        /// Becomes the HTML id of the canvas, so it should be unique on the page; if two cards
        /// share an id, a lookup by id finds only one of them.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter]
        [Microsoft.AspNetCore.Components.EditorRequired]
        public string CanvasId { get; set; } = "";

        [Microsoft.AspNetCore.Components.Parameter]
        public int Height { get; set; } = 180;
    }
}
