/*
 * Backs the numpad window that sends DTMF tones to the phone. Input arrives two ways. On-screen
 * buttons go through the Number command, which validates the parameter text. Physical key presses
 * are written to PressedKey, which translates them through a static key map, briefly highlights
 * the matching button in any open NumpadWindow and sends the key. The view keeps Shift up to date
 * so that Shift+3 can produce "#".
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SWF = System.Windows.Forms;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using ZENTATRO.HitCall.Data;
    using ZENTATRO.HitCall.Mvvm;

    class NumpadViewModel : ViewModelBase
    {
        /// <summary>
        /// Top-row digits and keypad digits map to the same DTMF characters. "#" is not in the map;
        /// PressedKey produces it from Shift with D3.
        /// </summary>
        private static Dictionary<Key, string> _keys = new Dictionary<Key, string>()
        {
            { Key.NumPad0, "0" },
            { Key.NumPad1, "1" },
            { Key.NumPad2, "2" },
            { Key.NumPad3, "3" },
            { Key.NumPad4, "4" },
            { Key.NumPad5, "5" },
            { Key.NumPad6, "6" },
            { Key.NumPad7, "7" },
            { Key.NumPad8, "8" },
            { Key.NumPad9, "9" },

            { Key.D0, "0" },
            { Key.D1, "1" },
            { Key.D2, "2" },
            { Key.D3, "3" },
            { Key.D4, "4" },
            { Key.D5, "5" },
            { Key.D6, "6" },
            { Key.D7, "7" },
            { Key.D8, "8" },
            { Key.D9, "9" },

            { Key.Multiply, "*" }
        };

        private IDialogService _service;

        private RelayCommand _number;
        public ICommand Number
        {
            get
            {
                if (_number == null)
                {
                    _number = new RelayCommand(param => NumpadKeyPressed(param));
                }
                return _number;
            }
        }

        public NumpadViewModel(IDialogService service)
        {
            _service = service;
        }

        /// <summary>
        /// Called with the button's command parameter as text. Only "#", "*" and whole numbers 0 to
        /// 9 pass IsKeyValid, so anything else is dropped silently.
        /// </summary>
        private void NumpadKeyPressed(object param)
        {
            var number = param.ToString();
            if (!string.IsNullOrEmpty(number) && IsKeyValid(number))
            {
                SendKeyToPhone(number);
            }
        }

        private void SendKeyToPhone(string keyData)
        {
            App.Phone.SendDTMFKey(keyData);
        }

        private bool IsKeyValid(string key)
        {
            int iKey;
            // int.TryParse rejects non-numeric text, and the range check then limits accepted
            // values to 0 to 9.
            if (key.Equals("#") || key.Equals("*"))
            {
                return true;
            }
            else if (int.TryParse(key, out iKey) && iKey >= 0 && iKey <= 9)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Written by the view; it has no change notification because nothing binds to read it.
        /// </summary>
        private bool _shift;
        public bool Shift
        {
            get
            {
                return _shift;
            }
            set
            {
                _shift = value;
            }
        }

        /// <summary>
        /// Write-only: setting it is the action. An unmapped key leaves key empty, so nothing is
        /// painted or sent.
        /// </summary>
        public Key PressedKey
        {
            set
            {
                var key = string.Empty;

                try
                {
                    // Shift with D3 becomes "#" before the lookup; every other key goes through
                    // the map, and an unknown key throws KeyNotFoundException.
                    key = (Shift && value == Key.D3) ? "#" : _keys[value];
                }
                catch (KeyNotFoundException)
                {
                    if(!string.IsNullOrEmpty(value.ToString()))
                        Log.Instance.WriteLog(string.Format("Key ({0}) is not allowed", value.ToString()));

                    else
                        Log.Instance.WriteLog("Key is not allowed");
                }

                if (!string.IsNullOrEmpty(key))
                {
                    // For example, NumPad5 gives "5", which names the button cmdNum5; "*" maps to
                    // cmdNumAsterisk and "#" to cmdNumSign.
                    var buttonNameSuffix = GetButtonNameSuffix(key);

                    // Paint button
                    var win = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.GetType().Equals(typeof(NumpadWindow)));

                    // Without an open NumpadWindow the highlight is skipped, but the key is still
                    // sent below.
                    if (win != null)
                    {
                        var keyButton = ((Button)win.FindName("cmdNum" + buttonNameSuffix));
                        keyButton.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#BEE6FD");

                        // A Windows Forms timer ticks on the UI thread, so the button can be
                        // repainted directly. After 400 ms it stops, disposes itself and resets
                        // the background to white.
                        SWF.Timer t = new SWF.Timer() { Interval = 400 };
                        t.Start();
                        t.Tick += (s, e) =>
                        {
                            ((SWF.Timer)s).Stop();
                            ((SWF.Timer)s).Dispose();

                            keyButton.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                        };
                    }

                    // Keys from PressedKey skip IsKeyValid, but the map and the "#" case yield
                    // only digits, "*" and "#".
                    SendKeyToPhone(key);
                }
            }
        }

        private string GetButtonNameSuffix(string key)
        {
            var retVal = key;
            if (retVal.Equals("*"))
            {
                retVal = "Asterisk";
            }
            else if (retVal.Equals("#"))
            {
                retVal = "Sign";
            }
            return retVal;
        }
    }
}
