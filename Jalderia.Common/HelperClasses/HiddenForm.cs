using System;
using System.Windows.Forms;

namespace Jalderia.Common.HelperClasses
{
    /// <summary>
    /// A window that is never shown: the scheduler's message pump runs it to hear of system time changes.
    /// </summary>
    public class HiddenForm : Form
    {
        /// <summary>
        /// Windows sends this message to top-level windows after the system time has been set.
        /// </summary>
        private const int WM_TIMECHANGE = 0x001E;

        /// <summary>
        /// Raised when the system time is changed.
        /// </summary>
        public event EventHandler OnSystemTimeChanged;

        /// <summary>
        /// The window handle exists: the form can be invoked.
        /// </summary>
        public bool IsLoaded { get; private set; }

        public HiddenForm()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
        }

        /// <summary>
        /// Passes false even when the form is shown, so it never appears. The handle is still
        /// created, so WndProc gets messages and the form can be invoked.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            base.SetVisibleCore(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsLoaded = true;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_TIMECHANGE && OnSystemTimeChanged != null)
            {
                OnSystemTimeChanged(this, EventArgs.Empty);
            }

            base.WndProc(ref m);
        }
    }
}
