using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// View model for an integer firmware parameter.
/// </summary>
public partial class IntParameterViewModel : SingleParameterViewModel
{
   /// <summary>
   /// The associated integer option.
   /// </summary>
   [ObservableProperty] 
   [NotifyPropertyChangedFor("RangeLabel")]
   private IntOption _intOption;

   /// <summary>
   /// The range label this is displayed next to the displayed value, representing the min and max value for an integer with units.
   /// </summary>
   public string RangeLabel => IntOption != null ? $"{ToDisplay(IntOption.Min)} - {ToDisplay(IntOption.Max)} {IntOption.Unit}" : string.Empty;

   /// <summary>
   /// A stored number as it is displayed, divided by the multiplier as in ValueDisplay.
   /// </summary>
   private string? ToDisplay(string? stored) =>
      int.TryParse(stored, out int val) && int.TryParse(IntOption?.Multiplier, out int mul) && mul > 0 ? (val / mul).ToString() : stored;

   /// <summary>
   /// The value currently being displayed in the UI.
   /// </summary>
   public string? ValueDisplay
   {
      get
      {
         // Value holds the stored number and the display shows it divided by the multiplier; for
         // example a stored 2500 with multiplier 1000 shows 2, and integer division drops any
         // remainder.
         if (Value != null && IntOption.Multiplier != null && int.TryParse(Value.ToString(), out int val) && int.TryParse(IntOption.Multiplier, out int mul) && mul > 0)
         {
            // The division truncates toward zero, so a stored 2999 with multiplier 1000 also shows
            // 2.
            return (val / mul).ToString();
         }

         return Value?.ToString();
      }

      set
      {
         // Typed input is scaled back up: an entered 3 with multiplier 1000 stores 3000. A
         // missing, non-numeric or non-positive multiplier, or non-numeric input, stores the text
         // unchanged so validation can flag it.
         if (IntOption.Multiplier != null && int.TryParse(IntOption.Multiplier, out int mul) && mul > 0 && value != null && int.TryParse(value, out int val))
         {
            // Multiplied in long, so a very large entry stays too large and fails validation
            // rather than wrapping around to a different number.
            Value = ((long)val * mul).ToString();
            return;
         }
         
         Value = value;
      }
   }

   /// <summary>
   /// Constructor for an IntParameterViewModel.
   /// </summary>
   /// <param name="parameter">The firmware integer parameter storing persisted data.</param>
   public IntParameterViewModel(FirmwareParameter parameter) : base(parameter)
   {
      // The constructor assumes an integer parameter always carries an IntOption.
      IntOption = parameter.IntOption!;
   }

   /// <summary>
   /// Gets the integer bounds defined in the JSON for this parameter.
   /// </summary>
   /// <returns>Whether creating the bounds succeeded or failed and the min and max if succeeded.</returns>
   private (bool Success, int? Min, int? Max) TryGetBounds()
   {
      bool minSuccess = int.TryParse(IntOption?.Min, out int min);
      bool maxSuccess = int.TryParse(IntOption?.Max, out int max);

      // Both limits must parse as integers, or the bounds count as failed.
      if (IntOption == null || !minSuccess || !maxSuccess)
      {
         return (false, null, null);
      }
      
      return(true, min, max);
   }

   /// <inheritdoc/>
   protected override void OnValueChanged()
   {
      OnPropertyChanged(nameof(ValueDisplay));
      ValidateErrors();
   }

   /// <inheritdoc/>
   /// <param name="skipMessageBroker">If the validation call should skip sending a validation error message.</param>
   public override void ValidateErrors(bool skipMessageBroker = false)
   {
      // Errors are keyed to ValueDisplay because that is the property the user edits.
      ClearErrors(nameof(ValueDisplay));

      // An unchecked parameter is never validated, so its old errors stay cleared.
      if (!IsChecked)
         return;
      
      string? strValue = Value as string;
      
      if (string.IsNullOrEmpty(strValue))
      {
         AddError(nameof(ValueDisplay), "Must be a value.");
         return;
      }

      if (!int.TryParse(strValue, out int value))
      {
         AddError(nameof(ValueDisplay), "Must be an integer");
         return;
      }
      
      (bool success, int? min, int? max) = TryGetBounds();

      if (!success)
      {
         AddError(nameof(ValueDisplay), "JSON error: Failed to parse bounds");
         return;
      }
      
      // The bounds are checked against the stored, multiplied value, and shown as displayed.
      if (value < min || value > max)
      {
         AddError(nameof(ValueDisplay), $"{Parameter.DisplayName} must be between {ToDisplay(IntOption!.Min)} and {ToDisplay(IntOption.Max)}.");
      }

      // The base check runs only when every check above has passed; each failure returns early,
      // except a range error, which still falls through to it.
      base.ValidateErrors(skipMessageBroker);
   }

   /// <inheritdoc/>
   public override async Task InitializeAsync(List<BaseParameterViewModel> viewModels)
   {
      if (ValueTasks == null)
         return;

      // Only the first value task is used, and its result is assumed to be non-null.
      Value = (await ValueTasks[0])!.ToString();

      await base.InitializeAsync(viewModels);
   }

   /// <inheritdoc/>
   public override string? ExportValue() => Value?.ToString();

   /// <inheritdoc/>
   public override void ImportValue(string? value, bool validate = true)
   {
      // When validating, a null import is ignored so the current value is kept; without
      // validation, null clears the value.
      if (value == null && validate) return;
      
      Value = value;
   }
}
