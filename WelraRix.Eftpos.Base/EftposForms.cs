using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// What the three EFTPOS dialogs share: a message, a row of buttons, and the controller's work,
    /// started once the dialog is shown. The controller closes the dialog by setting DialogResult.
    /// An exception from that work closes it too, and ShowDialog throws it again to the caller.
    /// </summary>
    public abstract class EftposForm : Form
    {
        protected readonly EftposControllerBase Controller;
        protected readonly Label MessageLabel = new Label { Name = "Message", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private readonly FlowLayoutPanel _Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        private ExceptionDispatchInfo _Error;

        protected EftposForm(EftposControllerBase controller, string title)
        {
            Controller = controller;
            Text = title;
            ClientSize = new Size(380, 150);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            Controls.Add(MessageLabel);
            Controls.Add(_Buttons);
        }

        protected abstract void Start();

        protected Button AddButton(string text, Action click)
        {
            var button = new Button { Name = text, Text = text, AutoSize = true };
            button.Click += (sender, e) => Run(click);
            _Buttons.Controls.Add(button);
            return button;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run(Start);
        }

        private void Run(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                _Error = ExceptionDispatchInfo.Capture(ex);
                DialogResult = DialogResult.Abort;
            }
        }

        public new DialogResult ShowDialog()
        {
            var result = base.ShowDialog();
            if (_Error != null)
                _Error.Throw();
            return result;
        }
    }

    /// <summary>Waits for the terminal to finish an action that takes no amounts.</summary>
    public class SimpleActionForm : EftposForm
    {
        public SimpleActionForm(EftposControllerBase controller, EftposAction action)
            : base(controller, "EFTPOS " + action.ActionToDo)
        {
            MessageLabel.Text = "Waiting for the EFTPOS terminal...";
            AddButton("Cancel", controller.CancelSimpleAction);
        }

        protected override void Start()
        {
            Controller.ExecuteSimpleAction();
        }
    }

    /// <summary>
    /// Runs a sale or refund. Reset becomes available once the terminal has had
    /// Settings.ResetDelaySeconds to answer; the controller enables both buttons after a failure.
    /// </summary>
    public class PurchaseRefundForm : EftposForm
    {
        private readonly EftposAction _Action;
        private readonly Button _Reset;
        private readonly Button _TryAgain;
        private readonly Timer _ResetTimer = new Timer();

        public PurchaseRefundForm(EftposControllerBase controller, EftposAction action)
            : base(controller, "EFTPOS " + action.ActionToDo)
        {
            _Action = action;
            _Reset = AddButton("Reset", Reset);
            _TryAgain = AddButton("Try again", Start);
            _ResetTimer.Tick += ResetTimer_Tick;
        }

        public string FeedbackText
        {
            get { return MessageLabel.Text; }
            set { MessageLabel.Text = value; }
        }

        public bool ControlsEnabled
        {
            get { return _TryAgain.Enabled; }
            set { _Reset.Enabled = value; _TryAgain.Enabled = value; }
        }

        /// <summary>(Re)starts the wait after which Reset is offered.</summary>
        public void ConfigureResetTimer()
        {
            _ResetTimer.Stop();
            _ResetTimer.Interval = Math.Max(1, Controller.Settings.ResetDelaySeconds) * 1000;
            _ResetTimer.Start();
        }

        protected override void Start()
        {
            FeedbackText = string.Format("{0}: payment {1:0.00}, cash out {2:0.00}. Follow the EFTPOS terminal.",
                _Action.ActionToDo, _Action.AmountPayment, _Action.AmountCashout);
            ControlsEnabled = false;
            ConfigureResetTimer();
            Controller.ExecutePurchaseRefund();
        }

        private void ResetTimer_Tick(object sender, EventArgs e)
        {
            _ResetTimer.Stop();
            // The controller may have disabled the whole form while the terminal works.
            Enabled = true;
            _Reset.Enabled = true;
        }

        private void Reset()
        {
            _ResetTimer.Stop();
            Controller.CancelPurchaseRefund();
            DialogResult = DialogResult.Cancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _ResetTimer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Asks the terminal for the outcome of a sale and shows it until the user closes it.</summary>
    public class RecoverTransactionForm : EftposForm
    {
        private readonly bool _RunInitialiseNow;

        public RecoverTransactionForm(EftposControllerBase controller, EftposAction action, bool runInitialiseNow)
            : base(controller, "EFTPOS recovery " + action.IbisTxnRef)
        {
            _RunInitialiseNow = runInitialiseNow;
            AddButton("Close", () => DialogResult = DialogResult.OK);
            AddButton("Try again", Start);
        }

        protected override void Start()
        {
            MessageLabel.Text = "Asking the EFTPOS terminal for the outcome...";
            Controller.ExecuteRecovery(_RunInitialiseNow);
        }

        public void UpdateDisplay(EftposAction action)
        {
            MessageLabel.Text = string.Format("Outcome: {0}{1}{2}", action.EftposStatus, Environment.NewLine, action.Message);
        }
    }
}
