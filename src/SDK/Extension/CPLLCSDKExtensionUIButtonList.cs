/*
 * A list of buttons drawn on a panel: up to number buttons for the item, each pressed or not.
 * The interlock list keeps exactly one button pressed, the current mode.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        // what the list is drawn on and with, and the item it lists
        private readonly object panel;
        private readonly string coverType;
        private readonly int size;
        private readonly string item;
        // the most buttons the list holds
        private readonly int number;
        // button name -> pressed, in the order the buttons were added
        protected readonly List<KeyValuePair<string, bool>> buttons = new List<KeyValuePair<string, bool>>();

        public CPLLCSDKExtensionUIButtonList(object panel, string coverType, int size, string item, int number)
        {
            this.panel = panel;
            this.coverType = coverType;
            this.size = size;
            this.item = item;
            this.number = number;
        }

        // presses the button, adding it while the list has room; false when there is none
        protected bool press(string name, bool pressed)
        {
            int at = buttons.FindIndex(b => b.Key == name);
            if (at < 0)
            {
                if (buttons.Count >= number) { return false; }
                buttons.Add(new KeyValuePair<string, bool>(name, pressed));
                return true;
            }
            buttons[at] = new KeyValuePair<string, bool>(name, pressed);
            return true;
        }

        protected IEnumerable<string> pressed() { return buttons.Where(b => b.Value).Select(b => b.Key); }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(object panel, string coverType, int size, string item, int number)
            : base(panel, coverType, size, item, number)
        {
        }

        // the pressed button, null when none is
        public string Current { get { lock (buttons) { return pressed().FirstOrDefault(); } } }

        // presses the mode's button and releases every other one
        public void setMode(string mode)
        {
            lock (buttons)
            {
                if (string.IsNullOrEmpty(mode) || !press(mode, true)) { return; }
                foreach (string other in buttons.Select(b => b.Key).Where(k => k != mode).ToList()) { press(other, false); }
            }
        }
    }
}
