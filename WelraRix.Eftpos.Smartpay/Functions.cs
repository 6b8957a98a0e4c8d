using System;
using System.Linq;
using Provenco.Payments.VTS.R100.Client.POSLibCommon;
using WelraRix.Eftpos;

namespace WelraRix.Eftpos.Smartpay
{
    /// <summary>
    /// These names hold only string constants. Their values are the exact text sent to and received
    /// from the terminal, so changing any value changes what goes over the wire. Each constant is
    /// compared with == for exact equality, never as a prefix.
    /// </summary>
    public abstract class SmartlinkFunctions
    {


        ///<summary>Begin processing of an acquirer selection - displays last transaction result.</summary>
        public const string AcquirerSelect = "Acquirer.Select";

        ///<summary>Perform an acquirer logon - result is printed on eftpos printer.</summary>
        public const string AcquirerLogon = "Acquirer.Logon";

        ///<summary>Initiate a new remote key injection.</summary>
        public const string AcquirerInitiateRKI = "Acquirer.InitiateRKI";

        ///<summary>Print the acquirer's card prefix table to the eftpos printer.</summary>
        public const string AcquirerPrintCardPrefixTable = "Acquirer.PrintCardPrefixTable";

        ///<summary>Perform an acquirer settlement inquiry - result is printed on eftpos printer.</summary>
        public const string AcquirerSettlementInquiry = "Acquirer.Settlement.Inquiry";

        ///<summary>Perform an acquirer settlement cutover - result is printed on eftpos printer.</summary>
        public const string AcquirerSettlementCutover = "Acquirer.Settlement.Cutover";

        ///<summary>Print a list of unsent offline transactions to the eftpos printer.</summary>
        public const string AcquirerPrintPendingTxs = "Acquirer.PrintPendingTxs";

        ///<summary>Print a prompt and then details of a particular unsent transaction to the eftpos printer.</summary>
        public const string AcquirerPrintIndividualPendingTx = "Acquirer.PrintIndividualPendingTx";

        ///<summary>Begin the upload of all unsent offline purchase transactions.</summary>
        public const string AcquirerUploadOfflineTxs = "Acquirer.UploadOfflineTxs";

        ///<summary>Begin the upload of all unsent tip adjustments.</summary>
        public const string AcquirerUploadCreditCardTipTxs = "Acquirer.UploadCreditCardTipTxs";

        ///<summary>Print a total of all transactions stored for upload in the batch to the eftpos printer.</summary>
        public const string AcquirerPrintStoredTxTotals = "Acquirer.PrintStoredTxTotals";


        ///<summary>
        ///<para>Begin processing of a card selection.</para>
        ///</summary>
        public const string CardSelect = "Card.Select";

        ///<summary>Present the card's financial application and run a purchase transaction.</summary>
        public const string CardPurchase = "Card.Purchase";

        ///<summary>Present the card's financial application and run a cash advance (cash out) transaction.</summary>
        public const string CardCashAdvance = "Card.CashAdvance";
        
        ///<summary>Present the card's financial application and run a purchase with cash out transaction.</summary>
        public const string CardPurchasePlusCash = "Card.PurchasePlusCash";

        ///<summary>Present the card's financial application and run a refund transaction.</summary>
        public const string CardRefund = "Card.Refund";

		///<summary>Present the card's financial application and run a purchase transaction.</summary>
		public const string CardPurchaseAndCreditAccount = "Card.PurchaseAndCreditAccount";

        ///<summary>Present the card's financial application and request online authorization for an EFTPOS purchase.</summary>
        public const string CardPurchaseAuthorise = "Card.Purchase.Authorise";

        /// <summary>
        /// Function name for the unattended form of authorisation. Its open transactions come back
        /// under OpenTxTypeUnattendedCompleteable and are finished with CardUnattendedComplete.
        /// </summary>
        public const string CardUnattendedAuthorise = "Card.Unattended.Authorise";

        ///<summary>Download the authorized transaction record to the Smarpay.</summary>
        public const string CardPurchaseComplete = "Card.Purchase.Complete";

        ///<summary>Complete the download record for an unattended transaction record to the Smarpay.</summary>
        public const string CardUnattendedComplete = "Card.Unattended.Complete";

