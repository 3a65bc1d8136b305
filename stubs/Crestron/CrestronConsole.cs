/*
 * Stand-in for the host control system's console (the host program is not rebuilt here): lines go
 * to standard output, and a control-system command is answered with the reply text the host was
 * given in ControlSystemReply.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>The text the control system answers every command with; null answers nothing.</summary>
        public static string ControlSystemReply;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            reply = ControlSystemReply ?? string.Empty;
            return ControlSystemReply != null;
        }
    }
}
