// Stand-in for the monitor-control kit's EventWindowReceiver: the Windows Forms ApplicationContext
// that owns the kit's hidden window "HiddenEventWindow", run by the library with Application.Run.
// The library calls ExitThread from another thread. Mono ends a message loop only from the loop's own
// thread, by a quit message posted to the context's main form (without one, to a window of the first
// thread that used Windows Forms), so the hidden window is the main form and the exit is posted onto
// the loop through it.
using System;
using System.Windows.Forms;

namespace IXVEVO.ExternalDisplayControl.Utilities
{
    public class EventWindowReceiver : ApplicationContext
    {
        public const string WindowName = "HiddenEventWindow";

        public EventWindowReceiver()
            : base(new HiddenWindow())
        {
        }

        protected override void ExitThreadCore()
        {
            var window = MainForm;
            if (window != null && window.InvokeRequired)
            {
                window.BeginInvoke(new Action(ExitThreadCore));
                return;
            }
            base.ExitThreadCore();
        }

        private sealed class HiddenWindow : Form
        {
            public HiddenWindow()
            {
                Text = WindowName;
                ShowInTaskbar = false;
                _ = Handle; // the window belongs to the thread that runs the loop
            }

            protected override void SetVisibleCore(bool value)
            {
                base.SetVisibleCore(false);
            }
        }
    }
}
