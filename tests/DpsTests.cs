using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AxDPSEFTXLib;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.DPS;
using Xunit;
using eAction = WelraRix.Eftpos.Base.EftposAction.eAction;
using eStatus = WelraRix.Eftpos.Base.EftposAction.eStatus;

namespace WelraRix.Tests
{
    public class DpsTests : Till
    {
        /// <summary>
        /// Passes the new controller through Till.Started before any test touches it.
        /// </summary>
        private DpsController Controller()
        {
            return Started(new DpsController(Settings));
        }

        [Fact]
        public void Initialise_wires_the_events_and_the_terminal_s_ready_state_follows()
        {
            using (var controller = Controller())
            {
                // The controller is not initialised until the first Logon has run, so that Logon
                // sets both IsInitialised and HasLoggedOn.
                Assert.False(controller.IsInitialised);
                Assert.Equal(eStatus.OK, Run(controller, eAction.Logon).EftposStatus);
                Assert.True(controller.IsInitialised);
                Assert.True(controller.HasLoggedOn);
            }
        }

        [Fact]
        public void Logon_the_terminal_fails_is_an_error_with_the_error_box()
        {
            using (var controller = Controller())
            {
                // Under decline the failed logon raises exactly one box titled "Eftpos error", and
                // LastMessage holds the terminal's response text "DECLINED".
                Answer("decline");
                Assert.Equal(eStatus.Error, Run(controller, eAction.Logon).EftposStatus);
                Assert.False(controller.HasLoggedOn);
                Assert.Equal(new[] { "Eftpos error" }, Boxes);
                Assert.Equal("DECLINED", controller.LastMessage);
            }
        }

        [Fact]
        public void GetLastTransaction_and_GetLastReceipt_hand_over_the_last_sale_s_receipt()
        {
            using (var controller = Controller())
            {
                // Even with the duplicate receipt turned off, the sale and the GetLastReceipt
                // reprint together add up to three receipts, all with one text.
                Settings.PrintDuplicateEftposReceipt = false;
                var sale = Run(controller, eAction.Purchase, 12.50m);
                // The check is tied to the sale only through IbisTxnRef; a matching ProviderTxnRef
                // shows that the terminal's last transaction was found for it.
                var check = new EftposAction { ActionToDo = eAction.GetLastTransaction, IbisTxnRef = sale.IbisTxnRef };
                Run(controller, check);
                Assert.Equal(eStatus.OK, check.EftposStatus);
                Assert.Equal(sale.ProviderTxnRef, check.ProviderTxnRef);
                Assert.Equal(eStatus.OK, Run(controller, eAction.GetLastReceipt).EftposStatus);
                Assert.Equal(3, Receipts.Count);
                Assert.Single(Receipts.Distinct());
            }
        }

        [Theory]
        [InlineData(eAction.Settlement)]
        [InlineData(eAction.Reconciliation)]
        public void Settlement_opens_the_terminal_s_maintenance(eAction toDo)
        {
            using (var controller = Controller())
            {
                string screen = null;
                // On<Form> gives Run a handler that records the title of the form it receives and
                // closes that form.
                var action = Run(controller, toDo, 0, 0, On<Form>(form => { screen = form.Text; form.Close(); }));
                Assert.Equal(eStatus.OK, action.EftposStatus);
                // Settlement and Reconciliation both open this same maintenance screen.
                Assert.Equal("DPS terminal maintenance (stand-in)", screen);
            }
        }

        [Fact]
        public void UploadOfflineTransaction_is_skipped()
        {
            using (var controller = Controller())
            {
                Assert.Equal(eStatus.OK, Run(controller, eAction.UploadOfflineTransaction).EftposStatus);
                Assert.Contains("Skipped - UploadOfflineTransaction", Log);
            }
        }

