/*
 * Drives SmartlinkController through the Till base class. Each test builds a controller that has
 * already completed Initialise, then runs EftposActions through DoTransaction while the base
 * class's timer closes message boxes and presses dialog buttons. Each test then checks the
 * action's status, the Eftpos.log written in the test's own data folder, and the captured box
 * captions. Answer sets a process-wide environment variable that picks how the terminal responds,
 * and it starts as approve for every test. The assembly runs tests one at a time, and using blocks
 * dispose each controller before the next test begins.
 */
using System.Reflection;
using Provenco.Payments.VTS.R100.Client.POSLib32;
using Provenco.Payments.VTS.R100.Client.POSLibCommon;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.Smartpay;
using Xunit;
using eAction = WelraRix.Eftpos.Base.EftposAction.eAction;
using eStatus = WelraRix.Eftpos.Base.EftposAction.eStatus;

namespace WelraRix.Tests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a new Settings object with its own
    /// data folder.
    /// </summary>
    public class SmartpayTests : Till
    {
        private SmartlinkController Controller()
        {
            // Started asserts that Initialise succeeded, so a controller that fails to start fails
            // the test here.
            return Started(new SmartlinkController(Settings));
        }

        [Fact]
        public void Initialise_starts_the_agent()
        {
            using (var controller = Controller())
            {
                Assert.True(controller.IsInitialised);
            }
        }

        [Theory]
        [InlineData(eAction.Logon, "Acquirer.Logon")]
        [InlineData(eAction.SettlementCutoff, "Acquirer.Settlement.Cutover")]
        [InlineData(eAction.TxStatusInquiry, "Acquirer.Settlement.Inquiry")]
        [InlineData(eAction.SelectAcquirer, "Acquirer.Select")]
        [InlineData(eAction.SelectTerminal, "Terminal.Select")]
        [InlineData(eAction.ReprintReceipt, "Journal.ReprintReceipt")]
        [InlineData(eAction.UploadOfflineTransactions, "Acquirer.UploadOfflineTxs")]
        public void Admin_action_sends_its_function(eAction toDo, string function)
        {
            using (var controller = Controller())
            {
                // Each admin action must write its function to the log and report it as approved.
                // Only Logon sets HasLoggedOn, and no message box may appear.
                var action = Run(controller, toDo);
                Assert.Equal(eStatus.Successful, action.EftposStatus);
                Assert.Equal(function + " APPROVED", action.Message);
                Assert.Contains("Function=" + function, Log);
                Assert.Equal(toDo == eAction.Logon, controller.HasLoggedOn);
                Assert.Empty(Boxes);
            }
        }

        [Fact]
        public void Admin_action_fails_with_the_error_box_when_the_session_will_not_open()
        {
            // With an empty till name the session does not open, and the failure shows a single
            // "EFTPOS error" box.
            Settings.TillName = "";
            using (var controller = Controller())
            {
                Assert.Equal(eStatus.Failed, Run(controller, eAction.Logon).EftposStatus);
                Assert.Equal(new[] { "EFTPOS error" }, Boxes);
                Assert.StartsWith("Open session failed", controller.LastMessage);
            }
        }

        [Fact]
        public void Admin_action_the_terminal_refuses_fails()
        {
            using (var controller = Controller())
            {
                // A declined admin action also shows the error box and does not count as a logon.
                Answer("decline");
                Assert.Equal(eStatus.Failed, Run(controller, eAction.SettlementCutoff).EftposStatus);
                Assert.Equal(new[] { "EFTPOS error" }, Boxes);
                Assert.False(controller.HasLoggedOn);
            }
        }

        /// <summary>
        /// Amounts are sent in cents: 12.50 becomes 1250, and with 20 cash out the total is 1250 +
        /// 2000 = 3250 under PurchasePlusCash. A payment of -15 goes as Card.Refund with 1500,
        /// while the action still reports -15.
        /// </summary>
        [Theory]
        [InlineData(eAction.PaymentAmount, 12.50, 0, "Card.Purchase", "Amount.Total=1250", 12.50, 0)]
        [InlineData(eAction.PaymentAmount, 12.50, 20, "Card.PurchasePlusCash", "Amount.Cash=2000, Amount.Total=3250", 12.50, 20)]
        [InlineData(eAction.CashoutOnEftpos, 0, 20, "Card.CashAdvance", "Amount.Cash=2000, Amount.Total=2000", 0, 20)]
        [InlineData(eAction.CashoutAndPurchase, -15, 0, "Card.Refund", "Amount.Total=1500", -15, 0)]
        public void Sale_is_sent_in_cents_and_read_back(eAction toDo, decimal payment, decimal cashout, string function, string amounts, decimal paid, decimal cash)
        {
            using (var controller = Controller())
            {
                var sale = Run(controller, toDo, payment, cashout);
                Assert.Equal(eStatus.Successful, sale.EftposStatus);
                Assert.Contains("Function=" + function + ", " + amounts, Log);
                Assert.Equal(paid, sale.AmountPayment);
                Assert.Equal(cash, sale.AmountCashout);
                Assert.Equal("EFTPOS", sale.CardType);
                Assert.NotEmpty(sale.ProviderTxnRef);
            }
        }

        [Theory]
        [InlineData("approve", false, 1)]
        [InlineData("signature", true, 0)]
        public void Duplicate_receipt_follows_a_sale_unless_it_was_signed(string answer, bool signed, int reprints)
        {
            using (var controller = Controller())
            {
                Answer(answer);
                // PrintDuplicateEftposReceipt is on in the base settings, so an unsigned approved
                // sale is followed by one reprint.
                var sale = Run(controller, eAction.PaymentAmount, 12.50m);
                Assert.Equal(eStatus.Successful, sale.EftposStatus);
                Assert.Equal(signed, sale.IsSignedReceipt);
                var log = Log;
                var reprint = "sending: Function=Journal.ReprintReceipt";
                // Counts occurrences: the length removed by deleting every marker, divided by the
                // marker's length, gives the number of reprints sent.
                Assert.Equal(reprints, (log.Length - log.Replace(reprint, "").Length) / reprint.Length);
            }
        }

        [Fact]
        public void Declined_sale_keeps_the_form_open_with_the_reason_until_reset()
        {
            using (var controller = Controller())
            {
                Answer("decline");
                string feedback = null;
                // Reset is pressed only once the feedback text mentions "declined", which is
                // captured on the way. Recovery is then closed when its message starts with
                // "Outcome"; if either step never runs, Run's final check on the queue fails.
                var sale = Run(controller, eAction.PaymentAmount, 12.50m, 0,
                    Press<PurchaseRefundForm>("Reset", form => (feedback = form.FeedbackText).Contains("declined")),
                    Press<RecoverTransactionForm>("Close", form => Display(form).StartsWith("Outcome")));
                Assert.Equal("The card was declined by the EFTPOS provider.", feedback);
                Assert.Equal(eStatus.Failed, sale.EftposStatus);
                Assert.False(sale.InTransaction);
            }
        }

        [Fact]
        public void Zero_sale_is_not_sent_to_the_terminal()
        {
            using (var controller = Controller())
            {
                // No Card function may be logged; ResetAndRecover is supplied so the sale form
                // does not wait for the user.
                var sale = Run(controller, eAction.PaymentAmount, 0, 0, ResetAndRecover());
                Assert.DoesNotContain("sending: Function=Card.", Log);
                Assert.NotEqual(eStatus.Successful, sale.EftposStatus);
            }
        }

        [Fact]
        public void Sale_whose_answer_was_lost_is_recovered_by_its_reference()
        {
            using (var controller = Controller())
            {
                // The reset step switches the answer back to approve, and the sale is then found
                // through Journal.GetTransResult.
                Answer("lost");
                var sale = Run(controller, eAction.PaymentAmount, 12.50m, 0, ResetAndRecover());
                Assert.Equal(eStatus.Successful, sale.EftposStatus);
                Assert.Equal(12.50m, sale.AmountPayment);
                Assert.Contains("Function=Journal.GetTransResult", Log);
            }
        }

        [Fact]
        public void Sale_the_terminal_never_took_is_not_matched_to_the_one_before()
        {
            using (var controller = Controller())
            {
                // The first approved sale of 30 leaves an earlier transaction on record, which the
                // unanswered 12.50 sale must not be matched to.
                Assert.Equal(eStatus.Successful, Run(controller, eAction.PaymentAmount, 30m).EftposStatus);
                Answer("none");
                var sale = Run(controller, eAction.PaymentAmount, 12.50m, 0, ResetAndRecover());
                Assert.Equal(eStatus.Failed, sale.EftposStatus);
            }
        }

        [Fact]
        public void Cancelling_the_dialog_ends_the_session()
        {
            using (var controller = Controller())
            {
                Answer("none");
                // With no answer the Logon dialog stays open until Cancel is pressed; the action
                // stays InProgress and the session field ends up null.
                var action = Run(controller, eAction.Logon, 0, 0, Press<SimpleActionForm>("Cancel"));
                Assert.Equal(eStatus.InProgress, action.EftposStatus);
                Assert.Equal(new[] { "EFTPOS error" }, Boxes);
                Assert.Equal("CancelSimpleAction: Cancelled by user", controller.LastMessage);
                Assert.Null(Session(controller));
            }
        }

        [Fact]
        public void Dispose_closes_the_session_and_finalises_the_agent()
        {
            var controller = Controller();
            // This controller is not in a using block, so Dispose is called explicitly between the
            // two checks on the session. Afterwards the agent throws InvalidOperationException on
            // CreateSession.
            Run(controller, eAction.Logon);
            var session = Session(controller);
            Assert.True(session.IsOpen);
            controller.Dispose();
            Assert.False(session.IsOpen);
            Assert.Throws<System.InvalidOperationException>(() => ServerAgent.CreateSession());
        }

        private static ITerminalSession Session(SmartlinkController controller)
        {
            // Reads the private _Session field by reflection; a renamed field makes GetField
            // return null and this call throw.
            return (ITerminalSession)typeof(SmartlinkController).GetField("_Session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
        }
    }
}
