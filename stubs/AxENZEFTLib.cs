// STAND-IN for AxENZEFTLib, the interop wrapper of the EFTPOS NZ terminal's ActiveX control,
// which no registry serves. Only the members EnzEftController and OcxHost use; it answers from what
// was set, per EFTPOS_STANDIN_ANSWER (see StandIn.cs).
using System;
using Stubs;

namespace AxENZEFTLib
{
    public delegate void _DENZEFTEvents_InProgressEventHandler(object sender, _DENZEFTEvents_InProgressEvent e);

    public delegate void _DENZEFTEvents_PrintReceiptEventEventHandler(object sender, _DENZEFTEvents_PrintReceiptEventEvent e);

    public class _DENZEFTEvents_InProgressEvent
    {
        public bool inProgress;

        public _DENZEFTEvents_InProgressEvent(bool inProgress)
        {
            this.inProgress = inProgress;
        }
    }

    public class _DENZEFTEvents_PrintReceiptEventEvent
    {
    }

#pragma warning disable 67 // events of the real control that this stand-in never raises
    public class AxENZEFT : TerminalControl
    {
        private decimal _ApprovedTotal;
        private int _ApprovedCount;

        public event _DENZEFTEvents_InProgressEventHandler InProgress;
        public event _DENZEFTEvents_PrintReceiptEventEventHandler PrintReceiptEvent;
        public event EventHandler TransactionEvent;
        public event EventHandler ReprintReceiptEvent;
        public event EventHandler SettlementCutoverEvent;
        public event EventHandler SettlementEnquiryEvent;
        public event EventHandler LogonEvent;
        public event EventHandler GetLastTransactionEvent;
        public event EventHandler GetMerchantsEvent;
        public event EventHandler ChequeVerifyEvent;
        public event EventHandler ControlPanelEvent;
        public event EventHandler GetLastReceiptEvent;
        public event EventHandler JournalViewerEvent;
        public event EventHandler QueryCardEvent;
        public event EventHandler StatusEvent;
#pragma warning restore 67

        public string TxnType { get; set; }
        public decimal AmtPurchase { get; set; }
        public decimal AmtCash { get; set; }
        public string TxnRef { get; set; }
        public bool Success { get; private set; }
        public bool LastTxnSuccess { get; private set; }
        public string ResponseText { get; private set; }
        public string CardType { get; private set; }
        public int Stan { get; private set; }
        public string Receipt { get; private set; }

        public void DoTransaction()
        {
            Request("DoTransaction", true, () =>
            {
                Answer();
                CardType = StandIn.CardType;
                Stan++;
                Receipt = string.Join(Environment.NewLine, StandIn.ReceiptLines(TxnType == "R" ? "REFUND" : "PURCHASE", AmtPurchase, AmtCash));
                if (LastTxnSuccess)
                {
                    _ApprovedCount++;
                    _ApprovedTotal += TxnType == "R" ? -AmtPurchase : AmtPurchase + AmtCash;
                }
                KeepAsLast("TxnType", "AmtPurchase", "AmtCash", "TxnRef", "LastTxnSuccess", "ResponseText", "CardType", "Stan", "Receipt");
            }, () =>
            {
                if (InProgress != null)
                    InProgress(this, new _DENZEFTEvents_InProgressEvent(true));
            }, RaisePrintReceipt, () => Fire(TransactionEvent));
        }

        public void DoGetMerchants()
        {
            Request("DoGetMerchants", false, () => { Success = true; ResponseText = "MERCHANT 1"; }, () => Fire(GetMerchantsEvent));
        }

        public void DoLogon()
        {
            Request("DoLogon", false, Answer, () => Fire(LogonEvent));
        }

        public void DoSettlementEnquiry()
        {
            Request("DoSettlementEnquiry", false, () => Settle("SETTLEMENT ENQUIRY"), RaisePrintReceipt, () => Fire(SettlementEnquiryEvent));
        }

        public void DoSettlementCutover()
        {
            Request("DoSettlementCutover", false, () =>
            {
                Settle("SETTLEMENT CUTOVER");
                if (LastTxnSuccess)
                {
                    _ApprovedCount = 0;
                    _ApprovedTotal = 0;
                }
            }, RaisePrintReceipt, () => Fire(SettlementCutoverEvent));
        }

        public void DoReprintReceipt()
        {
            Request("DoReprintReceipt", false, () => { Answer(); Receipt = LastReceipt; }, RaisePrintReceipt, () => Fire(ReprintReceiptEvent));
        }

        public void DoGetLastTransaction()
        {
            Request("DoGetLastTransaction", false, () =>
            {
                Success = true;
                if (!RecallLast())
                {
                    LastTxnSuccess = false;
                    TxnRef = "";
                    ResponseText = "NO TRANSACTION";
                }
            }, () => Fire(GetLastTransactionEvent));
        }

        public void DoGetLastReceipt()
        {
            Request("DoGetLastReceipt", false, () => { Success = true; Receipt = LastReceipt; }, RaisePrintReceipt, () => Fire(GetLastReceiptEvent));
        }

        private void Answer()
        {
            Success = true;
            LastTxnSuccess = StandIn.Approves;
            ResponseText = StandIn.Response;
        }

        private void Settle(string kind)
        {
            Answer();
            Receipt = string.Join(Environment.NewLine, "STAND-IN EFTPOS", kind, "TRANSACTIONS " + _ApprovedCount, "TOTAL " + _ApprovedTotal.ToString("0.00"), ResponseText);
        }

        private void RaisePrintReceipt()
        {
            if (PrintReceiptEvent != null)
                PrintReceiptEvent(this, new _DENZEFTEvents_PrintReceiptEventEvent());
        }
    }
}
