using System.Windows.Threading;

namespace Dorvevik.Bootloader
{
    public class DispatcherHelper
    {
        /// <summary>
        /// Processes queued dispatcher work above Background priority, then returns, so the UI can
        /// repaint during long work on the UI thread. Must be called on a thread with a dispatcher.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            var exitOperation = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, exitFrameCallback, frame);

            Dispatcher.PushFrame(frame);

            // If the frame wasn't continued by our callback, 
            // Abort the exit operation to avoid leaving an orphan callback laying around
            if (exitOperation.Status != DispatcherOperationStatus.Completed)
            {
                exitOperation.Abort();
            }

        }

        private static DispatcherOperationCallback exitFrameCallback =
            new DispatcherOperationCallback(ExitFrame);

        // Exits the dispatcher frame
        private static object ExitFrame(object state)
        {
            DispatcherFrame frame = state as DispatcherFrame;
            frame.Continue = false;
            return null;
        }
    }
}
