/*
 * Drives Smartpay EFTPOS terminal work through one Smartlink session. DoTransaction shows a modal
 * dialog that is handed this controller. ExecuteSimpleAction, ExecutePurchaseRefund and
 * ExecuteRecovery each build a name/value request from SmartlinkFunctionKeys constants, with
 * amounts in cents, and send it through ExecuteSmartlinkFunction, which reuses or opens the shared
 * session before calling BeginExecuteFunction. The matching callback writes the outcome into the
 * shared _EftposAction and then closes its dialog through DialogResult or queues a refresh with
 * BeginInvoke. A purchase is saved as in progress before it is sent, and an outcome still in
 * progress when the dialog closes leads to the recovery dialog, which asks the terminal journal
 * for the result and checks its reference against the saved one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using Provenco.Payments.VTS.R100.Client.POSLibCommon;
using Provenco.Payments.VTS.R100.Client.POSLib32;
using System.Reflection;

namespace WelraRix.Eftpos.Smartpay
{
    /// <summary>
    /// Holds only the string keys used in the name/value collections sent to and read back from the
    /// Smartlink session; it is abstract and is never instantiated here.
    /// </summary>
    public abstract class SmartlinkFunctionKeys
    {
        public const string AdditionalResultText = "AdditionalResultText";
        public const string Function = "Function";
        public const string AcquirerRef = "AcquirerRef";
        public const string POSReferenceID = "POSReferenceID";

        //Result values
        public const string Result = "Result";
        /// <summary>
        /// Result is read by ExecuteSimpleAction_Callback and passed to ToBool with false as its
        /// fallback, while TransactionResult supplies the result checked during recovery.
        /// </summary>
        public const string TransactionResult = "TransactionResult";

        //Amounts
        public const string CashAmount = "Amount.Cash";
        /// <summary>
        /// Amount values are whole cents written as decimal strings, e.g. $12.50 goes out as
        /// "1250", as ExecutePurchaseRefund builds them.
        /// </summary>
        public const string TotalAmount = "Amount.Total";
        public const string InitialAmount = "Amount.Initial";
        public const string TopupAmount = "Amount.Topup";
        public const string FinalAmount = "Amount.Final";
        public const string TipAmount = "Amount.Tip";

        public const string DeliveryID = "DeliveryID";
        public const string CompletionID = "CompletionID";

        
        public const string HospitalityAccountId = "HospAccountID";

        //embedded
        public const string TxId = "TxId";
        public const string ProcessingMode = "ProcessingMode";
        public const string ConsoleMode = "CONSOLE-MODE";
        public const string ETSLPosVersion = "ETSL-POS-VERSION";

        public const string TipAdditionHint = "TipAdditionHint";
        public const string Provider = "Provider";
        public const string ServiceID = "ServiceID";
        public const string CustomerCardType = "CustomerCard.Type";

        public const string ReceiptData = "ReceiptData";

        public const string AccountType = "AccountType";
        public const string Timestamp = "Timestamp";
        //optional values for open tx services
        public const string OpenTxList = "OpenTxList";
        public const string OpenTxType = "OpenTxType";
        public const string AmountTransferred = "Amount.Transferred";
    }

    /// <summary>
    /// Keeps at most one terminal session at a time. Every request goes through
    /// ExecuteSmartlinkFunction, and every send failure ends in EndSession, so the next request
    /// starts from a new session.
    /// </summary>
    public class SmartlinkController : WelraRix.Eftpos.Base.EftposControllerBase,IDisposable
    {
        /// <summary>
        /// Null whenever no session exists. EndSession resets it to null, and CheckSessionOK
        /// creates a replacement when one is needed.
        /// </summary>
        private ITerminalSession _Session;

        public SmartlinkController(SettingsObj settings) : base(settings)
        {
        }

        internal delegate void ExecuteFunctionCallback(ExecuteFunctionResult result);

        internal ITerminalSession SmartLinkSession
        {
            get { return _Session; }
            set { _Session = value; }
        }


        /// <summary>
        /// Routes an action to the matching modal dialog, then acts on the status left in
        /// _EftposAction once the dialog has closed. The callbacks below close these dialogs by
        /// setting DialogResult. Any action not listed throws ArgumentException.
        /// </summary>
        public override void DoTransaction(Base.EftposAction eftposAction)
        {
            base.DoTransaction(eftposAction);
            _Message = "";
            switch (eftposAction.ActionToDo)
            {
                case Base.EftposAction.eAction.Initialise:
                    Initialise();
                    break;

                case Base.EftposAction.eAction.Logon:
                case Base.EftposAction.eAction.ReprintReceipt:
                case Base.EftposAction.eAction.SettlementCutoff:
                case Base.EftposAction.eAction.TxStatusInquiry:
                case Base.EftposAction.eAction.SelectAcquirer:
                case Base.EftposAction.eAction.SelectTerminal:
                case Base.EftposAction.eAction.UploadOfflineTransactions:
                    // ShowDialog blocks until something sets the dialog's DialogResult, such as
                    // ExecuteSimpleAction_Callback, a failed send in ExecuteSimpleAction, or
                    // CancelSimpleAction.
                    _SimpleActionForm = new Base.SimpleActionForm(this, _EftposAction);
                    _SimpleActionForm.ShowDialog();
                    _SimpleActionForm.Dispose();
                    // Any status other than Successful is reported with LastMessage, including
                    // Failed set by the callback or by a failed send.
                    if (_EftposAction.EftposStatus != Base.EftposAction.eStatus.Successful)
                    {
                        MessageBox.Show("The EFTPOS Action could not be completed because of the following errors:\r\n\r\n" + LastMessage,
                            "EFTPOS error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    break;

                case Base.EftposAction.eAction.CashoutAndPurchase:
                case Base.EftposAction.eAction.CashoutOnEftpos:
                case Base.EftposAction.eAction.PaymentAmount:
                    _PurchaseRefundForm = new Base.PurchaseRefundForm(this, eftposAction);
                    Cursor.Current = Cursors.Default;
                    _PurchaseRefundForm.ShowDialog();
                    LogAdd("DoTransaction: Finished ShowDialog, about to call Dispose", false);
                    _PurchaseRefundForm.Dispose();
                    LogAdd("DoTransaction: form exited", false);

                    // InProgress here means the outcome is unknown. That happens when the send
                    // failed after the sale was saved, when the callback got no result, a failed
                    // request or an unrecognised result code, or when the sale was cancelled
                    // mid-way. The recovery dialog then asks the terminal for the real outcome.
                    if (_EftposAction.EftposStatus == Base.EftposAction.eStatus.InProgress)
                    {
                        LogAdd("DoTransaction: entering recover transaction after eftpos screen shown", false);
                        RecoverTransaction();
                    }
                    else if (Settings.PrintDuplicateEftposReceipt)
                    {
                        // A duplicate is printed only for successful sales whose receipt text did
                        // not contain "WITH SIGNATURE".
                        if ((_EftposAction.EftposStatus == Base.EftposAction.eStatus.Successful) && !_EftposAction.IsSignedReceipt)
                        {
                            PrintDuplicateReceipt();
                        }
                    }
                    break;

                default:
                    throw new ArgumentException(string.Format("ActionToDo: {0} not implemented or incorrect value passed", eftposAction.ActionToDo.ToString()));
            }

            // When DebugAction is 3003 the process exits after the dialog has finished, before the
            // closing log line is written.
            if (DebugAction == 3003)
            {
                LogAdd("EFTPOS debug action 3003 - 'ExitBeforeCommitt'", false);
                MessageBox.Show("EFTPOS debug action 3003 - 'ExitBeforeCommitt'");
                System.Environment.Exit(0);
            }
            LogAdd("DoTransaction: exiting succesful=" + _EftposAction.EftposStatus.ToString(), false);
        }

        /// <summary>
        /// Initialises the ServerAgent under a fixed application name. Only on success does it mark
        /// the action Successful and set IsInitialised. On an exception it just logs, leaving the
        /// status as it was.
        /// </summary>
        private void Initialise()
        {
            try
            {
                this.LogAdd("Initialising ServerAgent", false);
                ServerAgent.Initialise("WelraRix_POS", null);
                this.LogAdd("Initialised ServerAgent successfully", false);
                _EftposAction.EftposStatus = Base.EftposAction.eStatus.Successful;
                this.IsInitialised = true;
            }
            catch (Exception ex)
            {
                this.LogAdd("Initialised failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Forces the status back to InProgress so the recovery dialog starts from an unknown
        /// outcome. While that dialog is shown, ExecuteRecovery and its callback report into
        /// _RecoverTransactionForm.
        /// </summary>
        public override void RecoverTransaction()
        {
            _EftposAction.EftposStatus = Base.EftposAction.eStatus.InProgress;
            _RecoverTransactionForm = new Base.RecoverTransactionForm(this, _EftposAction, false);
            _RecoverTransactionForm.ShowDialog();
            _RecoverTransactionForm.Dispose();
            _RecoverTransactionForm = null;
        }

        public override string VersionInfo
        {
            get
            {
                return "IBIS-SL-" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        #region .Private methods

        /// <summary>
        /// Makes sure SmartLinkSession is open before a request. An open session is reused, and a
        /// closed one is torn down with EndSession. A new session is then created and opened with
        /// the till name. If Open returns false, the new session is torn down too and an exception
        /// carrying the message is thrown for ExecuteSmartlinkFunction to catch.
        /// </summary>
        private void CheckSessionOK()
        {
            LogAdd("CheckSessionOK()", false);
            if (SmartLinkSession != null)
            {
                if (SmartLinkSession.IsOpen)
                {
                    LogAdd("CheckSessionOK: Session is OK", false);
                    return;
                }
                else
                {
                    LogAdd("CheckSessionOK: About to call InterruptSession", false);
                    EndSession();
                }
            }
            // Create a new session
            LogAdd("OpenSession: Attempting to Create Session", false);
            SmartLinkSession = ServerAgent.CreateSession();
            LogAdd("OpenSession: CreateSession successful", false);



            // Mandatory nvps
            var nvps = new NameValueCollection();

            nvps.Add(SmartlinkFunctionKeys.ETSLPosVersion, VersionInfo);
            nvps.Add(SmartlinkFunctionKeys.ConsoleMode, SmartlinkFunctions.ConsoleModeNormal);
            string terminalName = Settings.TillName;
            string posLabel = "Ibis - " + Settings.TillName;

            LogAdd("Trying to OpenSession with: TillName=" + terminalName + "  PosLabel=" + posLabel, false);
            // Open takes the till name as the terminal name plus a label built from it, e.g. till
            // "Till1" gives the label "Ibis - Till1".
            if (SmartLinkSession.Open(terminalName, posLabel))
            {
                LogAdd("OpenSession: Open successful", false);
            }
            else
            {
                LogAdd("Open session failed \r\nTerminal name:\t" + terminalName + "\r\nPOS label:\t" + posLabel, true);
                _EftposAction.Message =
                        "Open session failed. Possibly because till name does not match EFTPOS configuration. \r\nTillName=" + terminalName;
                LogAdd(_EftposAction.Message, false);
                // Tearing down before throwing leaves SmartLinkSession null, so the next request
                // creates a new session instead of reusing one that never opened.
                EndSession();
                throw new Exception(_EftposAction.Message);
            }
        }

        /// <summary>
        /// Tears down the current session and does nothing if there is none. Close and
        /// ServerAgent.Finalise run only when closeAndFinalise is true and the session is still
        /// open. A plain call just interrupts and disposes, leaving ServerAgent initialised for the
        /// next session.
        /// </summary>
        private void EndSession(bool closeAndFinalise = false)
        {
            if (SmartLinkSession == null)
            {
                return;
            }

            if (SmartLinkSession.IsOpen & closeAndFinalise)
            {
                SmartLinkSession.Close();
                ServerAgent.Finalise();
            }

            LogAdd("InterruptSession: Trying to interrupting current session._session is not null", false);
            // Interrupt and Dispose each sit in their own try, so a failure in one is logged and
            // the other still runs.
            try
            {
                SmartLinkSession.Interrupt();
                LogAdd("InterruptSession: Interrupt successful", false);

            }
            catch (Exception ex) { LogAdd(ex); }

            LogAdd("Try disposing of session", false);
            try
            {
                SmartLinkSession.Dispose();
                SmartLinkSession.PrinterHandler = null;
            }
            catch (Exception ex)
            {
                LogAdd(ex);
            }
            // Cleared whatever happened above, so CheckSessionOK will create a new session next
            // time.
            SmartLinkSession = null;
        }

        #endregion

        #region .Start Transactions

        /// <summary>
        /// Sends the request for one of the simple dialog actions. Its result arrives in
        /// ExecuteSimpleAction_Callback, which closes the dialog.
        /// </summary>
        public override void ExecuteSimpleAction()
        {
            var nvps = new NameValueCollection();
            // SetIbisTxnRef runs first because the next line copies _EftposAction.IbisTxnRef into
            // the request.
            SetIbisTxnRef();

            nvps.Add(SmartlinkFunctionKeys.POSReferenceID, _EftposAction.IbisTxnRef);
            // Each case matches one of the seven actions DoTransaction sends to the simple-action
            // dialog. Any other action would go out with no Function key.
            switch (_EftposAction.ActionToDo)
            {
                case Base.EftposAction.eAction.SettlementCutoff:
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.AcquirerSettlementCutover);
                    break;
                case Base.EftposAction.eAction.TxStatusInquiry:
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.AcquirerSettlementInquiry);
                    break;
                case Base.EftposAction.eAction.SelectAcquirer:
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.AcquirerSelect);
                    break;
                case Base.EftposAction.eAction.SelectTerminal:
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.TerminalSelect);
                    break;
                case Base.EftposAction.eAction.ReprintReceipt:
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.JournalReprintReceipt);
                    break;
                case Base.EftposAction.eAction.Logon:
                    //Acquirer Logon
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.AcquirerLogon);
                    break;
                case Base.EftposAction.eAction.UploadOfflineTransactions:
                    nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.AcquirerUploadOfflineTxs);
                    break;
            }
            // When the request cannot be sent, no callback will arrive, so the failure is recorded
            // and the dialog closed here. DoTransaction then shows the error with LastMessage.
            if (!ExecuteSmartlinkFunction(nvps, ExecuteSimpleAction_Callback))
            {
                _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                _SimpleActionForm.DialogResult = DialogResult.OK;
            }
        }


        /// <summary>
        /// Asks the terminal to reprint the last receipt. DuplicateReceipt_Callback only logs the
        /// result, and a send failure gets nothing beyond ExecuteSmartlinkFunction's own logging
        /// and session teardown.
        /// </summary>
        private void PrintDuplicateReceipt()
        {
            NameValueCollection nvps = new NameValueCollection();

            nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.JournalReprintReceipt);
            ExecuteSmartlinkFunction(nvps, DuplicateReceipt_Callback);
        }

        /// <summary>
        /// Only logs the outcome. It changes no status and touches no dialog, so a reprint never
        /// alters the sale's recorded result.
        /// </summary>
        internal void DuplicateReceipt_Callback(ExecuteFunctionResult result)
        {
            if ((result == null) || (result.ReturnValues == null))
            {
                LogAdd("DuplicateReceipt_Callback: No result was returned.", false);
                return;
            }
            if (result.RequestResult == RequestResult.OK)
            {
                LogAdd("DuplicateReceipt_Callback OK: " + NameValueColToString(result.ReturnValues), false);
            }
            else
            {
                LogAdd("DuplicateReceipt_Callback FAILED: " + NameValueColToString(result.ReturnValues), false);
            }
        }

        

        /// <summary>
        /// Builds a cash advance, purchase, purchase-plus-cash or refund request from the action's
        /// amounts, marks the action in progress, saves it, and sends it. The result comes back
        /// through ExecutePurchaseRefund_Callback.
        /// </summary>
        public override void ExecutePurchaseRefund()
        {
            decimal payment = 0;
            decimal cashout = 0;
            var nvps = new NameValueCollection();

            switch (_EftposAction.ActionToDo)
            {
                case Base.EftposAction.eAction.CashoutOnEftpos:
                    cashout = _EftposAction.AmountCashout;

                    nvps[SmartlinkFunctionKeys.Function] = SmartlinkFunctions.CardCashAdvance;
                    // Dollars become cents by multiplying by 100 and truncating, e.g. a cashout of
                    // 20.005 is sent as 2000.
                    nvps[SmartlinkFunctionKeys.CashAmount] = Convert.ToString((int)(cashout * 100));
                    break;
                case Base.EftposAction.eAction.PaymentAmount:
                    payment = _EftposAction.AmountPayment;
                    cashout = _EftposAction.AmountCashout;
                    // A cash component turns the purchase into purchase-plus-cash. For example,
                    // payment 20.00 with cashout 5.00 sends Amount.Cash 500 and, below,
                    // Amount.Total 2500.
                    if (cashout > 0)
                    {
                        nvps[SmartlinkFunctionKeys.Function] = SmartlinkFunctions.CardPurchasePlusCash;
                        nvps[SmartlinkFunctionKeys.CashAmount] = Convert.ToString((int)(cashout * 100));
                    }
                    else
                    {
                        nvps[SmartlinkFunctionKeys.Function] = SmartlinkFunctions.CardPurchase;
                    }
                    break;
                case Base.EftposAction.eAction.CashoutAndPurchase:
                    // The payment is negated before it is sent as a refund, so an AmountPayment of
                    // -15.50 sends Amount.Total 1550.
                    payment = -_EftposAction.AmountPayment;
                    nvps[SmartlinkFunctionKeys.Function] = SmartlinkFunctions.CardRefund;
                    if (cashout != 0)
                    {
                        throw new Exception("Amount cashOut must be $0");
                    }
                    break;
                default:
                    throw new Exception(string.Format("{0} is not a valid action type for method DoPurchaseRefund", _EftposAction.ActionToDo.ToString()));
            }

            // Each part is truncated to cents separately before the two are added.
            int totalAmount = (int)(payment * 100) + (int)(cashout * 100);
            // A zero total is logged, and the method returns without contacting the terminal or
            // changing the status.
            if (totalAmount == 0)
            {
                LogAdd(new Exception("A transaction cannot be performed for $0"));
                return;
            }


            nvps[SmartlinkFunctionKeys.TotalAmount] = Convert.ToString(totalAmount);
            nvps[SmartlinkFunctionKeys.POSReferenceID] = _EftposAction.IbisTxnRef;

            // Status and InTransaction are set and saved before the send, so a record of an
            // in-progress sale exists while the terminal holds it. If the send fails, the status
            // stays InProgress and DoTransaction goes to recovery once the form closes.
            _EftposAction.EftposStatus = Base.EftposAction.eStatus.InProgress;
            _EftposAction.InTransaction = true;

            SaveTransaction();

            if (!ExecuteSmartlinkFunction(nvps, ExecutePurchaseRefund_Callback))
            {
                // Cancel closes the purchase dialog, and the InProgress status set above is left
                // unchanged.
                _PurchaseRefundForm.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Reloads the last saved transaction into the action and asks the terminal journal for its
        /// result. ExecuteRecovery_Callback then checks the returned reference against IbisTxnRef.
        /// </summary>
        public override void ExecuteRecovery(bool runInitialiseNow = false)
        { // The only possible, required recovery in Vx is the recovery of an in-progress transaction. 
            LoadLastTransaction();
            var nvps = new NameValueCollection();

            nvps.Add(SmartlinkFunctionKeys.Function, SmartlinkFunctions.JournalGetTransResult);

            if (!ExecuteSmartlinkFunction(nvps, ExecuteRecovery_Callback))
            {
                // On a send failure, the dialog refresh is queued on its UI thread and a warning
                // box is shown over the dialog. This method changes no status.
                string errMsg = "Problems communicating with EFTPOS hardware " + Environment.NewLine + "Check all your EFTPOS connections and try again" +
                                Environment.NewLine;

                _EftposAction.Message = "EFTPOS communication problem";
                this._RecoverTransactionForm.BeginInvoke(new WelraRix.Eftpos.Base.BasicDelegate(UpdateRecoverTransactionForm));
                MessageBox.Show(this._RecoverTransactionForm, errMsg, "Communication Problem", MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
            }


        }

        #endregion

        #region .Userinteraction

        /// <summary>
        /// Cancelling a sale does not mark it failed. The status is forced to InProgress and the
        /// session is interrupted, so once the purchase dialog returns, DoTransaction takes the
        /// recovery path instead of trusting an unconfirmed outcome.
        /// </summary>
        public override void CancelPurchaseRefund()
        {
            LogAdd("CancelPurchaseRefund: Reset clicked by user", true);
            LogAdd("CancelPurchaseRefund: About to call InterruptSession", false);
            _EftposAction.EftposStatus = Base.EftposAction.eStatus.InProgress;
            EndSession();
            LogAdd("CancelPurchaseRefund. Done InterruptSession", false);
        }

        /// <summary>
        /// Interrupts and disposes the session without finalising ServerAgent, then closes the
        /// dialog with Cancel. The action's status is left as it was.
        /// </summary>
        public override void CancelSimpleAction()
        {
            LogAdd("CancelSimpleAction: Cancelled by user", true);
            EndSession();
            _SimpleActionForm.DialogResult = DialogResult.Cancel;
        }

        #endregion

        #region :execution methods

        /// <summary>
        /// Returns true once the request has been handed to BeginExecuteFunction, and the result
        /// arrives later through callback. Any exception, including CheckSessionOK's failure to
        /// open, is logged and stored as the action's message. The session is then closed and
        /// ServerAgent finalised, and false is returned so the caller handles the failure itself.
        /// </summary>
        internal bool ExecuteSmartlinkFunction(NameValueCollection pArgs, ExecuteCompleteDelegate callback)
        {
            try
            {
                LogAdd("ExecuteSmartlinkFunction sending: " + NameValueColToString(pArgs), false);
                CheckSessionOK();
                LogAdd(string.Format("ExecuteTerminalFunction - SessionOK, sending... "), false);
                SmartLinkSession.BeginExecuteFunction(pArgs, callback);
                return true;
            }
            catch (Exception ex)
            {
                LogAdd(ex);
                _EftposAction.Message = ex.Message;
                EndSession(true);
            }
            return false;
        }

        /// <summary>
        /// Flattens each key with each of its values, e.g. A with values 1 and 2 plus B with value
        /// 3 gives "A=1, A=2, B=3". An empty collection gives an empty string.
        /// </summary>
        private string NameValueColToString(NameValueCollection nvc)
        {
            var provArray = new List<string>();
            foreach (var tuple in nvc.AllKeys.SelectMany(nvc.GetValues, (k, v) => new { key = k, value = v }))
            {
                provArray.Add(tuple.key + "=" + tuple.value);
            }
            return string.Join(", ", provArray.ToArray());
        }

        /// <summary>
        /// Runs on the purchase dialog's UI thread after a failed result. It restarts the dialog's
        /// reset timer, shows LastMessage and re-enables the controls.
        /// </summary>
        private void UpdatePurchaseRefundForm()
        {
            _PurchaseRefundForm.ConfigureResetTimer();
            _PurchaseRefundForm.FeedbackText = LastMessage;
            _PurchaseRefundForm.ControlsEnabled = true;
        }

        private void UpdateRecoverTransactionForm()
        {
            _RecoverTransactionForm.UpdateDisplay(_EftposAction);
        }


        /// <summary>
        /// A good reply is checked as a non-transaction result without a reference match. With no
        /// result or a failed request, the action keeps the InProgress status set before sending.
        /// The switch below then closes the dialog or refreshes it based on whatever status is
        /// left.
        /// </summary>
        internal void ExecutePurchaseRefund_Callback(ExecuteFunctionResult result)
        {
            if ((result == null) || (result.ReturnValues == null))
            {
                LogAdd("ExecutePurchaseRefund_Callback: No result was returned.", true);
            }
            else if (result.RequestResult == RequestResult.OK)
            {
                LogAdd("ExecutePurchaseRefund_Callback OK: " + NameValueColToString(result.ReturnValues), false);
                var values = new SmartlinkReturnData(result);
                ProcessSmartlinkResult(values);
            }
            else
            {
                LogAdd("ExecutePurchaseRefund_Callback FAILED: " + NameValueColToString(result.ReturnValues), false);
                string msg = "Smartpay EFTPOS system failed with the message: " + result.RequestResult.ToString() +
                             "\r\n\nPlease check all connections and SmartPay software";

                LogAdd(msg, true);
            }


            LogAdd("ProcessExecResult: _eftposAction.EftposStatus=" + _EftposAction.EftposStatus, false);
            switch (_EftposAction.EftposStatus)
            {
                case Base.EftposAction.eStatus.Successful:
                    _PurchaseRefundForm.DialogResult = DialogResult.OK;
                    break;
                case Base.EftposAction.eStatus.InProgress:
                    LogAdd("ProcessExecResult: Setting DialogResult=OK to close form", false);
                    // Closing on InProgress hands control back to DoTransaction, which starts
                    // RecoverTransaction.
                    _PurchaseRefundForm.DialogResult = DialogResult.OK; //close the screen so we can recover in progress transaction
                    break;
                case Base.EftposAction.eStatus.Failed:
                    // On failure the form stays open, and its refresh is queued through
                    // BeginInvoke to run on the form's thread.
                    _PurchaseRefundForm.BeginInvoke(new WelraRix.Eftpos.Base.BasicDelegate(UpdatePurchaseRefundForm));
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Always ends by closing the simple-action dialog with OK. No result or a failed request
        /// sets the status to Failed, while a good reply takes its status from the Result value.
        /// </summary>
        internal void ExecuteSimpleAction_Callback(ExecuteFunctionResult result)
        {
            if ((result == null) || (result.ReturnValues == null))
            {
                _EftposAction.Message = "No result from EFTPOS system";
                LogAdd("ExecuteSimpleAction_Callback: No result was returned.", false);
                _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                _SimpleActionForm.DialogResult = DialogResult.OK;
                return;
            }
            if (result.RequestResult == RequestResult.OK)
            {
                LogAdd("ExecuteSimpleAction_Callback OK: " + NameValueColToString(result.ReturnValues), false);


                // The terminal's Result decides the status, and AdditionalResultText becomes the
                // message shown by DoTransaction on failure.
                bool resultOK = ToBool(result.ReturnValues[SmartlinkFunctionKeys.Result], false);
                _EftposAction.Message = result.ReturnValues[SmartlinkFunctionKeys.AdditionalResultText];
                _EftposAction.EftposStatus = resultOK ? Base.EftposAction.eStatus.Successful : Base.EftposAction.eStatus.Failed;

                // HasLoggedOn is set only by a successful Logon action.
                if (_EftposAction.ActionToDo == Base.EftposAction.eAction.Logon && _EftposAction.EftposStatus == Base.EftposAction.eStatus.Successful)
                {
                    HasLoggedOn = true;
                }
            }
            else
            {
                LogAdd("ExecuteSimpleAction_Callback FAILED: " + NameValueColToString(result.ReturnValues), false);
                _EftposAction.Message = "Smartlink failed with the message: " + result.RequestResult.ToString();
                _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;

                string msg = "Smartlink failed with the message: " + result.RequestResult.ToString() +
                             "\r\n\nPlease check all connections and SmartPay software";
                LogAdd(msg, true);
            }
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }


        /// <summary>
        /// Here a good reply is handled as a transaction result, so its reference must match the
        /// saved IbisTxnRef. With no result or a failed request, the action is left as loaded. The
        /// recovery dialog is refreshed in every case.
        /// </summary>
        internal void ExecuteRecovery_Callback(ExecuteFunctionResult result)
        {
            if ((result == null) || (result.ReturnValues == null))
            {
                LogAdd("ExecuteRecovery_Callback: No result was returned.", true);
            }
            else if (result.RequestResult == RequestResult.OK)
            {
                LogAdd("ExecuteRecovery_Callback OK: " + NameValueColToString(result.ReturnValues), false);
                var values = new SmartlinkReturnData(result);
                ProcessSmartlinkTransactionResult(values);
            }
            else
            {
                LogAdd("ExecuteRecovery_Callback FAILED: " + NameValueColToString(result.ReturnValues), false);
                string msg = "Smartlink failed with the message: " + result.RequestResult.ToString() +
                             "\r\n\nPlease check all connections and SmartPay software";

                LogAdd(msg, true);
            }

            _RecoverTransactionForm.BeginInvoke(new WelraRix.Eftpos.Base.BasicDelegate(UpdateRecoverTransactionForm));
        }

        #endregion

        #region :Method to process Smartlink responses

        /// <summary>
        /// Used by recovery, where the reply carries TransactionResult and the POS reference is
        /// checked.
        /// </summary>
        private void ProcessSmartlinkTransactionResult(SmartlinkReturnData values)
        {
            // values contains a valid transaction result
            ProcessSmartlinkResultNow(values, values.TransactionResultValue, true);
        }

        /// <summary>
        /// Used after a live purchase or refund, where the reply carries Result and no reference
        /// check is made.
        /// </summary>
        private void ProcessSmartlinkResult(SmartlinkReturnData values)
        {
            // values contains a valid, non-transaction result
            ProcessSmartlinkResultNow(values, values.ResultValue, false);
        }

        /// <summary>
        /// Maps a Smartlink result code onto the action's status, amounts, card details and
        /// signature flag, then saves the action. Known failure codes mark it Failed and no longer
        /// in a transaction. An unrecognised code leaves it InProgress so recovery will be tried.
        /// </summary>
        private void ProcessSmartlinkResultNow(SmartlinkReturnData values, string resultValue, bool checkTransactionID)
        {
            // When DebugAction is 2002 the process exits before any result is applied or saved.
            if (DebugAction == 2002)
            {
                LogAdd("EFTPOS debug action 2002 - 'ExitBeforeReturn'", false);
                MessageBox.Show("EFTPOS debug action 2002 - 'ExitBeforeReturn'");
                System.Environment.Exit(0);
            }
            switch (resultValue)
            {
                case SmartlinkFunctions.ResultOkAccepted:
                case SmartlinkFunctions.ResultOk:
                    //The transaction was authorised and no further action is required.
                    bool resultsOK = true;
                    if (checkTransactionID)
                    {
                        // The stored reference is lowercased, but the returned PosReferenceID is
                        // compared as it is, so the two match only when the returned value is
                        // already lowercase. A mismatch marks the transaction failed even though
                        // the code was OK.
                        if (_EftposAction.IbisTxnRef.ToLower() != values.PosReferenceID)
                        {
                            LogAdd("The transaction failed and was not processed.", true);
                            _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                            _EftposAction.InTransaction = false;
                            resultsOK = false;
                        }
                    }
                    if (resultsOK)
                    {
                        // The terminal's amounts replace the requested ones when a total is
                        // present. For example, total "2500" and cash "500" on a purchase give
                        // cashout 5.00 and payment 20.00, while a refund total of "1550" gives
                        // AmountPayment -15.50.
                        if (values.AmountTotal != null)
                        {
                            decimal total = Convert.ToDecimal(values.AmountTotal) / 100;
                            decimal cash = Convert.ToDecimal(values.AmountCash) / 100;
                            if (values.Function == SmartlinkFunctions.CardRefund)
                            {
                                _EftposAction.AmountPayment = -total;
                            }
                            else
                            {
                                _EftposAction.AmountCashout = cash;
                                _EftposAction.AmountPayment = total - cash;
                            }
                        }
                        _EftposAction.CardType = values.CardType;
                        _EftposAction.ProviderTxnRef = values.AcquirerRef;
                        _EftposAction.EftposStatus = Base.EftposAction.eStatus.Successful;
                        // This flag decides in DoTransaction whether a duplicate receipt is
                        // printed.
                        _EftposAction.IsSignedReceipt = values.ReceiptText.Contains("WITH SIGNATURE");
                    }

                    break;

                case SmartlinkFunctions.ResultCancelled:
                    LogAdd("The transaction was cancelled before it was completed.", true);
                    _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartlinkFunctions.ResultOkDeclined:
                    LogAdd("The card was declined by the EFTPOS provider.", true);
                    _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartlinkFunctions.ResultOkUnavailable:
                    LogAdd("There was a problem with the up-stream EFTPOS and the transaction could not be made.", true);
                    LogAdd(string.Format("Failed: {0}|{1}", resultValue, values.AdditionalResultText), true);
                    _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartlinkFunctions.ResultFailed:
                    LogAdd("The Transaction failed.", true);
                    LogAdd(string.Format("Failed: {0}|{1}", resultValue, values.AdditionalResultText), true);
                    _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartlinkFunctions.ResultFailedInterface:
                    LogAdd("There was a problem with the Smartlink interface and the transaction failed., true", false);
                    LogAdd(string.Format("Failed: {0}|{1}", resultValue, values.AdditionalResultText), true);
                    _EftposAction.EftposStatus = Base.EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                // An unknown code is treated as an unknown outcome, not as a failure, so
                // DoTransaction runs recovery instead of discarding a sale that may have gone
                // through.
                default:
                    LogAdd("The EFTPOS result returned is unknown and not handled by WelraRix.", true);
                    LogAdd(string.Format("Unknown repsonse: {0}|{1}", resultValue, values.AdditionalResultText), true);
                    _EftposAction.EftposStatus = Base.EftposAction.eStatus.InProgress;
                    _EftposAction.InTransaction = true;
                    break;
            }
            // Saved after every outcome, so the stored record matches the action's final status.
            SaveTransaction();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the session and ServerAgent, then suppresses finalisation because no finalizer
        /// work remains.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                LogAdd("Disposing - ServerAgent.Finalise", false);
                // EndSession(true) closes and finalises only if the session is still open.
                // Finalise is then called again on its own, with any exception ignored so disposal
                // always completes.
                EndSession(true);
                try
                {
                    ServerAgent.Finalise();
                }
                catch (Exception) { }
            }
        }

        #endregion
    }
}
