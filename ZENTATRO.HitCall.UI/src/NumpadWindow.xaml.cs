using System.Windows;
using System.Windows.Input;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Keypad for touch-tones during a call, by mouse or keyboard.
    /// </summary>
    public partial class NumpadWindow : Window
    {
        private NumpadViewModel _vm;

        public NumpadWindow()
        {
            _vm = new NumpadViewModel(App.DialogService);
            DataContext = _vm;
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift+3 is "#", so Shift is set before the key.
            _vm.Shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            _vm.PressedKey = e.Key;
        }
    }
}
