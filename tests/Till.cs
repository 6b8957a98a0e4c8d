using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelraRix.Eftpos;
using WelraRix.Eftpos.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraRix.Tests
{
    /// <summary>
    /// Plays the till in a test: settings with a folder of their own, the stand-in terminals'
    /// answer, the receipts handed over, and a user at the dialogs who closes every message box.
    /// </summary>
    public abstract class Till : IDisposable
    {
        protected readonly SettingsObj Settings = new SettingsObj
        {
            TillName = "Till 1",
            PrintDuplicateEftposReceipt = true,
            ResetDelaySeconds = 1,
            DataFolder = Path.Combine(Path.GetTempPath(), "WelraRixTests", Guid.NewGuid().ToString("N"))
        };
        protected readonly List<string> Receipts = new List<string>();
        /// <summary>Captions of the message boxes the user closed.</summary>
        protected readonly List<string> Boxes = new List<string>();

        protected Till()
        {
            Answer("approve");
        }

        public virtual void Dispose()
        {
            Answer(null);
            Environment.SetEnvironmentVariable("EFTPOS_STANDIN_INSTALLED", null);
        }

        protected static void Answer(string answer)
        {
            Environment.SetEnvironmentVariable("EFTPOS_STANDIN_ANSWER", answer);
        }

        protected string Log
        {
            get { return File.ReadAllText(Path.Combine(Settings.DataFolder, "Eftpos.log")); }
        }

        protected T Started<T>(T controller) where T : EftposControllerBase
        {
            controller.ReceiptToPrint += (sender, receipt) => Receipts.Add(receipt);
            Assert.Equal(EftposAction.eStatus.Successful, Run(controller, EftposAction.eAction.Initialise).EftposStatus);
            return controller;
        }

        protected EftposAction Run(EftposControllerBase controller, EftposAction.eAction toDo, decimal payment = 0, decimal cashout = 0, params Func<Form, bool>[] steps)
        {
            var action = new EftposAction { ActionToDo = toDo, AmountPayment = payment, AmountCashout = cashout };
            Run(controller, action, steps);
            return action;
        }

        /// <summary>Runs the action through DoTransaction, as the till does, while the user does the steps.</summary>
        protected void Run(EftposControllerBase controller, EftposAction action, params Func<Form, bool>[] steps)
        {
            var todo = new Queue<Func<Form, bool>>(steps);
            var started = DateTime.Now;
            using (var timer = new Timer { Interval = 30 })
            {
                timer.Tick += (sender, e) =>
                {
                    var forms = Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList();
                    var top = forms.LastOrDefault();
                    if (top == null)
                        return;
                    if (DateTime.Now - started > TimeSpan.FromSeconds(20))
                    {
                        Boxes.Add("timed out");
                        forms.ForEach(form => form.Close());
                    }
                    else if (top.GetType().Name == "MessageBoxForm")
                    {
                        Boxes.Add(top.Text);
                        top.Close();
                    }
                    else if (todo.Count > 0 && todo.Peek()(top))
                    {
                        todo.Dequeue();
                    }
                };
                timer.Start();
                controller.DoTransaction(action);
            }
            Assert.Empty(todo);
        }

        /// <summary>A step: presses the button once it is enabled on a T for which when holds.</summary>
        protected static Func<Form, bool> Press<T>(string button, Func<T, bool> when = null) where T : Form
        {
            return form =>
            {
                var dialog = form as T;
                if (dialog == null || !dialog.Enabled)
                    return false;
                var control = (Button)dialog.Controls.Find(button, true).Single();
                if (!control.Enabled || (when != null && !when(dialog)))
                    return false;
                control.PerformClick();
                return true;
            };
        }

        /// <summary>A step: does something once a T is shown.</summary>
        protected static Func<Form, bool> On<T>(Action<T> act) where T : Form
        {
            return form =>
            {
                if (!(form is T))
                    return false;
                act((T)form);
                return true;
            };
        }

        protected static string Display(Form form)
        {
            return form.Controls.Find("Message", true).Single().Text;
        }

        /// <summary>
        /// The user's part in a recovery: resets the sale the terminal has not answered, from when
        /// on the terminal answers, and closes the recovery once its outcome is shown and the
        /// receipts expected have come.
        /// </summary>
        protected Func<Form, bool>[] ResetAndRecover(int receipts = 0)
        {
            return new[]
            {
                Press<PurchaseRefundForm>("Reset", form => { Answer("approve"); return true; }),
                Press<RecoverTransactionForm>("Close", form => Display(form).StartsWith("Outcome") && Receipts.Count >= receipts)
            };
        }
    }
}
