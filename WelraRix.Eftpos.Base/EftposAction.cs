using System;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// One request from the till to a terminal controller, and the result it carries back.
    /// </summary>
    [Serializable]
    public class EftposAction
    {
        /// <summary>
        /// Each controller handles its own subset. UploadOfflineTransaction is the same action as
        /// UploadOfflineTransactions.
        /// </summary>
        public enum eAction
        {
            Initialise,
            Logon,
            ReprintReceipt,
            SettlementCutoff,
            TxStatusInquiry,
            SelectAcquirer,
            SelectTerminal,
            UploadOfflineTransactions,
            UploadOfflineTransaction = UploadOfflineTransactions,
            CashoutAndPurchase,
            CashoutOnEftpos,
            PaymentAmount,
            ControlPanel,
            DisplayLogs,
            SettlementEnquiry,
            SettlementCutover,
            CheckTransaction,
            Goods,
            Services,
            Refund,
            Settlement,
            Reconciliation,
            LogoffLogon,
            LogoffLogonWithSettlement,
            GetLastTransaction,
            GetLastReceipt,
            Purchase,
            MerchantPurchase
        }

        /// <summary>
        /// DPS names the same states OK, Error and Recovering where the other controllers say
        /// Successful, Failed and InProgress.
        /// </summary>
        public enum eStatus
        {
            InProgress,
            Recovering = InProgress,
            Successful,
            OK = Successful,
            Failed,
            Error = Failed,
            Incomplete
        }

        public eAction ActionToDo { get; set; }
        public eStatus EftposStatus { get; set; }
        public string Message { get; set; }
        /// <summary>The till's reference for this action, sent to the terminal.</summary>
        public string IbisTxnRef { get; set; }
        public bool InTransaction { get; set; }
        public decimal AmountPayment { get; set; }
        public decimal AmountCashout { get; set; }
        public string CardType { get; set; }
        /// <summary>The terminal's or acquirer's reference for the transaction.</summary>
        public string ProviderTxnRef { get; set; }
        public bool IsSignedReceipt { get; set; }
    }
}
