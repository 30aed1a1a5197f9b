/*
 * Shows a centred placeholder made of a faded icon, a title and an optional subtitle, for views
 * that have nothing to list. All four values are parameters with defaults, so the component
 * renders even when none of them is set.
 */
namespace EtwMonitor.Desktop.Components.Shared.Fleet
{
    public class _EmptyState : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "style", "display: flex; flex-direction: column; align-items: center; justify-content: center; padding: 3rem 2rem; text-align: center;");
            __builder.OpenComponent<global::MudBlazor.MudIcon>(2);
            __builder.AddComponentParameter(3, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Icon));
            // Color is pasted straight into the inline style, so it must be a valid CSS color
            // value; the icon is drawn in that color at half opacity.
            __builder.AddComponentParameter(4, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("font-size: 48px; color: " + Color + "; opacity: 0.5; margin-bottom: 1rem;"));
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\n    ");
            __builder.OpenComponent<global::MudBlazor.MudText>(6);
            __builder.AddComponentParameter(7, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.subtitle1));
            __builder.AddComponentParameter(8, "Style", (object)"font-weight: 600; color: #6B7280; margin-bottom: 0.35rem;");
            __builder.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(10, Title);
            }
            ));
            __builder.CloseComponent();
            // The subtitle element is emitted only when Subtitle is neither null nor empty, so the
            // default empty string leaves just the icon and the title.
            if (!string.IsNullOrEmpty(Subtitle))
            {
                __builder.OpenComponent<global::MudBlazor.MudText>(11);
                __builder.AddComponentParameter(12, "Style", (object)"color: #4A5568; font-size: 0.85rem;");
                __builder.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.AddContent(14, Subtitle);
                }
                ));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        #nullable disable
        /// <summary>
        /// The default icon is raw SVG path markup handed to MudIcon, not a file or an icon name; a
        /// caller replacing it must pass markup in the same form.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter]
        public string Icon { get; set; } = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H4.99c-1.11 0-1.98.89-1.98 2L3 19c0 1.1.88 2 1.99 2H19c1.1 0 2-.9 2-2V5c0-1.11-.9-2-2-2zm0 12h-4c0 1.66-1.35 3-3 3s-3-1.34-3-3H4.99V5H19v10z\"/>";

        [Microsoft.AspNetCore.Components.Parameter]
        public string Color { get; set; } = "#6B7280";

        [Microsoft.AspNetCore.Components.Parameter]
        public string Title { get; set; } = "Nothing here yet";

        /// <summary>
        /// Empty by default, which leaves out the second line of text entirely.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter]
        public string Subtitle { get; set; } = "";
    }
}
