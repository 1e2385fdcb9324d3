using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.ViewModels;

public abstract class BaseParameterViewModel : BaseActionViewModel
{
    #region StartWidth

    /// <summary>
    /// StartWidth defaults to 0 until a subclass or the view sets it.
    /// </summary>
    public int StartWidth
    {
        get => _StartWidth;
        set => SetProperty(ref _StartWidth, value, nameof(StartWidth));
    }
    int _StartWidth;

    #endregion
}
