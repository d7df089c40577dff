using System.Windows.Forms;

namespace _lanbeTo
{
    /// <summary>
    /// Turns key events into the characters the text boxes take.
    /// </summary>
    public static class KeyState
    {
        // the digit of a top-row or keypad digit key; '_' for any other key.
        public static char ToChar(KeyEventArgs pE)
        {
            if (pE.KeyCode >= Keys.D0 && pE.KeyCode <= Keys.D9)
                return (char)('0' + (pE.KeyCode - Keys.D0));
            if (pE.KeyCode >= Keys.NumPad0 && pE.KeyCode <= Keys.NumPad9)
                return (char)('0' + (pE.KeyCode - Keys.NumPad0));
            return '_';
        }
    }
}
