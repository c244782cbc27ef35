/*
 * Writes one diagnostic line to standard error: the category, a space, then the message.
 */
using System;

namespace DataMan.Diagnostics
{
    public static class NiwDebug
    {
        public static void WriteLine(string message, string category)
        {
            Console.Error.WriteLine(category + " " + message);
        }
    }
}
