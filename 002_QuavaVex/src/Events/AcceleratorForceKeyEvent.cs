/*
 * Publishes a key combination as one int: the WPF Key value in the low bits, plus one high bit
 * each for Shift (0x10000), Control (0x20000) and Alt (0x40000).
 */
using Microsoft.Practices.Prism.PubSubEvents;
using System.Windows.Input;

namespace QuavaVex.Events
{
    public class AcceleratorForceKeyEvent : PubSubEvent<int>
    {
        const int KShift = 0x10000;
        const int KControl = 0x20000;
        const int KAlt = 0x40000;
        /// <summary>
        /// Any other modifier, such as Windows, is ignored. For a key k held with Control and Alt,
        /// the result is k + 0x60000.
        /// </summary>
        public static int KeyGestureToInt(KeyGesture keyinfo)
        {
            int val = (int)keyinfo.Key;

            if ((keyinfo.Modifiers & ModifierKeys.Shift) != 0)
            {
                val += KShift;
            }
            if ((keyinfo.Modifiers & ModifierKeys.Control) != 0)
            {
                val += KControl;
            }
            if ((keyinfo.Modifiers & ModifierKeys.Alt) != 0)
            {
                val += KAlt;
            }

            return val;
        }

        /// <summary>
        /// Builds the same encoding as KeyGestureToInt, so values made either way compare equal.
        /// </summary>
        public static int KeyAndFlagsToInt(Key key, bool shift = false, bool control = false, bool alt = false)
        {
            int val = (int)key;

            if (shift)
            {
                val += KShift;
            }
            if (control)
            {
                val += KControl;
            }
            if (alt)
            {
                val += KAlt;
            }

            return val;
        }
    }
}
