/*
 * Sets up the app's routing shell. Root and Routes each place a Blazor Router that looks up
 * routable components in the assembly containing MauiProgram. A matched page is rendered inside
 * MainLayout, and focus then moves to the page's h1. An unmatched address gets a "Not found" title
 * and a MudBlazor error alert with a button back to "/". The two classes build identical trees
 * with identical sequence numbers, so an edit made to only one makes them differ. _Imports adds
 * nothing to either tree.
 */
namespace EtwMonitor.Desktop.Components
{
  /// <summary>
  /// Top-level routing component whose whole output is the Router built in BuildRenderTree; it
  /// takes no parameters and keeps no state between renders.
  /// </summary>
  public class Root : Microsoft.AspNetCore.Components.ComponentBase
  {
    /// <summary>
    /// Emits the tree as nested Open/Close pairs, with each component's parameters added right
    /// after it opens. The integers are sequence numbers that run 0 to 39 here. Blazor's diff
    /// matches frames across renders by these numbers, so each one must stay fixed at its position.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
      // Opened here and closed by the final CloseComponent, so everything between them is a
      // parameter of the Router; an unbalanced Open or Close anywhere inside would corrupt the
      // tree.
      __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
      // The Router matches the current address only against components with route templates in
      // this one assembly, the one holding MauiProgram.
      __builder.AddComponentParameter(1, "AppAssembly", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(global::EtwMonitor.Desktop.MauiProgram).Assembly));
      // Found is a fragment that takes a parameter: the Router calls it with the RouteData of the
      // match, and both RouteView and FocusOnNavigate below read that same routeData value.
      __builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => ((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(3);
        __builder2.AddComponentParameter(4, "RouteData", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
        // A matched page that declares no layout of its own is wrapped in MainLayout, so the 404
        // branch and normal pages share the same frame.
        __builder2.AddComponentParameter(5, "DefaultLayout", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::EtwMonitor.Desktop.Components.Layout.MainLayout)));
        __builder2.CloseComponent();
        // A whitespace-only text node between the two siblings; it has no visual effect but takes
        // sequence number 6 in the diff.
        __builder2.AddMarkupContent(6, "\n        ");
        // After each navigation that lands on a match, this component moves keyboard focus to an
        // element chosen by a CSS selector, here the first h1 on the new page.
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(7);
        __builder2.AddComponentParameter(8, "RouteData", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
        // The value is a CSS selector, so a page using a different heading tag would need this
        // string changed for focus to land on it.
        __builder2.AddComponentParameter(9, "Selector", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("h1"));
        __builder2.CloseComponent();
      })));
      // Rendered instead of Found when no route template matches the address; it is a plain
      // fragment because there is no RouteData to pass.
      __builder.AddAttribute(10, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        // Sets the document title to "Not found" while this branch is shown.
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(11);
        __builder2.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
          __builder3.AddContent(13, "Not found");
        }
        ));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(14, "\n        ");
        // No RouteView runs in this branch, so DefaultLayout does not apply; LayoutView wraps the
        // 404 content in MainLayout explicitly.
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(15);
        __builder2.AddComponentParameter(16, "Layout", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::EtwMonitor.Desktop.Components.Layout.MainLayout)));
        __builder2.AddAttribute(17, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
          // "mt-4" is a spacing utility class passed through MudContainer's Class parameter to add
          // top margin above the alert.
          __builder3.OpenComponent<global::MudBlazor.MudContainer>(18);
          __builder3.AddComponentParameter(19, "Class", (System.Object)"mt-4");
          __builder3.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
            __builder4.OpenComponent<global::MudBlazor.MudAlert>(21);
            // Severity.Error gives the alert MudBlazor's error styling; the alert's content is two
            // text blocks followed by a button.
            __builder4.AddComponentParameter(22, "Severity", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(global::MudBlazor.Severity.Error));
            __builder4.AddAttribute(23, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
              __builder5.OpenComponent<global::MudBlazor.MudText>(24);
              // Typo.h5 renders this text as an h5 heading. Because the selector above targets h1,
              // only the matched branch moves focus, and this heading does not take it.
              __builder5.AddComponentParameter(25, "Typo", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h5));
              __builder5.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                __builder6.AddContent(27, "404 - Page Not Found");
              }
              ));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(28, "\n                    ");
              __builder5.OpenComponent<global::MudBlazor.MudText>(29);
              __builder5.AddAttribute(30, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                __builder6.AddContent(31, "Sorry, there\'s nothing at this address.");
              }
              ));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(32, "\n                    ");
              // A filled primary button that acts as a link; with Href set, clicking it navigates
              // within the app instead of raising a click handler.
              __builder5.OpenComponent<global::MudBlazor.MudButton>(33);
              __builder5.AddComponentParameter(34, "Variant", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
              __builder5.AddComponentParameter(35, "Color", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
              // "/" is the root route, so the button returns the user to whichever page in the
              // scanned assembly declares the empty path.
              __builder5.AddComponentParameter(36, "Href", (System.Object)"/");
              __builder5.AddComponentParameter(37, "Class", (System.Object)"mt-2");
              __builder5.AddAttribute(38, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                // Markup content keeps the surrounding newlines and indentation as literal text;
                // the browser collapses them, so only "Go to Dashboard" shows.
                __builder6.AddMarkupContent(39, "\n                        Go to Dashboard\n                    ");
              }
              ));
              __builder5.CloseComponent();
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
      }
      ));
      // Closes the Router opened at sequence 0, balancing the outermost pair.
      __builder.CloseComponent();
    }
  }
}
namespace EtwMonitor.Desktop.Components
{
  /// <summary>
  /// Builds the same tree as Root, frame for frame and number for number. Changing the layout,
  /// selector or 404 content here without doing the same in Root makes the two differ.
  /// </summary>
  public class Routes : Microsoft.AspNetCore.Components.ComponentBase
  {
    /// <summary>
    /// Uses the same sequence numbers, 0 to 39, as Root. The numbers only need to be stable within
    /// one component's render method, so reusing them across the two classes is allowed.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
      __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
      // Scans the same assembly as Root, so both components resolve every address to the same
      // page.
      __builder.AddComponentParameter(1, "AppAssembly", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(global::EtwMonitor.Desktop.MauiProgram).Assembly));
      __builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => ((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(3);
        __builder2.AddComponentParameter(4, "RouteData", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
        // MainLayout is used for matched pages here too, and again for the 404 branch below.
        __builder2.AddComponentParameter(5, "DefaultLayout", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::EtwMonitor.Desktop.Components.Layout.MainLayout)));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(6, "\n        ");
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(7);
        __builder2.AddComponentParameter(8, "RouteData", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
        // Focus target after navigation, the same "h1" selector as in Root.
        __builder2.AddComponentParameter(9, "Selector", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("h1"));
        __builder2.CloseComponent();
      })));
      // Fallback for unmatched addresses, built from the same title, layout, alert and button as
      // Root's NotFound branch.
      __builder.AddAttribute(10, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(11);
        __builder2.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
          __builder3.AddContent(13, "Not found");
        }
        ));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(14, "\n        ");
        __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(15);
        // Explicit layout for the 404 content, since DefaultLayout only applies through RouteView.
        __builder2.AddComponentParameter(16, "Layout", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::EtwMonitor.Desktop.Components.Layout.MainLayout)));
        __builder2.AddAttribute(17, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
          __builder3.OpenComponent<global::MudBlazor.MudContainer>(18);
          __builder3.AddComponentParameter(19, "Class", (System.Object)"mt-4");
          __builder3.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
            __builder4.OpenComponent<global::MudBlazor.MudAlert>(21);
            __builder4.AddComponentParameter(22, "Severity", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(global::MudBlazor.Severity.Error));
            __builder4.AddAttribute(23, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
              __builder5.OpenComponent<global::MudBlazor.MudText>(24);
              __builder5.AddComponentParameter(25, "Typo", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h5));
              __builder5.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                __builder6.AddContent(27, "404 - Page Not Found");
              }
              ));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(28, "\n                    ");
              __builder5.OpenComponent<global::MudBlazor.MudText>(29);
              __builder5.AddAttribute(30, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                __builder6.AddContent(31, "Sorry, there\'s nothing at this address.");
              }
              ));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(32, "\n                    ");
              __builder5.OpenComponent<global::MudBlazor.MudButton>(33);
              __builder5.AddComponentParameter(34, "Variant", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
              __builder5.AddComponentParameter(35, "Color", (System.Object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
              // Returns to the root route, the same as the button in Root.
              __builder5.AddComponentParameter(36, "Href", (System.Object)"/");
              __builder5.AddComponentParameter(37, "Class", (System.Object)"mt-2");
              __builder5.AddAttribute(38, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                __builder6.AddMarkupContent(39, "\n                        Go to Dashboard\n                    ");
              }
              ));
              __builder5.CloseComponent();
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
      }
      ));
      // Closes this component's Router, ending its tree.
      __builder.CloseComponent();
    }
  }
}
namespace EtwMonitor.Desktop.Components
{
#nullable restore
  /// <summary>
  /// Has no fields and an empty Execute, so it renders nothing and neither Root nor Routes depends
  /// on it.
  /// </summary>
  public class _Imports
  {
    protected void Execute()
    {
    }
  }
}
#pragma warning restore 1591
