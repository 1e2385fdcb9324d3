/*
 * Sets up pairs of priority dropdowns that choose options from each other's raw device values. A
 * view model with one value takes part only when it notifies others and listens to a multicast
 * page-type key. It then sends itself to every priority view model listening on the same key, and
 * each receiver sets both its own and the sender's selection. A view model with two values works
 * out its selection from those two alone. All of these selections are made with Loaded cleared,
 * and InitialExport is reset to match. Priority lists that don't belong to the current page type
 * fall back to their first option.
 */
using System.Diagnostics.CodeAnalysis;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.Common;


namespace RenneZa.Device.App.ViewModels;

public class PriorityOptionParameterViewModel : OptionParameterViewModel
{
    public PriorityOptionParameterViewModel(IAppParameter mainParameter) : base(mainParameter)
    {
    }


    /// <summary>
    /// Ignored unless this view model listens on the sender's notify key, and a sender never
    /// answers itself. The other checks return when either low-byte value is missing.
    /// </summary>
    private async Task Receive(MatchingPriorityOverrideMessage message)
    {
        if (Parameter?.ListenOnChanged?.Any(x => x == message.Value.Item2) != true || ReferenceEquals(message.Value.Item1, this))
            return;

        var incoming = await ExtractValue(this);
        var center = await ExtractValue(message.Value.Item1);
        if (incoming == null && center == null)
            return;

        if (incoming == null)
            return;

        if (center == null)
            return;

        // Values at most one apart count as the same group, and both sides take the lower one. For
        // example, 4 and 5 both select option index 3. Otherwise the larger value is lowered by
        // one: 7 against 3 gives 6 here, so this side gets index 5 and the sender gets index 2.
        bool isSameGroup = Math.Abs(incoming.Value - center.Value) <= 1;
        EnumerableOption? leftOption = null;
        EnumerableOption? rightOption = null;

        if (isSameGroup)
        {
            byte val = Math.Min((byte)incoming, (byte)center);
            leftOption = GetMatchingOption(val, this);
            rightOption = GetMatchingOption(val, message.Value.Item1);
        }
        else
        {
            if (incoming > center)
                incoming = (byte?)(incoming - 1);
            else
                center = (byte?)(center - 1);

            leftOption = GetMatchingOption((byte)incoming!, this);
            rightOption = GetMatchingOption((byte)center!, message.Value.Item1);
        }

        // Loaded is cleared around each assignment and restored in finally, even if the assignment
        // throws. The sender's selection and export are updated in the same way.
        try
        {
            Loaded = false;

            SelectedItem = leftOption;
            InitialExport = ExportValue();

            message.Value.Item1.Loaded = false;
            message.Value.Item1.SelectedItem = rightOption;
            message.Value.Item1.InitialExport = message.Value.Item1.ExportValue();
        }
        finally
        {
            Loaded = true;
            message.Value.Item1.Loaded = true;
        }
    }

    /// <summary>
    /// Priority values are 1-based. A value of 0 falls to the first option, and values past the end
    /// fall to the last.
    /// </summary>
    private EnumerableOption? GetMatchingOption(byte value, PriorityOptionParameterViewModel viewModel)
    {
        int index = value - 1;

        if (index < 0)
            return viewModel.Options.FirstOrDefault();

        if (index >= viewModel.Options.Count)
            return viewModel.Options.LastOrDefault();

        return viewModel.Options[index];
    }

    /// <summary>
    /// Only long results count, and only their low 8 bits are kept, so 0x105 gives 5. Null, a
    /// missing task list or any other type gives null.
    /// </summary>
    private async Task<byte?> ExtractValue(PriorityOptionParameterViewModel viewModel, int index = 0)
    {
        if (viewModel.ValueTasks == null)
            return null;

        var value = await viewModel.ValueTasks[index];
        if (value == null)
            return null;

        return value is not long ? null : (byte)((long)value & 0xFF);
    }

    public override async Task InitializeAsync(List<BaseParameterViewModel>? viewModels)
    {
        await base.InitializeAsync(viewModels);

        if (ValueTasks == null)
            return;

        // The base selection runs first, and this code then overrides it.
        if (ValueTasks.Count == 1)
        {
            if ((Parameter?.NotifyOnChanged != null) && (viewModels != null))
            {
                // Without a page-type listen key the method returns here, so even this view
                // model's own first-option reset is skipped.
                var type = Parameter.ListenOnChanged?.FirstOrDefault(x => x.StartsWith("DeviceParameterListViewModel:Multicast.Page.Type"));
                if (type == null)
                    return;

                var message = new MatchingPriorityOverrideMessage(this, Parameter.NotifyOnChanged);
                foreach (var related in viewModels.Where(x => x is PriorityOptionParameterViewModel).Where(x => x.Parameter.ListenOnChanged?.Contains(type) ?? false).Cast<PriorityOptionParameterViewModel>())
                {
                    // Each related view model is paired with this one and then checked against the
                    // current page type.
                    await related.Receive(message);
                    related.SetFirstOptionForNonSelectedType(viewModels);
                }
            }

            SetFirstOptionForNonSelectedType(viewModels);
        }
        else if (ValueTasks.Count == 2)
        {
            var incoming = await ExtractValue(this);
            var right = await ExtractValue(this, 1);
            if (right == null || incoming == null)
                return;

            // With two values, the first is lowered by one only when it is the larger and the
            // second is below 12. For example, 8 and 3 give 7, which selects option index 6. If
            // the second value is 12 or more, the first is kept.
            bool isSameGroup = Math.Abs(incoming.Value - right.Value) <= 1;
            EnumerableOption? leftOption = null;

            if (isSameGroup)
            {
                byte val = Math.Min((byte)incoming, (byte)right);
                leftOption = GetMatchingOption(val, this);
            }
            else
            {
                incoming = (int)incoming > (int)right && (int)right < 12 ? (byte?)(incoming - 1) : incoming;

                leftOption = GetMatchingOption((byte)incoming!, this);
            }

            try
            {
                Loaded = false;

                SelectedItem = leftOption;
                InitialExport = ExportValue();
            }
            finally
            {
                Loaded = true;
            }
        }
    }

    private void SetFirstOptionForNonSelectedType(List<BaseParameterViewModel>? viewModels)
    {
        var type = viewModels.GetOrEmpty().FirstOrDefault(x => x.Parameter.FullyQualifiedName == "Device.Settings.Multicast.Multicast.Page.Type");
        if (type is OptionParameterViewModel typeViewModel)
        {
            if (Parameter.ListenOnChanged?.Count > 0)
            {
                // The reset happens only when the page-type view model has a selected option with
                // a notify key, and that key is not among this parameter's listen keys. If nothing
                // is selected there, or the parameter listens on nothing, the current selection is
                // kept.
                if (typeViewModel.SelectedItem?.NotifyOnChanged is not null && Parameter.ListenOnChanged.GetOrEmpty().All(l => l != typeViewModel?.SelectedItem?.NotifyOnChanged))
                {
                    try
                    {
                        Loaded = false;

                        var first = Options.FirstOrDefault();
                        SelectedItem = first;
                        InitialExport = ExportValue();
                    }
                    finally
                    {
                        Loaded = true;
                    }
                }
            }
        }
    }
}
