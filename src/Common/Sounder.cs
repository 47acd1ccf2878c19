using System;

namespace PelteTor.Common
{
    /// <summary>
    /// The host's own beeper: one short tone on the console (CBoard beeps at start and on a
    /// button press).
    /// </summary>
    public static class Sounder
    {
        public static void Beep()
        {
            Console.Beep();
        }
    }
}
