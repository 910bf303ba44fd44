/*
 * Starts the update after the window's content is first rendered, so the initial status is
 * visible, and closes the window only when RunAsync reports success; on failure the window stays
 * open showing the error.
 */
using Zalrorix.LauncherUpdater.ViewModels;
using System;
using System.Windows.Controls;
using System.Windows;

namespace Zalrorix.LauncherUpdater.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            MainWindowViewModel viewModel = this.DataContext as MainWindowViewModel;
            bool shouldClose = viewModel != null && await viewModel.RunAsync();

            if (shouldClose)
            {
                Close();
            }
        }
    }
}