        ///<summary>Present the card's financial application and run an adjustment transaction (normal use: tip adjustment).</summary>
        public const string CardAdjustment = "Card.Adjustment";

        ///<summary>Complete an automated delivery voucher for a 'gift card' transaction.</summary>
        public const string CardInitiateDelivery = "Card.Delivery.Initiate";

		/// <summary>
		/// Partner of CardInitiateDelivery: it finishes a delivery that has been started. Those
		/// open transactions are listed as OpenTxTypeDeliverable.
		/// </summary>
		public const string CardCompleteDelivery = "Card.Delivery.Complete";

        ///<summary>Collect a card to create a hospitality account with a zero amount record.</summary>
        public const string CardHospitalityOpenAccount = "Card.Hospitality.OpenAccount";

        ///<summary>Collect a card to look up a hospitality account and then run a TollBooth.TopupAccount transaction.</summary>
        public const string CardHospitalityTopUpAccount = "Card.Hospitality.TopupAccount";

        ///<summary>Collect a card to look up a hospitality account and then run a TollBooth.CloseAccount transaction.</summary>
        public const string CardHospitalityCloseAccount = "Card.Hospitality.CloseAccount";

        ///<summary>
        ///A Cheque authorization request allows a policy server/authorisation server to request online authorisation of 
        ///a cheque.
        ///</summary>
        public const string ChequeAuthorisation = "Cheque.Authorisation";

        ///<summary>Reprint the receipt from the POS-accessible journal.</summary>
        public const string JournalReprintReceipt = "Journal.ReprintReceipt";

        ///<summary>Get transaction result by POS reference or amount excluding POS reference.</summary>
        public const string JournalGetTransResult = "Journal.GetTransResult";

        ///<summary>Request open pre-auth transactions from the journal.</summary>
        public const string JournalGetOpenTxs = "Journal.GetOpenTxs";

        ///<summary>Begin processing of a terminal command (top-level menu) selection - eg "Do an EFTPOS printer test"</summary>
        public const string TerminalSelect = "Terminal.Select";

        ///<summary>Run all terminal self tests and PED self tests - the return value will indicate success or failure.</summary>
        public const string TerminalSelfTest = "Terminal.SelfTest";

        ///<summary>Run one terminal self test and one pin pad self test. May abort with an error message.</summary>
        public const string TerminalInteractiveSelfTest = "Terminal.InteractiveSelfTest";
        
        ///<summary>Display information about the Smartpay terminal.</summary>
        public const string TerminalDisplayTerminalInfo = "Terminal.DisplayTerminalInfo";

        /// <summary>
        /// The name here differs from the constant: the string sent is
        /// "Terminal.PrintEMVInformation", not "PrintEMVInfo".
        /// </summary>
        public const string TerminalPrintEMVInfo = "Terminal.PrintEMVInformation";

        /// <summary>
        /// This sits under the Acquirer prefix even though it is grouped with the terminal
        /// functions; the prefix in the string is what the terminal reads.
        /// </summary>
        public const string AcquirerPrintEMVDebugData = "Acquirer.PrintEMVDebugData";

        /// <summary>
        /// Function name for a terminal-level card swipe, separate from the Card.* transaction
        /// functions.
        /// </summary>
        public const string TerminalCardSwipe = "Terminal.CardSwipe";

        /// <summary>
        /// Asks for acquirer state; the reply values to compare against are the AcquirerState*
        /// constants below.
        /// </summary>
        public const string TerminalGetAcquirerStatus = "Terminal.GetAcquirerStatus";

        ///<summary>Begin processing of a service selection.</summary>
        public const string ServiceSelect = "Service.Select";

        ///<summary>Deliver food/drinks etc to the customer and/or manage room numbers.</summary>
        public const string ServiceDeliver = "Service.Deliver";

        ///<summary>Begin processing of a 'resumable' admin menu selection - this function should return OK-PENDING.</summary>
        public const string ServiceAdminSelect = "Service.Admin.Select";

        ///<summary>Card was never presented, or the user cancelled.</summary>
        public const string ResultCancelled = "CANCELLED";

        ///<summary>Request was not accepted by the eftpos app.</summary>
        public const string ResultFailed = "FAILED";

        ///<summary>Request was accepted, then an interface error happened - may be retried for continuation.</summary>
        public const string ResultFailedInterface = "FAILED-INTERFACE";

