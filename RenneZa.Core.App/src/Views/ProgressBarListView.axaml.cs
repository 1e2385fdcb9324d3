/*
 * Avalonia user control code-behind; all layout comes from its paired XAML markup.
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
    public partial class ProgressBarListView : UserControl
    {

        public ProgressBarListView()
        {
            // Loads the XAML-defined children; without this call the control renders empty.
            InitializeComponent();
        }
    }
}
