/*
 * A Blazor component, built in code with RenderTreeBuilder rather than markup, that shows a filter
 * panel for process name, operation, path, result and PID. Each of the five values is a two-way
 * bound parameter paired with a Changed callback. Edits first change the local property.
 * ApplyFilters then pushes all five values to the parent in a fixed order and raises
 * OnApplyFilters. The Apply button, Enter in a text or PID field, a result selection, Clear All
 * and closing a chip all end in ApplyFilters. A chip row below the buttons appears only while at
 * least one filter is active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace EtwMonitor.Desktop.Components;

public class AdvancedEventFilter : ComponentBase
{
    /// <summary>
    /// Inline SVG markup passed as the Icon or StartIcon parameter of MudBlazor components.
    /// </summary>
    private const string FilterIcon = "<g><path d=\"M0,0h24 M24,24H0\" fill=\"none\"/><path d=\"M4.25,5.61C6.27,8.2,10,13,10,13v6c0,0.55,0.45,1,1,1h2c0.55,0,1-0.45,1-1v-6c0,0,3.72-4.8,5.74-7.39 C20.25,4.95,19.78,4,18.95,4H5.04C4.21,4,3.74,4.95,4.25,5.61z\"/><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string ClearAllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 13h14v-2H5v2zm-2 4h14v-2H3v2zM7 7v2h14V7H7z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

    /// <summary>
    /// Pairs of a value stored in FilterResult and a label shown in the select. The "All" entry
    /// stores an empty string, which HasActiveFilters treats as no result filter, so picking it
    /// shows no Result chip.
    /// </summary>
    private static readonly (string Value, string Text)[] ResultOptions =
    {
        ("", "All"),
        ("SUCCESS", "Success"),
        ("ERROR", "Error"),
        ("ACCESS_DENIED", "Access Denied"),
        ("NOT_FOUND", "Not Found"),
        ("TIMEOUT", "Timeout"),
        ("PENDING", "Pending"),
        ("INVALID_PARAMETER", "Invalid Parameter"),
        ("BUFFER_OVERFLOW", "Buffer Overflow"),
        ("SHARING_VIOLATION", "Sharing Violation"),
        ("PATH_NOT_FOUND", "Path Not Found"),
        ("FILE_EXISTS", "File Exists"),
        ("NO_MORE_FILES", "No More Files"),
        ("REPARSE", "Reparse"),
        ("DISK_FULL", "Disk Full")
    };

    /// <summary>
    /// The component writes to these parameter properties directly when the user edits. The
    /// parent's values overwrite them on its next render, so a local change lasts only once the
    /// matching Changed callback has carried it back.
    /// </summary>
    [Parameter]
    public string FilterProcessName { get; set; } = "";

    [Parameter]
    public EventCallback<string> FilterProcessNameChanged { get; set; }

    [Parameter]
    public string FilterOperation { get; set; } = "";

    [Parameter]
    public EventCallback<string> FilterOperationChanged { get; set; }

    [Parameter]
    public string FilterPath { get; set; } = "";

    [Parameter]
    public EventCallback<string> FilterPathChanged { get; set; }

    [Parameter]
    public string FilterResult { get; set; } = "";

    [Parameter]
    public EventCallback<string> FilterResultChanged { get; set; }

    /// <summary>
    /// Null means no PID filter. Zero is also treated as inactive by HasActiveFilters and gets no
    /// chip.
    /// </summary>
    [Parameter]
    public int? FilterPid { get; set; }

    [Parameter]
    public EventCallback<int?> FilterPidChanged { get; set; }

    /// <summary>
    /// Raised last in ApplyFilters, after all five Changed callbacks have been awaited.
    /// </summary>
    [Parameter]
    public EventCallback OnApplyFilters { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Filled in by component reference capture on each render. HandleKeyUp reads them so it can
    /// use the typed text.
    /// </summary>
    private MudTextField<string>? _processNameField;
    private MudTextField<string>? _operationField;
    private MudTextField<string>? _pathField;
    private MudNumericField<int?>? _pidField;

    /// <summary>
    /// Builds a paper card holding a stack with up to four regions: header, fields, buttons and the
    /// optional active-filter chips.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4");
        builder.AddComponentParameter(2, "Elevation", 3);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(4);
            paper.AddComponentParameter(5, "Spacing", 3);
            paper.AddComponentParameter(6, "ChildContent", (RenderFragment)(stack =>
            {
                // Each helper runs inside its own region, so it can number its frames from zero
                // without clashing with the sequence numbers used here.
                stack.OpenRegion(7);
                BuildHeader(stack);
                stack.CloseRegion();

                stack.OpenRegion(8);
                BuildFilterFields(stack);
                stack.CloseRegion();

                stack.OpenRegion(9);
                BuildActionButtons(stack);
                stack.CloseRegion();

                // The chip section is left out entirely when HasActiveFilters is false. With only
                // FilterPid = 0 set, nothing is rendered below the buttons.
                if (HasActiveFilters)
                {
                    stack.OpenRegion(10);
                    BuildActiveFilters(stack);
                    stack.CloseRegion();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Title row with the filter icon and label on the left and a close button on the right, spaced
    /// apart by SpaceBetween.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(5);
            header.AddComponentParameter(6, "Typo", Typo.h6);
            header.AddComponentParameter(7, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudIcon>(8);
                title.AddComponentParameter(9, "Icon", FilterIcon);
                title.AddComponentParameter(10, "Class", "mr-2");
                title.CloseComponent();
                title.AddContent(11, "Advanced Filters");
            }));
            header.CloseComponent();

            header.OpenComponent<MudIconButton>(12);
            header.AddComponentParameter(13, "Icon", CloseIcon);
            // Wraps the parent's OnClose so that a click on the button forwards to it. Creating it
            // with this as receiver also re-renders this component afterwards.
            header.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            header.AddComponentParameter(15, "Size", Size.Small);
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out five grid items with sequences 2 to 6. The three text fields share TextFilterField
    /// and differ only in label, placeholder, bound value, setter and reference slot.
    /// </summary>
    private void BuildFilterFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(grid =>
        {
            // The setter lambda stores the committed value in the local property. The capture
            // lambda keeps the field instance for HandleKeyUp.
            AddGridItem(grid, 2, TextFilterField("Process Name", "e.g., chrome or chrome, firefox", FilterProcessName,
                value => FilterProcessName = value, field => _processNameField = field));

            AddGridItem(grid, 3, TextFilterField("Operation", "e.g., CreateFile or Open, SetValue", FilterOperation,
                value => FilterOperation = value, field => _operationField = field));

            AddGridItem(grid, 4, TextFilterField("Path Contains", "e.g., system32 or appdata, temp", FilterPath,
                value => FilterPath = value, field => _pathField = field));

            AddGridItem(grid, 5, BuildResultSelect);

            AddGridItem(grid, 6, BuildPidField);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Opens a region at the given sequence so the inner MudItem can use fixed numbers 0 to 3. The
    /// xs 12 and md 4 values give full-width items on small screens and three per row from medium
    /// screens up. The five items therefore fill one row of three and one row of two.
    /// </summary>
    private static void AddGridItem(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 4);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that captures the current value and the callbacks. It is rebuilt on every
    /// render of BuildFilterFields, so it always binds the latest property value.
    /// </summary>
    private RenderFragment TextFilterField(string label, string placeholder, string value,
        Action<string> setValue, Action<MudTextField<string>> captureField) => field =>
    {
        field.OpenComponent<MudTextField<string>>(0);
        field.AddComponentParameter(1, "Label", label);
        field.AddComponentParameter(2, "Placeholder", placeholder);
        field.AddComponentParameter(3, "Clearable", true);
        field.AddComponentParameter(4, "Variant", Variant.Outlined);
        field.AddComponentParameter(5, "HelperText", "Supports comma-separated values");
        // With Immediate off, the field commits its value on blur or Enter rather than on every
        // keystroke. For that reason HandleKeyUp reads the field's Text instead of relying on
        // ValueChanged.
        field.AddComponentParameter(6, "Immediate", false);
        field.AddComponentParameter(7, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
        field.AddComponentParameter(8, "Value", value);
        field.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        // Runs on each render and replaces the stored reference with the live component instance.
        field.AddComponentReferenceCapture(10, component => captureField((MudTextField<string>)component));
        field.CloseComponent();
    };

    /// <summary>
    /// Unlike the text fields, a result change applies immediately through HandleResultChanged
    /// rather than waiting for Apply or Enter.
    /// </summary>
    private void BuildResultSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Value", FilterResult);
        // Clearing the select can deliver null, which HandleResultChanged turns into an empty
        // string.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleResultChanged));
        builder.AddComponentParameter(3, "Label", "Result");
        builder.AddComponentParameter(4, "Clearable", true);
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(items =>
        {
            // Every option is emitted at the same sequence numbers. Blazor's diff matches the
            // items by position in this loop.
            foreach (var option in ResultOptions)
            {
                items.OpenComponent<MudSelectItem<string>>(7);
                items.AddComponentParameter(8, "Value", option.Value);
                items.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, option.Text)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Numeric counterpart of the text fields. It uses the same Enter handling and stores committed
    /// values directly into FilterPid.
    /// </summary>
    private void BuildPidField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudNumericField<int?>>(0);
        builder.AddComponentParameter(1, "Label", "Process ID (PID)");
        builder.AddComponentParameter(2, "Placeholder", "e.g., 1234");
        builder.AddComponentParameter(3, "Clearable", true);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "HideSpinButtons", true);
        builder.AddComponentParameter(6, "Immediate", false);
        // Cast so the boxed value matches the field's int? type parameter.
        builder.AddComponentParameter(7, "Min", (int?)0);
        builder.AddComponentParameter(8, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
        builder.AddComponentParameter(9, "Value", FilterPid);
        // A cleared field delivers null, which removes the PID filter on the next apply.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => FilterPid = value));
        builder.AddComponentReferenceCapture(11, component => _pidField = (MudNumericField<int?>)component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Right-aligned row with Clear All first and the filled Apply Filters button second.
    /// </summary>
    private void BuildActionButtons(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "Justify", Justify.FlexEnd);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<MudButton>(5);
            buttons.AddComponentParameter(6, "Variant", Variant.Outlined);
            // ClearFilters resets all five values and then pushes them, so the parent receives
            // empty strings and a null PID.
            buttons.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            buttons.AddComponentParameter(8, "StartIcon", ClearAllIcon);
            buttons.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, "Clear All")));
            buttons.CloseComponent();

            buttons.OpenComponent<MudButton>(11);
            buttons.AddComponentParameter(12, "Variant", Variant.Filled);
            buttons.AddComponentParameter(13, "Color", Color.Primary);
            // Apply pushes whatever the local properties hold at click time, including values
            // committed by blur.
            buttons.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilters));
            buttons.AddComponentParameter(15, "StartIcon", CheckIcon);
            buttons.AddComponentParameter(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Apply Filters")));
            buttons.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each chip removal clears one value and reapplies through ApplyFilters, which pushes all five
    /// values, so an edit not yet pushed is applied rather than overwritten by the parent.
    /// </summary>
    private void BuildActiveFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDivider>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(1);
        builder.AddComponentParameter(2, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(3, "Class", "mb-2");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Active Filters:")));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(6);
        builder.AddComponentParameter(7, "Row", true);
        builder.AddComponentParameter(8, "Spacing", 1);
        builder.AddComponentParameter(9, "Class", "flex-wrap");
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(chips =>
        {
            // Chips follow the same active rules as HasActiveFilters. Each chip shows the stored
            // value rather than a display label, so a result chip reads, for example, "Result:
            // ACCESS_DENIED".
            if (!string.IsNullOrEmpty(FilterProcessName))
            {
                AddFilterChip(chips, 11, "Process: ", FilterProcessName, async () =>
                {
                    FilterProcessName = "";
                    await ApplyFilters();
                });
            }
            if (!string.IsNullOrEmpty(FilterOperation))
            {
                AddFilterChip(chips, 12, "Operation: ", FilterOperation, async () =>
                {
                    FilterOperation = "";
                    await ApplyFilters();
                });
            }
            if (!string.IsNullOrEmpty(FilterPath))
            {
                AddFilterChip(chips, 13, "Path: ", FilterPath, async () =>
                {
                    FilterPath = "";
                    await ApplyFilters();
                });
            }
            if (!string.IsNullOrEmpty(FilterResult))
            {
                AddFilterChip(chips, 14, "Result: ", FilterResult, async () =>
                {
                    FilterResult = "";
                    await ApplyFilters();
                });
            }
            // A PID of 0 or below shows no chip, matching HasActiveFilters.
            if (FilterPid.HasValue && FilterPid.Value > 0)
            {
                AddFilterChip(chips, 15, "PID: ", FilterPid, async () =>
                {
                    FilterPid = null;
                    await ApplyFilters();
                });
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one closable chip inside a region at the given sequence. The value is typed object
    /// so it can carry both string filters and the nullable PID.
    /// </summary>
    private void AddFilterChip(RenderTreeBuilder builder, int sequence, string label, object? value, Func<Task> onClose)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        // The close callback ignores the chip argument it receives and runs the supplied
        // clear-and-apply delegate.
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, onClose));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(chip =>
        {
            chip.AddContent(5, label);
            // AddContent with an object renders its string form, so a PID of 1234 appears as "PID:
            // 1234".
            chip.AddContent(6, value);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only the Enter key does anything. Every other key is ignored, since value updates come
    /// through ValueChanged.
    /// </summary>
    private async Task HandleKeyUp(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            // Sync from field references before applying
            if (_processNameField != null && !string.IsNullOrEmpty(_processNameField.Text))
            {
                FilterProcessName = _processNameField.Text;
            }
            if (_operationField != null && !string.IsNullOrEmpty(_operationField.Text))
            {
                FilterOperation = _operationField.Text;
            }
            if (_pathField != null && !string.IsNullOrEmpty(_pathField.Text))
            {
                FilterPath = _pathField.Text;
            }
            // The PID is copied only when the field holds a number.
            if (_pidField != null)
            {
                if (_pidField.Value.HasValue)
                {
                    FilterPid = _pidField.Value;
                }
            }
            await ApplyFilters();
        }
    }

    /// <summary>
    /// Triggered by every selection change, including a clear.
    /// </summary>
    private async Task HandleResultChanged(string? value)
    {
        // A null from clearing becomes "", so HasActiveFilters and the chip check treat it as no
        // filter.
        FilterResult = value ?? "";
        // All values reach the parent before OnApplyFilters, so the parent applies with them.
        await ApplyFilters();
    }

    /// <summary>
    /// True when any string filter is non-empty or the PID is above zero. It controls whether the
    /// chip section renders at all.
    /// </summary>
    private bool HasActiveFilters => !string.IsNullOrEmpty(FilterProcessName) ||
                                      !string.IsNullOrEmpty(FilterOperation) ||
                                      !string.IsNullOrEmpty(FilterPath) ||
                                      !string.IsNullOrEmpty(FilterResult) ||
                                      (FilterPid.HasValue && FilterPid.Value > 0);

    /// <summary>
    /// Callbacks are awaited one by one in a fixed order: process name, operation, path, result,
    /// PID, then OnApplyFilters. Any callback the parent did not bind completes without effect. The
    /// parent therefore holds every value before it is told to apply.
    /// </summary>
    private async Task ApplyFilters()
    {
        await FilterProcessNameChanged.InvokeAsync(FilterProcessName);
        await FilterOperationChanged.InvokeAsync(FilterOperation);
        await FilterPathChanged.InvokeAsync(FilterPath);
        await FilterResultChanged.InvokeAsync(FilterResult);
        await FilterPidChanged.InvokeAsync(FilterPid);
        await OnApplyFilters.InvokeAsync();
    }

    /// <summary>
    /// The local values are reset before ApplyFilters, because ApplyFilters sends whatever the
    /// properties hold. Reversing the order would push the old filters back to the parent.
    /// </summary>
    private async Task ClearFilters()
    {
        FilterProcessName = "";
        FilterOperation = "";
        FilterPath = "";
        FilterResult = "";
        FilterPid = null;
        await ApplyFilters();
    }
}