        [Theory]
        [InlineData(eAction.Purchase, 12.50, 5, "Purchase", 12.50)]
        [InlineData(eAction.MerchantPurchase, 30, 0, "Purchase", 30)]
        [InlineData(eAction.Refund, -12.50, 0, "Refund", -12.50)]
        public void Sale_hands_over_its_wrapped_receipt_and_the_customer_copy(eAction toDo, decimal payment, decimal cashout, string txnType, decimal paid)
        {
            using (var controller = Controller())
            {
                var sale = Run(controller, toDo, payment, cashout);
                Assert.Equal(eStatus.OK, sale.EftposStatus);
                // Amounts are logged unsigned with two decimals, so the -12.50 refund logs
                // "TxnType:Refund  AmtPurchase:12.50  AmtCash:0.00", while AmountPayment keeps the
                // sign; MerchantPurchase logs as Purchase.
                Assert.Contains(string.Format("TxnType:{0}  AmtPurchase:{1:0.00}  AmtCash:{2:0.00}", txnType, Math.Abs(payment), cashout), Log);
                Assert.Equal(paid, sale.AmountPayment);
                Assert.Equal(cashout, sale.AmountCashout);
                Assert.Equal("EFTPOS", sale.CardType);
                // The provider reference is the terminal's own numeric reference.
                Assert.Matches("^[0-9]+$", sale.ProviderTxnRef);
                // The receipt and its customer copy are two identical texts, each ending in a
                // newline.
                Assert.Equal(2, Receipts.Count);
                Assert.Equal(Receipts[0], Receipts[1]);
                Assert.EndsWith(Environment.NewLine, Receipts[0]);
                var lines = Receipts[0].Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.All(lines, line => Assert.Equal(24, line.Length));
                Assert.Contains(lines, line => line.Trim() == "AMOUNT " + Math.Abs(payment).ToString("0.00"));
            }
        }

        [Fact]
        public void Signed_receipt_gets_no_customer_copy()
        {
            using (var controller = Controller())
            {
                Answer("signature");
                // VISA is what StandIn.CardType gives for the signature answer, and a signed-for
                // sale hands over only one receipt, with no customer copy.
                Assert.Equal("VISA", Run(controller, eAction.Purchase, 12.50m).CardType);
                Assert.Single(Receipts);
            }
        }

        [Fact]
        public void Declined_sale_is_an_error_with_the_terminal_s_response()
        {
            using (var controller = Controller())
            {
                Answer("decline");
                var sale = Run(controller, eAction.Purchase, 12.50m);
                Assert.Equal(eStatus.Error, sale.EftposStatus);
                // The message is the terminal's response text, and InTransaction false shows the
                // declined sale is not left open.
                Assert.Equal("DECLINED", sale.Message);
                Assert.False(sale.InTransaction);
            }
        }

        [Theory]
        [InlineData("lost", eStatus.OK, 2)]
        [InlineData("none", eStatus.Error, 0)]
        public void Sale_left_in_progress_is_recovered_only_by_its_reference(string answer, eStatus outcome, int receipts)
        {
            using (var controller = Controller())
            {
                // The 30 sale leaves a finished transaction on the terminal before the answer
                // changes, and its receipts are cleared so that only the second sale's receipts
                // are counted.
                Run(controller, eAction.Purchase, 30);
                Receipts.Clear();
                Answer(answer);
                // Under lost the terminal approves 12.50 but the till never hears back, and
                // recovery gives OK with the sale's two receipts. Under none the terminal does
                // nothing and the 30 sale stays its last transaction, so Error with no receipts
                // shows that this earlier sale is not taken for the new one.
                var sale = Run(controller, eAction.Purchase, 12.50m, 0, ResetAndRecover(receipts));
                Assert.Equal(outcome, sale.EftposStatus);
                Assert.Equal(receipts, Receipts.Count);
            }
        }

        [Fact]
        public void Dispose_unwires_the_events()
        {
            var controller = Controller();
            // The host is read through reflection from the private EFTPOSCtrlForm field before
            // Dispose, so that its control can still be inspected afterwards.
            var host = (OcxHost)typeof(DpsController).GetField("EFTPOSCtrlForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            controller.Dispose();
            Assert.False(controller.ActiveXLoadSuccessful);
            // A field-like event is stored in a private field of the same name, so a null
            // AuthorizeEvent means no handler is left subscribed.
            Assert.Null(typeof(AxDpsEftX).GetField("AuthorizeEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.DpsOcx));
        }

        [Theory]
        [InlineData(eAction.LogoffLogon, "DpsOcx_LogonDoneEvent")]
        [InlineData(eAction.LogoffLogonWithSettlement, "DpsOcx_SettlementDoneEvent")]
        public void Logoff_actions_run_on_the_terminal(eAction toDo, string answeredBy)
        {
            using (var controller = Controller())
            {
                // Each logoff action is answered by its own terminal event, named in the log, and
                // shows no box.
                Assert.Equal(eStatus.OK, Run(controller, toDo).EftposStatus);
                Assert.Contains(answeredBy, Log);
                Assert.Empty(Boxes);
            }
        }
    }
}