        ///<summary>A transaction was correctly processed. See the returned TransactionResult for more detail.</summary>
        public const string ResultOk = "OK";

        ///<summary>A transaction was correctly performed and approved by the authorising source (host or EFTPOS terminal).</summary>
        public const string ResultOkAccepted = "OK-ACCEPTED";

        ///<summary>A transaction was correctly performed but rejected by the authorising source (host or EFTPOS terminal).</summary>
        public const string ResultOkDeclined = "OK-DECLINED";

        ///<summary>Acquirer is down/temporarily unavailable.</summary>
        public const string ResultOkUnavailable = "OK-UNAVAILABLE";


        ///<summary>Normal card scheme operations.</summary>
        public const string ConsoleModeNormal = "NORMAL";

        ///<summary>Totally PIN based operations, such as debit and EFTPOS prepayment cards.</summary>
        public const string ConsoleModePinpadOnly = "PINPAD_ONLY";

        ///<summary>Acquirer is ready to receive requests.</summary>
        public const string AcquirerStateReady = "READY";

        ///<summary>Acquirer is ready to receive requests to the extent its currebt offline
        ///capabilities allow (which may halt with a warning message that needs to be
        ///addressed. Refer to the detail reason to see the problem). This state may 
        ///result when:
        /// - a device has faulted, and the customer needs to confirm the list of
        ///possible requests for the given acquirer type withonly those that do not involve
        ///the faulted device.
        ///E.g. for a wireless printer failure:
        /// - there may no refunds/prepayment topup possible, but ompletion or
        ///  reversals may limited to the printed receipt is stored in internal
        ///  memory
        ///  Temporarily unavailable.</summary>
        public const string AcquirerStateLimitedOperation = "LIMITED_OPERATION";

        /// <summary>
        /// These follow the READY and LIMITED_OPERATION values above in the same set of terminal
        /// acquirer states. UNKNOWN is a state of its own, separate from a missing value.
        /// </summary>
        public const string AcquirerStateTemporarilyUnavail = "TEMPORARILY_UNAVAILABLE";
        public const string AcquirerStateDisabled = "DISABLED";
        public const string AcquirerStateUnknown = "UNKNOWN";

        ///<summary>Completeable transactions are type 'Purchase.Authorise'.</summary>
        public const string OpenTxTypeCompleteable = "COMPLETEABLE";

        ///<summary>Unattended transactions are of type '?'.</summary>
        public const string OpenTxTypeUnattendedCompleteable = "UNATTENDED_COMPLETEABLE";
        
        ///<summary>Adjustable transactions are of type 'PurchasePlusCash'.</summary>
        public const string OpenTxTypeAdjustable = "ADJUSTABLE";

        ///<summary>Tippable transactions are of type 'Purchase'.</summary>
        public const string OpenTxTypeTipable = "TIPABLE";

        ///<summary>Deliverable transactions are of type 'Delivery.Initiate'.</summary>
        public const string OpenTxTypeDeliverable = "DELIVERABLE";

        ///<summary>Hospitality accounts are of type 'Hospitality.OpenAccount'.</summary>
        public const string OpenTxTypeHospitalityAccount = "HOSPITALITY_ACCOUNT";

        /// <summary>
        /// Acquirer selector that stands for every acquirer together, as opposed to naming a single
        /// provider such as "COMPASS".
        /// </summary>
        public const string AllAcquirers = "ALL";
        public const string ProviderCompass = "COMPASS";


		#region TipAddition
		/// <summary>
		/// Values for the tip-addition hint sent with a request; each must stay spelled exactly as
		/// here.
		/// </summary>
		public const string TipAdditionHintAllowTips = "ALLOW-TIPS";
		public const string TipAdditionHintDisallowTips = "NO-TIPS";
		public const string TipAdditionHintTerminalDecides = "TERMINAL-DECIDES";
		#endregion

        #region EFTPOSXmlPurchaseAnalyseData
        /// <summary>
        /// Switch values for purchase analyse data, sent as the literal text "ENABLE" or "DISABLE".
        /// </summary>
        public const string PurchaseAnalyseDataEnable = "ENABLE";
        public const string PurchaseAnalyseDataDisable = "DISABLE";
        #endregion
    }

