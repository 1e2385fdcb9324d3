/*
 * Models one entry in a version list, holding its version text, release notes, the Velopack asset
 * it came from, and whether it is the current or latest version. DisplayText is computed on every
 * read from Version and the two flags. Each of those three raises a change notification for
 * DisplayText, so bound views refresh the label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using Velopack;

namespace RenneZa.Device.App.ViewModels
{
    public partial class VersionItemModel : ObservableObject
    {
        #region Fields
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        string _version = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        bool _isCurrentVersion = false;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        bool _isLatestVersion = false;

        [ObservableProperty]
        string _releaseNotes = string.Empty;

        #endregion /Fields
        #region Public methods

        /// <summary>
        /// A plain property, so setting it raises no change notification.
        /// </summary>
        public VelopackAsset? Asset { get; set; } = default;
        public string? DisplayText
        {
            get
            {
                // For example, Version "1.2.0" with both flags true gives "1.2.0 (Current)
                // (Latest)", and with neither flag it is just "1.2.0".
                string dispStr = Version;
                if (IsCurrentVersion)
                {
                    dispStr += " (Current)";
                }
                if (IsLatestVersion)
                {
                    dispStr += " (Latest)";
                }
                return dispStr;
            }
        }


        #endregion /Public methods
    }
}
