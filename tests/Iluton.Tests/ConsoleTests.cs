/*
 * Drives the console's WarningLock singleton from the test thread. It counts timeout events,
 * shortens the countdown, and checks two cases: showing and then hiding the warning fires nothing,
 * while showing it and waiting fires the event once and leaves it hidden. Pump takes the place of
 * a message loop so the warning's queued work runs during the waits.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Com.Ixrevio.Iluton.IlutonConsole;
using Xunit;

namespace Iluton.Tests
{
    // The console is WPF and does not load under Mono; its WinForms warning does (under Xvfb).
    public class ConsoleTests
    {
        /// <summary>
        /// Processes pending Windows messages every 20 ms until the given time has passed. The test
        /// thread runs no message loop of its own, so the warning can only advance inside these
        /// calls.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        [Fact]
        public void WarningCountsDownToTheLockAndHidingItCancels()
        {
            int locks = 0;
            Action onTimeout = () => locks++;
            WarningLock.Instance.WarningLockTimeout += onTimeout;
            // Shortened so that the timeout falls inside the 2.5 s pump below.
            WarningLock.Instance.COUNTDOWN_MAX = 1;
            try
            {
                WarningLock.Instance.Show();
                WarningLock.Instance.Hide();
                Pump(1500);
                Assert.Equal(0, locks);

                WarningLock.Instance.Show();
                Pump(2500);
                Assert.Equal(1, locks);
                Assert.False(WarningLock.Instance.Visible);
            }
            finally
            {
                // Instance is shared by the whole test process, so the handler is removed even
                // when an assert fails.
                WarningLock.Instance.WarningLockTimeout -= onTimeout;
            }
        }
    }
}
