using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AxENZEFTLib;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.EftposNZ;
using Xunit;
using eAction = WelraRix.Eftpos.Base.EftposAction.eAction;
using eStatus = WelraRix.Eftpos.Base.EftposAction.eStatus;

namespace WelraRix.Tests
{
    public class EftposNZTests : Till
    {
        /// <summary>
        /// Passes the new controller through Till.Started, which leaves it already initialised.
        /// </summary>
        private EnzEftController Controller()
        {
            return Started(new EnzEftController(Settings));
        }

        [Fact]
        public void Initialise_fetches_the_merchants_and_wires_the_events_once()
        {
            using (var controller = Controller())
            {
                // Initialise runs a second time here, and the 10 sale still gives exactly two
                // receipts. This shows the events were not wired again, because a handler added
                // twice would run twice for each event and the sale would give more than two
                // receipts.
                Assert.True(controller.IsInitialised);
                Run(controller, eAction.Initialise);
                Assert.Equal(eStatus.Successful, Run(controller, eAction.Goods, 10).EftposStatus);
                Assert.Equal(2, Receipts.Count);
            }
        }

        [Theory]
        [InlineData(eAction.ControlPanel)]
        [InlineData(eAction.SettlementEnquiry)]
        [InlineData(eAction.SettlementCutover)]
        [InlineData(eAction.ReprintReceipt)]
        public void Simple_action_takes_the_terminal_s_response(eAction toDo)
        {
            using (var controller = Controller())
            {
                // All four actions succeed with the terminal's text APPROVED. Only ControlPanel
                // marks the controller as logged on, and it alone prints no receipt.
                var action = Run(controller, toDo);
                Assert.Equal(eStatus.Successful, action.EftposStatus);
                Assert.Equal("APPROVED", action.Message);
                Assert.Equal(toDo == eAction.ControlPanel, controller.HasLoggedOn);
                Assert.Equal(toDo == eAction.ControlPanel ? 0 : 1, Receipts.Count);
                Assert.Empty(Boxes);
            }
        }

        [Fact]
        public void Simple_action_the_terminal_fails_is_incomplete_with_the_error_box()
        {
            using (var controller = Controller())
            {
                // A decline is Incomplete, leaves HasLoggedOn false, raises the one "Eftpos error"
                // box and sets LastMessage to DECLINED.
                Answer("decline");
                var action = Run(controller, eAction.ControlPanel);
                Assert.Equal(eStatus.Incomplete, action.EftposStatus);
                Assert.False(controller.HasLoggedOn);
                Assert.Equal(new[] { "Eftpos error" }, Boxes);
                Assert.Equal("DECLINED", controller.LastMessage);
            }
        }

        [Fact]
        public void CheckTransaction_finds_the_till_s_last_sale()
        {
            using (var controller = Controller())
            {
                // The sale is 12.50 with 5 cash out; the check, which holds only IbisTxnRef, gets
                // both amounts back.
                var sale = Run(controller, eAction.Goods, 12.50m, 5);
                var check = new EftposAction { ActionToDo = eAction.CheckTransaction, IbisTxnRef = sale.IbisTxnRef };
                Run(controller, check);
                Assert.Equal(eStatus.Successful, check.EftposStatus);
                Assert.Equal(12.50m, check.AmountPayment);
                Assert.Equal(5m, check.AmountCashout);
            }
        }

        [Fact]
        public void UploadOfflineTransactions_is_skipped()
        {
            using (var controller = Controller())
            {
                // The skipped action still counts as Successful, and only the log records the
                // skip.
                Assert.Equal(eStatus.Successful, Run(controller, eAction.UploadOfflineTransactions).EftposStatus);
                Assert.Contains("Skipped - UploadOfflineTransaction not supported by EftposNZ", Log);
            }
        }

        [Theory]
        [InlineData(eAction.Goods, 12.50, 5, "P", 12.50)]
        [InlineData(eAction.Services, 30, 0, "P", 30)]
        [InlineData(eAction.Refund, -25, 0, "R", -25)]
        public void Sale_hands_over_its_receipt_and_the_duplicate(eAction toDo, decimal payment, decimal cashout, string txnType, decimal paid)
        {
            using (var controller = Controller())
            {
                var sale = Run(controller, toDo, payment, cashout);
                Assert.Equal(eStatus.Successful, sale.EftposStatus);
                // The type is logged as one letter, P for Goods and Services and R for the refund.
                // The amount is unsigned, so the expected text for the -25 refund is
                // "AmtPurchase:25" while AmountPayment keeps -25.
                Assert.Contains("TxnType:" + txnType + "  AmtPurchase:" + Math.Abs(payment), Log);
                Assert.Equal(paid, sale.AmountPayment);
                Assert.Equal(cashout, sale.AmountCashout);
                Assert.Equal("EFTPOS", sale.CardType);
                // EftposNZ uses the till's own reference as its provider reference.
                Assert.Equal(sale.IbisTxnRef, sale.ProviderTxnRef);
                Assert.Equal(2, Receipts.Count);
                Assert.Contains("AMOUNT " + Math.Abs(payment).ToString("0.00"), Receipts[0]);
            }
        }

