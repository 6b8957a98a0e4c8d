// STAND-IN for AxDPSEFTXLib, the interop wrapper of the DPS terminal's ActiveX control, which no
// registry serves. Only the members DpsController and OcxHost use; it answers from what was set,
// per EFTPOS_STANDIN_ANSWER (see StandIn.cs). DoMaint, the terminal's own maintenance screen, is a
// plain window here.
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Stubs;

namespace AxDPSEFTXLib
{
    public class AxDpsEftX : TerminalControl
    {
        public event EventHandler AuthorizeEvent;
        public event EventHandler OutputReceiptEvent;
        public event EventHandler GetLastReceiptEvent;
        public event EventHandler GetLastTransactionEvent;
        public event EventHandler SettlementDoneEvent;
        public event EventHandler LogonDoneEvent;
        public event EventHandler StatusChangedEvent;
        public event EventHandler OnlineEvent;

        public AxDpsEftX()
        {
            ReceiptWidth = 24;
        }

        public string TxnType { get; set; }
        /// <summary>Amounts are text such as "12.50".</summary>
        public string Amount { get; set; }
        public string AmountCashOut { get; set; }
        public string TxnRef { get; set; }
        public bool Success { get; private set; }
        public bool Authorized { get; private set; }
        public string ResponseText { get; private set; }
        public string CardType { get; private set; }
        public int Stan { get; private set; }
        /// <summary>Lines of ReceiptWidth characters, run together.</summary>
        public string Receipt { get; private set; }
        public int ReceiptWidth { get; private set; }
        /// <summary>Set once the terminal is online, which it goes at the first request.</summary>
        public bool Ready { get; private set; }

        public void DoAuthorize()
        {
            DpsRequest("DoAuthorize", true, () =>
            {
                Success = true;
                Authorized = StandIn.Approves;
                ResponseText = StandIn.Response;
                CardType = StandIn.CardType;
                Stan++;
                var lines = StandIn.ReceiptLines(TxnType.ToUpperInvariant(), decimal.Parse(Amount, CultureInfo.InvariantCulture), decimal.Parse(AmountCashOut, CultureInfo.InvariantCulture));
                Receipt = string.Concat(lines.Select(line => line.PadRight(ReceiptWidth)));
                KeepAsLast("TxnType", "Amount", "AmountCashOut", "TxnRef", "Authorized", "ResponseText", "CardType", "Stan", "Receipt");
            }, () => Fire(OutputReceiptEvent), () => Fire(AuthorizeEvent));
        }

        public void DoLogon()
        {
            DpsRequest("DoLogon", false, () => { Success = StandIn.Approves; ResponseText = StandIn.Response; }, () => Fire(LogonDoneEvent));
        }

        public void DoSettlement()
        {
            DpsRequest("DoSettlement", false, () => { Success = StandIn.Approves; ResponseText = StandIn.Response; }, () => Fire(SettlementDoneEvent));
        }

        public void DoGetLastTransaction()
        {
            DpsRequest("DoGetLastTransaction", false, () =>
            {
                Success = true;
                if (!RecallLast())
                {
                    Authorized = false;
                    TxnRef = "";
                    ResponseText = "NO TRANSACTION";
                }
            }, () => Fire(GetLastTransactionEvent));
        }

        public void DoGetLastReceipt()
        {
            DpsRequest("DoGetLastReceipt", false, () => { Success = true; Receipt = LastReceipt; }, () => Fire(OutputReceiptEvent), () => Fire(GetLastReceiptEvent));
        }

        public void DoMaint()
        {
            CheckCreated("DoMaint");
            using (var screen = new Form { Text = "DPS terminal maintenance (stand-in)" })
            {
                screen.ShowDialog();
            }
        }

        private void DpsRequest(string name, bool sale, Action work, params Action[] events)
        {
            if (!Ready)
                events = new Action[] { () => Fire(StatusChangedEvent), () => Fire(OnlineEvent) }.Concat(events).ToArray();
            Request(name, sale, () => { Ready = true; work(); }, events);
        }
    }
}
