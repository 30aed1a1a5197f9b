/*
 * Renders one flex row with a coloured dot and label on the left and a count on the right, and a
 * faint bottom border between rows. Color drives the dot, its glow and the count text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace EtwMonitor.Desktop.Components.Shared.Fleet;

public class _StatusRow : ComponentBase
{
    [Parameter] public int Count { get; set; }
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Color { get; set; } = "#9CA3AF";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; align-items: center; justify-content: space-between; padding: 0.5rem 0; border-bottom: 1px solid rgba(255,255,255,0.04);");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display: flex; align-items: center; gap: 8px;");
        builder.OpenElement(4, "span");
        // "{Color}55" forms an #RRGGBBAA glow, so Color must be six-digit hex; the empty span
        // takes its 8px size only because it is inline-block.
        builder.AddAttribute(5, "style", $"width: 8px; height: 8px; border-radius: 50%; background: {Color}; display: inline-block; box-shadow: 0 0 6px {Color}55;");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Style", "color: #9CA3AF; font-size: 0.85rem;");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, Label)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");

        builder.OpenComponent<MudText>(12);
        builder.AddComponentParameter(13, "Style", $"font-weight: 700; color: {Color}; font-size: 1rem;");
        // Count renders as plain text, so zero shows "0" and the row still appears.
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, Count)));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