        [Fact]
        public void Signed_receipt_is_handed_over_once()
        {
            using (var controller = Controller())
            {
                Answer("signature");
                Assert.Equal("VISA", Run(controller, eAction.Goods, 12.50m).CardType);
                // VISA comes from the signature answer, and a signed sale is handed over as one
                // receipt, without the duplicate.
                Assert.Single(Receipts);
            }
        }

        [Fact]
        public void Declined_sale_is_incomplete_with_the_terminal_s_response()
        {
            using (var controller = Controller())
            {
                Answer("decline");
                var sale = Run(controller, eAction.Goods, 12.50m);
                // A declined sale ends Incomplete rather than Error, with DECLINED as its message
                // and no transaction left open.
                Assert.Equal(eStatus.Incomplete, sale.EftposStatus);
                Assert.Equal("DECLINED", sale.Message);
                Assert.False(sale.InTransaction);
            }
        }

        [Theory]
        [InlineData("lost", eStatus.Successful, 2)]
        [InlineData("none", eStatus.Incomplete, 0)]
        public void Sale_left_in_progress_is_recovered_only_by_its_reference(string answer, eStatus outcome, int receipts)
        {
            using (var controller = Controller())
            {
                // The 30 sale becomes the terminal's last transaction, and its receipts are
                // cleared so that only the second sale's receipts are counted.
                Run(controller, eAction.Goods, 30);
                Receipts.Clear();
                Answer(answer);
                // Under lost the approved 12.50 sale is recovered with its two receipts. Under
                // none the 30 sale is still the terminal's last transaction, and the Incomplete
                // outcome with no receipts shows it is not taken for this sale.
                var sale = Run(controller, eAction.Goods, 12.50m, 0, ResetAndRecover(receipts));
                Assert.Equal(outcome, sale.EftposStatus);
                // Whether recovered or not, the action keeps the 12.50 it asked for, not the 30 of
                // the earlier sale.
                Assert.Equal(12.50m, sale.AmountPayment);
                Assert.Equal(receipts, Receipts.Count);
            }
        }

        [Fact]
        public void Missing_control_software_is_reported_and_initialise_is_incomplete()
        {
            Environment.SetEnvironmentVariable("EFTPOS_STANDIN_INSTALLED", "no");
            // A Windows Forms timer ticks on the UI thread even while a modal box runs its message
            // loop. It can therefore record and close each box the constructor shows, which would
            // otherwise wait for a click.
            using (var timer = new Timer { Interval = 30 })
            {
                timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList().ForEach(form => { Boxes.Add(form.Text); form.Close(); });
                timer.Start();
                using (var controller = new EnzEftController(Settings))
                {
                    // Building the controller raised exactly one box, titled Error.
                    Assert.Equal(new[] { "Error" }, Boxes);
                    Assert.False(controller.ActiveXLoadSuccessful);
                    var initialise = new EftposAction { ActionToDo = eAction.Initialise };
                    // Initialise throws, yet it still marks the action Incomplete and leaves the
                    // controller uninitialised.
                    Assert.ThrowsAny<Exception>(() => Run(controller, initialise));
                    Assert.Equal(eStatus.Incomplete, initialise.EftposStatus);
                    Assert.False(controller.IsInitialised);
                }
            }
        }

        [Fact]
        public void Dispose_unwires_the_events()
        {
            var controller = Controller();
            // The host is read from the private EFTPOSCtrlForm field before Dispose, so that its
            // control can still be inspected afterwards.
            var host = (OcxHost)typeof(EnzEftController).GetField("EFTPOSCtrlForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            controller.Dispose();
            Assert.False(controller.ActiveXLoadSuccessful);
            // A field-like event is stored in a private field of the same name, so a null
            // TransactionEvent means no handler is left subscribed.
            Assert.Null(typeof(AxENZEFT).GetField("TransactionEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.EFTPOSCtrl));
        }

        [Fact]
        public void DisplayLogs_ends_in_the_code_s_own_exception()
        {
            using (var controller = Controller())
            {
                // DisplayLogs ends in the controller's own exception with this exact message, and
                // no visible form is left behind.
                Assert.Equal("Unknown transaction type: DisplayLogs", Assert.Throws<Exception>(() => Run(controller, eAction.DisplayLogs)).Message);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form.Visible);
            }
        }
    }
}