    /// <summary>
    /// Read-only wrapper over one terminal reply. Every value is kept as the raw string the
    /// terminal sent, amounts included; nothing is parsed or checked, so callers convert and
    /// validate them themselves.
    /// </summary>
    public class SmartlinkReturnData
    {
        private readonly string _resultValue;
        public string ResultValue { get { return _resultValue; } }

        private readonly string _transactionResult;
        public string TransactionResultValue { get { return _transactionResult; } }

        private readonly string _additionalResultText;
        public string AdditionalResultText { get { return _additionalResultText; } }

        private readonly string _function;
        public string Function { get { return _function; } }

        private readonly string _acquirerRef;
        public string AcquirerRef { get { return _acquirerRef; } }

        private readonly string _cardType;
        public string CardType { get { return _cardType; } }

        private readonly string _receiptText;
        public string ReceiptText { get { return _receiptText; } }

        private readonly string _ibisTxnRef;
        public string IbisTxnRef { get { return _ibisTxnRef; } }

        private readonly string _amountTotal;
        public string AmountTotal { get { return _amountTotal; } }

        private readonly string _amountCash;
        public string AmountCash { get { return _amountCash; } }

        private readonly string _posreferenceID;
        public string PosReferenceID { get { return _posreferenceID; } }

        /// <summary>
        /// Copies every reply field the class exposes once, at construction; the object never
        /// changes afterwards and never goes back to the terminal reply. Reading a key with the
        /// indexer depends on the reply collection: a dictionary-style lookup throws on a missing
        /// key, so a reply lacking any of these fields would stop construction rather than leave
        /// that property empty.
        /// </summary>
        public SmartlinkReturnData(ExecuteFunctionResult result)
        {
            // ALWAYS return this
            _resultValue = result.ReturnValues[SmartlinkFunctionKeys.Result];

            // TransactionResult gives the finer outcome of a transaction, while Result only says
            // whether the request itself was handled. IsResultOK reads Result alone, so a declined
            // sale can still report OK here.
            _transactionResult = result.ReturnValues[SmartlinkFunctionKeys.TransactionResult];

            _additionalResultText = result.ReturnValues[SmartlinkFunctionKeys.AdditionalResultText];

            _function = result.ReturnValues[SmartlinkFunctionKeys.Function];
            _acquirerRef = result.ReturnValues[SmartlinkFunctionKeys.AcquirerRef];
            _cardType = result.ReturnValues[SmartlinkFunctionKeys.CustomerCardType];
            _receiptText = result.ReturnValues[SmartlinkFunctionKeys.ReceiptData];
            // This reads the same "POSReferenceID" key as PosReferenceID below, so IbisTxnRef and
            // PosReferenceID always hold the same string. Changing the key here separates the two
            // properties.
            _ibisTxnRef = result.ReturnValues[SmartlinkFunctionKeys.POSReferenceID];
            _amountTotal = result.ReturnValues[SmartlinkFunctionKeys.TotalAmount];
            _amountCash = result.ReturnValues[SmartlinkFunctionKeys.CashAmount];
            _posreferenceID = result.ReturnValues[SmartlinkFunctionKeys.POSReferenceID];
        }

        /// <summary>
        /// True only for the refund, purchase and purchase-plus-cash function names. Other
        /// money-moving functions, such as cash advance, authorise/complete, adjustment or
        /// purchase-and-credit-account, return false. The check compares the names exactly and is
        /// case-sensitive, and a null Function gives false.
        /// </summary>
        public bool IsCardFunction
        {
            get { return (Function == SmartlinkFunctions.CardRefund ||
                          Function == SmartlinkFunctions.CardPurchase ||
                          Function == SmartlinkFunctions.CardPurchasePlusCash);
            }
        }

        /// <summary>
        /// Takes only "OK" and "OK-ACCEPTED" as success. "OK-DECLINED", "OK-UNAVAILABLE", "FAILED",
        /// "FAILED-INTERFACE" and "CANCELLED" all give false, even though two of those start with
        /// "OK". The match is exact and case-sensitive. A card sale or refund that went through is
        /// IsCardFunction &amp;&amp; IsResultOK together.
        /// </summary>
        public bool IsResultOK
        {
            get { return (ResultValue == SmartlinkFunctions.ResultOk ||
                          ResultValue == SmartlinkFunctions.ResultOkAccepted);
            }
        }
    }
}
