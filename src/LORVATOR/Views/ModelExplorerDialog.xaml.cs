/*
 * Runs a non-modal explorer window over a ModelExplorerViewModel, which is also the window's
 * DataContext. The window listens to the view model's PropertyChanged event to switch its width
 * between 420 and 840 as the details panel expands or collapses. Tree clicks and selections are
 * passed to the view model, and keyboard shortcuts change its search text and selection. On close,
 * the window removes its handlers, saves only its height to ModelExplorerSettings and disposes the
 * view model.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using App.Licensing;
using LORVATOR.Models;
using LORVATOR.ViewModels;

namespace LORVATOR.Views
{
    /// <summary>
    /// Dialog window for Model Explorer - non-modal
    /// </summary>
    public partial class ModelExplorerDialog : Window
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards, so the null checks in
        /// OnWindowClosed always pass.
        /// </summary>
        private readonly ModelExplorerViewModel _viewModel;
        private const double DefaultWindowWidth = 420;
        private const double CollapsedWindowWidth = 420;
        
        public ModelExplorerDialog(ModelExplorerViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            // Assigned before InitializeComponent, so XAML bindings find the view model when they
            // are first created.
            DataContext = _viewModel;
            
            InitializeComponent();
            // The dispatcher is shared by the whole UI thread, so this handler also sees
            // exceptions from other windows until OnWindowClosed removes it.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            Loaded += OnWindowLoaded;
            Closed += OnWindowClosed;
            
            // Subscribe to panel state changes
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
        
        /// <summary>
        /// Only exceptions with a XamlParseException somewhere in their chain are logged and marked
        /// handled; all other exceptions go on to any later handlers.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (!ContainsXamlParseException(e.Exception))
            {
                return;
            }

            Logger.Warning("XAML parser exception was handled and suppressed.", e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// Walks the InnerException chain, for example a TargetInvocationException wrapping a
        /// XamlParseException returns true; a null exception returns false.
        /// </summary>
        private static bool ContainsXamlParseException(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is System.Windows.Markup.XamlParseException)
                {
                    return true;
                }
            }

            return false;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property changes are ignored; expanded gives width 840, collapsed gives 420.
            if (e.PropertyName == nameof(_viewModel.IsDetailsPanelExpanded))
            {
                // Adjust window size based on panel state
                Width = _viewModel.IsDetailsPanelExpanded ? 840 : DefaultWindowWidth;
            }
        }
        
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Focus search box on load
            SearchBox.Focus();
            
            // Restore window size from settings
            var settings = ModelExplorerSettings.Instance;
            // A stored height of 0 or less falls back to 800; width is not stored and comes from
            // the panel state instead.
            Height = settings.WindowHeight > 0 ? settings.WindowHeight : 800;
            Width = _viewModel.IsDetailsPanelExpanded ? 840 : DefaultWindowWidth;
        }
        
        private void OnWindowClosed(object sender, EventArgs e)
        {
            Dispatcher.UnhandledException -= OnDispatcherUnhandledException;

            // Unsubscribe from event to prevent memory leak
            if (_viewModel != null)
            {
                // Removed before Dispose below, so disposal cannot raise a change that resizes a
                // closed window.
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            
            // Save window dimensions
            var settings = ModelExplorerSettings.Instance;
            // Height is saved even when maximized or minimized, and it is saved before the view
            // model is disposed.
            settings.WindowHeight = Height;
            settings.Save();
            
            _viewModel?.Dispose();
        }
        
        #region Window Chrome Events
        
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize; otherwise DragMove runs while the left button is
            // still down, as it requires.
            if (e.ClickCount == 2)
            {
                MaximizeButton_Click(sender, e);
            }
            else
            {
                DragMove();
            }
        }
        
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized 
                ? WindowState.Normal 
                : WindowState.Maximized;
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        #endregion
        
        #region Element Tree Events
        
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Values that are not a ProjectElement, such as null, leave the current selection
            // unchanged.
            if (e.NewValue is ProjectElement element)
            {
                _viewModel.SelectedElement = element;
            }
        }

        // Single-click on a matching tree node focuses its panel.
        private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked node is read from the element under the mouse, since the tree's selection
            // still holds the previous node during this preview.
            ProjectElement element = (e.OriginalSource as FrameworkElement)?.DataContext as ProjectElement;

            // Only sheets with an id go to the panel; marking the event handled stops the tree
            // from processing this click any further.
            if (element != null && element.ElementId != null && element.ElementType == ElementType.Sheet)
            {
                _viewModel.FocusPanelForElement(element);
                e.Handled = true;
            }
        }
        
        #endregion
        
        #region Keyboard Shortcuts Events
        
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F: Focus search box
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }
            
            // Escape: Clear search or deselect
            if (e.Key == Key.Escape)
            {
                // Escape works in two stages: the first press clears a non-empty search, and the
                // next press clears the selection.
                if (!string.IsNullOrEmpty(_viewModel.SearchText))
                {
                    _viewModel.SearchText = string.Empty;
                }
                else
                {
                    _viewModel.SelectedElement = null;
                }
                e.Handled = true;
                return;
            }
            
            // F1: Keyboard shortcuts help
            if (e.Key == Key.F1)
            {
                ShowKeyboardShortcutsHelp();
                e.Handled = true;
            }
        }
        
        private void ShowKeyboardShortcutsHelp()
        {
            // The text lists the shortcuts handled in Window_KeyDown and must change whenever they
            // do.
            MessageBox.Show(
                "Ctrl+F: Focus search\nEsc: Clear search or selection\nF1: Show this help",
                "Model Explorer - Keyboard Shortcuts",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        
        #endregion
    }
}
