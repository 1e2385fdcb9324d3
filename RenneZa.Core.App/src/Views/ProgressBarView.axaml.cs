/*
 * Avalonia user control code-behind with no logic beyond loading its paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using RenneZa.Core.App.ViewModels;

namespace RenneZa.Core.App.Views
{
    public partial class ProgressBarView : UserControl
    {

        public ProgressBarView()
        {
            // Builds the XAML-defined content; skipping this leaves the control with no visual
            // children.
            InitializeComponent();
        }
    }
}
