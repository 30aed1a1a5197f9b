/*
 * Renders a centered MudBlazor paper card for one retention tier, with the name, price and
 * description stacked as text and the day count in a small chip. All values come from component
 * parameters, and Color tints the border, the name and the chip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace EtwMonitor.Desktop.Components.Shared.Fleet;

public class _RetentionTierCard : ComponentBase
{
    [Parameter] public int Days { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public string Price { get; set; } = "";
    [Parameter] public string Description { get; set; } = "";
    [Parameter] public string Color { get; set; } = "#9CA3AF";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        // Appending "33" to Color forms an eight-digit #RRGGBBAA colour, so Color must be
        // six-digit hex; the default "#9CA3AF" gives the border "#9CA3AF33".
        builder.AddComponentParameter(1, "Style", $"background: rgba(0,0,0,0.2); border: 1px solid {Color}33; border-radius: 10px; padding: 1.25rem; text-align: center;");
        // Sequence numbers are fixed literals so Blazor's diff can match each frame across
        // renders.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudText>(3);
            card.AddComponentParameter(4, "Style", $"font-weight: 800; font-size: 1rem; color: {Color}; margin-bottom: 0.25rem;");
            card.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, Name)));
            card.CloseComponent();
            card.AddMarkupContent(7, "\n    ");

            card.OpenComponent<MudText>(8);
            card.AddComponentParameter(9, "Style", "font-size: 1.4rem; font-weight: 800; color: var(--mud-palette-text-primary); margin-bottom: 0.25rem;");
            card.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, Price)));
            card.CloseComponent();
            card.AddMarkupContent(12, "\n    ");

            card.OpenComponent<MudText>(13);
            card.AddComponentParameter(14, "Style", "color: #9CA3AF; font-size: 0.82rem; margin-bottom: 0.5rem;");
            card.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, Description)));
            card.CloseComponent();
            card.AddMarkupContent(17, "\n    ");

            card.OpenComponent<MudChip<string>>(18);
            card.AddComponentParameter(19, "Size", Size.Small);
            // The same alpha suffix rule applies here, with "22" giving a fainter background
            // behind text in full Color.
            card.AddComponentParameter(20, "Style", $"background: {Color}22; color: {Color}; font-size: 0.72rem; font-weight: 700;");
            card.AddAttribute(21, "ChildContent", (RenderFragment)(chip =>
            {
                // Days and the " days" markup render as adjacent text, so Days = 30 shows "30
                // days"; zero or negative values appear unchanged.
                chip.AddContent(22, Days);
                chip.AddMarkupContent(23, " days\n    ");
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
