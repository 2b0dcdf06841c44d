/*
 * Keeps a counter that a periodic 10 ms timer increments, so GetTick roughly measures elapsed
 * ten-millisecond units since StartTick.
 */
namespace PeldaVio
{
    class GlobalUtils
    {
        private static uint tick;
        private static HighPrecisionTimer highPrecisionTimer;

        public static void StartTick()
        {
            tick = 0;
            highPrecisionTimer = new HighPrecisionTimer(10, TickAction);
        }

        public static void TickAction()
        {
            tick++;
        }

        public static uint GetTick()
        {
            return tick;
        }
    }
}
