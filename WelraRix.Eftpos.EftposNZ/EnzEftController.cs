/*
 * Drives an EFTPOS terminal through an ActiveX control hosted on a hidden form, turning each
 * requested EftposAction into a modal dialog plus a control call whose reply comes back as an
 * event. DoTransaction picks the dialog: SimpleActionForm for setup, settlement, reprint and check
 * actions, or PurchaseRefundForm for Goods, Services and Refund. ExecuteSimpleAction and
 * ExecutePurchaseRefund start the device operation. The matching event handler writes the outcome
 * into the shared _EftposAction, saves it and closes the dialog by setting its DialogResult.
 * Events must be wired, which the Initialise action does, before replies can be handled. A
 * purchase left InProgress when its dialog closes goes through RecoverTransaction, which asks the
 * terminal for its last transaction.
 */
namespace WelraRix.Eftpos.EftposNZ
{
    using System;
    using System.Windows.Forms;
    using AxENZEFTLib;
    using Base;

    /// <summary>
    /// Owns the OcxHost form and releases it in Dispose, after first unsubscribing every control
    /// event.
    /// </summary>
    public class EnzEftController : EftposControllerBase, IDisposable
    {
        // Needed to contain EFTPOS control
        private OcxHost EFTPOSCtrlForm;

        public EnzEftController(SettingsObj settings) : base(settings)
        {
            // The host form is built here, but whether its ActiveX control actually loaded is only
            // checked later through LoadSuccessful.
            EFTPOSCtrlForm = new OcxHost();
        }

        public bool ActiveXLoadSuccessful
        {
            // The null check makes this return false after Dispose has cleared the field, rather
            // than throwing.
            get { return EFTPOSCtrlForm != null && EFTPOSCtrlForm.LoadSuccessful; }
        }

        // Wire up events
        public void WireEvents(bool unwireOnly = false)
        {
            // If the control did not load, nothing is subscribed and the current action is marked
            // Incomplete, so later replies would never reach the handlers.
            if (!EFTPOSCtrlForm.LoadSuccessful)
            {
                LogAdd("Can not initialised because form load was not successful", true);
                _EftposAction.EftposStatus = EftposAction.eStatus.Incomplete;
                return;
            }
            // Every handler is removed before it is added, so calling this again, as each
            // Initialise does, leaves one subscription per event instead of stacking duplicate
            // callbacks that would each run.
            try
            {
                // Wire up events
                EFTPOSCtrlForm.EFTPOSCtrl.InProgress -= new _DENZEFTEvents_InProgressEventHandler(EFTPOSCtrl_InProgress);
                EFTPOSCtrlForm.EFTPOSCtrl.PrintReceiptEvent -= new _DENZEFTEvents_PrintReceiptEventEventHandler(EFTPOSCtrl_PrintReceiptEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.TransactionEvent -= new EventHandler(EFTPOSCtrl_TransactionEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.ReprintReceiptEvent -= new EventHandler(EFTPOSCtrl_ReprintReceiptEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.SettlementCutoverEvent -= new EventHandler(EFTPOSCtrl_SettlementCutoverEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.SettlementEnquiryEvent -= new EventHandler(EFTPOSCtrl_SettlementEnquiryEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.LogonEvent -= new EventHandler(EFTPOSCtrl_LogonEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.GetLastTransactionEvent -= new EventHandler(EFTPOSCtrl_GetLastTransactionEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.GetMerchantsEvent -= new EventHandler(EFTPOSCtrl_GetMerchantsEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.GetMerchantsEvent -= new EventHandler(EFTPOSCtrl_GetMerchantsEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.ChequeVerifyEvent -= new EventHandler(EFTPOSCtrl_ChequeVerifyEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.ControlPanelEvent -= new EventHandler(EFTPOSCtrl_ControlPanelEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.GetLastReceiptEvent -= new EventHandler(EFTPOSCtrl_GetLastReceiptEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.JournalViewerEvent -= new EventHandler(EFTPOSCtrl_JournalViewerEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.QueryCardEvent -= new EventHandler(EFTPOSCtrl_QueryCardEvent);
                EFTPOSCtrlForm.EFTPOSCtrl.StatusEvent -= new EventHandler(EFTPOSCtrl_StatusEvent);
                // Dispose passes true to take the handlers off without re-adding them.
                if (unwireOnly == false)
                {
                    EFTPOSCtrlForm.EFTPOSCtrl.InProgress += new _DENZEFTEvents_InProgressEventHandler(EFTPOSCtrl_InProgress);
                    EFTPOSCtrlForm.EFTPOSCtrl.PrintReceiptEvent += new _DENZEFTEvents_PrintReceiptEventEventHandler(EFTPOSCtrl_PrintReceiptEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.TransactionEvent += new EventHandler(EFTPOSCtrl_TransactionEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.ReprintReceiptEvent += new EventHandler(EFTPOSCtrl_ReprintReceiptEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.SettlementCutoverEvent += new EventHandler(EFTPOSCtrl_SettlementCutoverEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.SettlementEnquiryEvent += new EventHandler(EFTPOSCtrl_SettlementEnquiryEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.LogonEvent += new EventHandler(EFTPOSCtrl_LogonEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.GetLastTransactionEvent += new EventHandler(EFTPOSCtrl_GetLastTransactionEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.GetMerchantsEvent += new EventHandler(EFTPOSCtrl_GetMerchantsEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.ChequeVerifyEvent += new EventHandler(EFTPOSCtrl_ChequeVerifyEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.ControlPanelEvent += new EventHandler(EFTPOSCtrl_ControlPanelEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.GetLastReceiptEvent += new EventHandler(EFTPOSCtrl_GetLastReceiptEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.JournalViewerEvent += new EventHandler(EFTPOSCtrl_JournalViewerEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.QueryCardEvent += new EventHandler(EFTPOSCtrl_QueryCardEvent);
                    EFTPOSCtrlForm.EFTPOSCtrl.StatusEvent += new EventHandler(EFTPOSCtrl_StatusEvent);
                }
            }
            catch (Exception ex)
            {
                // A failure while subscribing is logged and recorded as Incomplete, not rethrown,
                // so the caller only learns of it through the action status.
                LogAdd("Initialisation failed: " + ex.Message, true);
                _EftposAction.EftposStatus = EftposAction.eStatus.Incomplete;
            }
        }

        public override void DoTransaction(EftposAction eftposAction)
        {
            base.DoTransaction(eftposAction);

            switch (eftposAction.ActionToDo)
            {
                // No device call is made; the action is reported Successful so callers carry on as
                // if the upload had finished.
                case EftposAction.eAction.UploadOfflineTransactions:
                    LogAdd("Skipped - UploadOfflineTransaction not supported by EftposNZ");
                    _EftposAction.EftposStatus = EftposAction.eStatus.Successful;
                    break;
                case EftposAction.eAction.Initialise:
                case EftposAction.eAction.ControlPanel:
                case EftposAction.eAction.DisplayLogs:
                case EftposAction.eAction.SettlementEnquiry:
                case EftposAction.eAction.SettlementCutover:
                case EftposAction.eAction.ReprintReceipt:
                case EftposAction.eAction.CheckTransaction:
                    // ShowDialog blocks until one of the event handlers below sets
                    // _SimpleActionForm.DialogResult, which closes the modal form.
                    _SimpleActionForm = new SimpleActionForm(this, _EftposAction);
                    _SimpleActionForm.ShowDialog();
                    _SimpleActionForm.Dispose();
                    // The terminal's response text is copied whatever the outcome, and only a
                    // non-Successful status leads to the error box built from LastMessage.
                    _EftposAction.Message = EFTPOSCtrlForm.EFTPOSCtrl.ResponseText;
                    if (_EftposAction.EftposStatus != EftposAction.eStatus.Successful)
                        MessageBox.Show("The Eftpos Action could not be completed because of the following errors:\r\n\r\n" + LastMessage, "Eftpos error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case EftposAction.eAction.Goods:
                case EftposAction.eAction.Services:
                case EftposAction.eAction.Refund:
                    // This form receives the eftposAction parameter, while the status checks below
                    // read the shared _EftposAction field.
                    _PurchaseRefundForm = new PurchaseRefundForm(this, eftposAction);
                    _PurchaseRefundForm.ShowDialog();
                    _PurchaseRefundForm.Dispose();
                    LogAdd("DoTransaction: form exited");
                    // EFTPOSCtrl_TransactionEvent sets Successful or Incomplete before it closes
                    // the form, so InProgress here means no final outcome was recorded and the
                    // terminal must be asked what happened.
                    if (_EftposAction.EftposStatus == EftposAction.eStatus.InProgress)
                    {
                        // If still in progress on return (cancel pressed), then recover the transaction
                        LogAdd("DoTransaction: entering recover transaction after eftpos screen shown");
                        RecoverTransaction();
                    }
                    else
                    {
                        // If there was a problem (such as eftpos hardware unavailable, then display a message
                        if (EFTPOSCtrlForm.EFTPOSCtrl.Success == false || EFTPOSCtrlForm.EFTPOSCtrl.ResponseText == "UNABLE TO PROCESS")
                        {
                            LogAdd("DoTransaction: Problem talking to hardware - " + EFTPOSCtrlForm.EFTPOSCtrl.ResponseText);
                            MessageBox.Show("There was a problem talking to the EFTPOS hardware \r\n\r\n" + EFTPOSCtrlForm.EFTPOSCtrl.ResponseText);
                        }
                    }
                    break;
                default:
                    // Any action not routed above, such as an unlisted enum value, ends here.
                    throw new ArgumentException(String.Format("ActionToDo: {0} not implemented or incorrect value passed", eftposAction.ToString()));
            }

            // Debug for demonstrating how recovery works
            if (DebugAction == 3003)
            {
                // When DebugAction is 3003 the whole process ends after the dialog has closed and
                // the outcome was saved, but before the exit log line, so the caller never gets
                // control back.
                MessageBox.Show("Eftpos debug action 3003 - 'ExitBeforeCommitt'");
                System.Environment.Exit(0);
            }

            // Logs the final status that the caller will read from the action.
            LogAdd("DoTransaction: exiting succesful=" + _EftposAction.EftposStatus);
        }

        public override void ExecutePurchaseRefund()
        {
            // Kept in a local so that a refund can be negated without changing the stored
            // AmountPayment.
            var txnAmount = _EftposAction.AmountPayment;

            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.Goods:
                case EftposAction.eAction.Services:
                    // Goods and Services both go to the terminal as type "P"; nothing else
                    // separates them here.
                    EFTPOSCtrlForm.EFTPOSCtrl.TxnType = "P";
                    break;
                case EftposAction.eAction.Refund:
                    // A refund is sent as type "R" with a negated amount: AmountPayment 25.00
                    // becomes AmtPurchase -25.00, and EFTPOSCtrl_TransactionEvent negates it
                    // again, so if the control reports -25.00 back the action records 25.00.
                    EFTPOSCtrlForm.EFTPOSCtrl.TxnType = "R";
                    txnAmount = -txnAmount;
                    break;
                default:
                    throw new Exception("Invalid transaction type: " + _EftposAction.ActionToDo);
            }

            EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase = txnAmount;
            // The cashout amount is passed unchanged, including for refunds.
            EFTPOSCtrlForm.EFTPOSCtrl.AmtCash = _EftposAction.AmountCashout;
            EFTPOSCtrlForm.EFTPOSCtrl.TxnRef = _EftposAction.IbisTxnRef;
            string s = string.Format("ExecutePurchaseRefund  TxnType:{0}  AmtPurchase:{1}  AmtCash:{2}  TxnRef:{3}",
                EFTPOSCtrlForm.EFTPOSCtrl.TxnType, EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase, EFTPOSCtrlForm.EFTPOSCtrl.AmtCash, EFTPOSCtrlForm.EFTPOSCtrl.TxnRef);
            LogAdd(s);
            // The form is disabled, InTransaction is set and the action is saved before the
            // terminal is told to start, so saved state already shows an open transaction if the
            // process stops during the device call.
            _PurchaseRefundForm.Enabled = false;
            _EftposAction.InTransaction = true;
            SaveTransaction();
            // The result is not read here; it comes back through EFTPOSCtrl_TransactionEvent,
            // which also closes the purchase form.
            EFTPOSCtrlForm.EFTPOSCtrl.DoTransaction();
        }

        public override void ExecuteSimpleAction()
        {
            // Each case starts one terminal operation, and the matching handler below records the
            // outcome and closes _SimpleActionForm; an action with no case throws.
            LogAdd("ExecuteSimpleAction:" + _EftposAction.ActionToDo);
            switch (_EftposAction.ActionToDo)
            {
                // 1. Get merchants
                case EftposAction.eAction.Initialise:
                    // Events are wired just before the merchants request so that
                    // EFTPOSCtrl_GetMerchantsEvent is subscribed when the reply arrives; the other
                    // cases rely on an earlier Initialise having done this.
                    WireEvents();
                    EFTPOSCtrlForm.EFTPOSCtrl.DoGetMerchants();
                    break;
                // 2. Logon
                case EftposAction.eAction.ControlPanel:
                    EFTPOSCtrlForm.EFTPOSCtrl.DoLogon();
                    break;
                case EftposAction.eAction.CheckTransaction:
                    // CheckTransaction shares the last-transaction query with recovery, and
                    // EFTPOSCtrl_GetLastTransactionEvent tells the two apart by ActionToDo.
                    EFTPOSCtrlForm.EFTPOSCtrl.DoGetLastTransaction();
                    break;
                case EftposAction.eAction.ReprintReceipt:
                    EFTPOSCtrlForm.EFTPOSCtrl.DoReprintReceipt();
                    break;
                case EftposAction.eAction.SettlementCutover:
                    EFTPOSCtrlForm.EFTPOSCtrl.DoSettlementCutover();
                    break;
                case EftposAction.eAction.SettlementEnquiry:
                    EFTPOSCtrlForm.EFTPOSCtrl.DoSettlementEnquiry();
                    break;
                default:
                    throw new Exception("Unknown transaction type: " + _EftposAction.ActionToDo);
            }
        }

        // This is the callback for the 'Transaction' event fired by EFTPOSctrl.
        private void EFTPOSCtrl_TransactionEvent(object sender, System.EventArgs e)
        {
            // The control may raise this off the UI thread; Invoke re-runs the handler
            // synchronously on the thread that owns the control, and the return stops the body
            // running twice.
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_TransactionEvent), new object[] { sender, e });
                return;
            }

            LogAdd(string.Format("EFTPOSCtrl_TransactionEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // When DebugAction is 2002 the process ends after the terminal has replied but before
            // SaveTransaction, so the last saved state still has InTransaction true from
            // ExecutePurchaseRefund.
            if (DebugAction == 2002)
            {
                LogAdd("Eftpos debug action 2002 - 'ExitBeforeReturn'");
                MessageBox.Show("Eftpos debug action 2002 - 'ExitBeforeReturn'");
                System.Environment.Exit(0);
            }

            try
            {
                // LastTxnSuccess, not Success, decides whether the purchase or refund went
                // through.
                if (EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess == true)
                {
                    // A refund's amount is negated back to the positive value the action started
                    // with, and its cashout is left as it was.
                    if (EFTPOSCtrlForm.EFTPOSCtrl.TxnType == "R")
                    {
                        _EftposAction.AmountPayment = -EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase;
                    }
                    else
                    {
                        _EftposAction.AmountPayment = EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase;
                        _EftposAction.AmountCashout = EFTPOSCtrlForm.EFTPOSCtrl.AmtCash;
                    }
                    _EftposAction.CardType = EFTPOSCtrlForm.EFTPOSCtrl.CardType;
                    // Trimmed TxnRef becomes the provider reference here, whereas the recovery
                    // path stores Stan instead.
                    _EftposAction.ProviderTxnRef = EFTPOSCtrlForm.EFTPOSCtrl.TxnRef.Trim();
                    _EftposAction.EftposStatus = EftposAction.eStatus.Successful;
                    
                    string s = string.Format("EFTPOSCtrl_TransactionEvent  TxnType:{0}  AmtPurchase:{1}  AmtCash:{2}  TxnRef:{3}",
                        EFTPOSCtrlForm.EFTPOSCtrl.TxnType, EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase, EFTPOSCtrlForm.EFTPOSCtrl.AmtCash, EFTPOSCtrlForm.EFTPOSCtrl.TxnRef);
                    LogAdd(s);
                }
                else
                {
                    // Only the failure path clears InTransaction; a success leaves it set as
                    // ExecutePurchaseRefund left it.
                    _EftposAction.EftposStatus = EftposAction.eStatus.Incomplete;
                    _EftposAction.InTransaction = false;
                    _EftposAction.Message = EFTPOSCtrlForm.EFTPOSCtrl.ResponseText;
                    LogAdd("EFTPOSCtrl_TransactionEvent  Response: " + EFTPOSCtrlForm.EFTPOSCtrl.ResponseText, true);
                }
            }
            catch (Exception ex)
            {
                // A failure here is shown to the user, but the code still falls through to
                // save and close the form, so the dialog never hangs.
                MessageBox.Show(ex.Message);
            }

            // Runs after success, failure or a caught exception, so the outcome is always saved
            // and the purchase dialog always closed.
            SaveTransaction();
            _PurchaseRefundForm.DialogResult = DialogResult.OK;
        }

        private void EFTPOSCtrl_GetLastTransactionEvent(object sender, System.EventArgs e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_GetLastTransactionEvent), new object[] { sender, e });
                return;
            }
            // Serves both the CheckTransaction action and the recovery form, and the ending of the
            // method branches on which one is active.
            LogAdd(string.Format("EftCtrl_GetLastTransactionEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));

            if (EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess == true)
            {
                // The terminal's last transaction is accepted only if its trimmed TxnRef equals
                // IbisTxnRef; a successful transaction with another ref is logged as a mismatch
                // and left Incomplete.
                if (EFTPOSCtrlForm.EFTPOSCtrl.TxnRef.Trim() == _EftposAction.IbisTxnRef)
                {
                    // The receipt request is started before the fields are read; its event only
                    // writes to the log.
                    EFTPOSCtrlForm.EFTPOSCtrl.DoGetLastReceipt();
                    if (EFTPOSCtrlForm.EFTPOSCtrl.TxnType == "R")
                        _EftposAction.AmountPayment = -EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase;
                    else
                        _EftposAction.AmountPayment = EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase;
                    _EftposAction.CardType = EFTPOSCtrlForm.EFTPOSCtrl.CardType;
                    // Cashout is copied for refunds too on this path, unlike in
                    // EFTPOSCtrl_TransactionEvent.
                    _EftposAction.AmountCashout = EFTPOSCtrlForm.EFTPOSCtrl.AmtCash;
                    // The provider reference comes from Stan here, not TxnRef as in
                    // EFTPOSCtrl_TransactionEvent.
                    _EftposAction.ProviderTxnRef = EFTPOSCtrlForm.EFTPOSCtrl.Stan.ToString();
                    _EftposAction.EftposStatus = EftposAction.eStatus.Successful;
                    string s = string.Format("EFTPOSCtrl_GetLastTransactionEvent  TxnType:{0}  AmtPurchase:{1}  AmtCash:{2}  TxnRef:{3}",
                        EFTPOSCtrlForm.EFTPOSCtrl.TxnType, EFTPOSCtrlForm.EFTPOSCtrl.AmtPurchase, EFTPOSCtrlForm.EFTPOSCtrl.AmtCash, EFTPOSCtrlForm.EFTPOSCtrl.TxnRef);
                    LogAdd(s);
                }
                else
                {
                    _EftposAction.EftposStatus = EftposAction.eStatus.Incomplete;
                    LogAdd("EFTPOSCtrl_GetLastTransactionEvent - trans IDs do not match");
                }

            }
            else
            {
                // if last transaction was not ok but the transaction ref matches the one we sent then it probably means we have got the response to the last transaction
                if (EFTPOSCtrlForm.EFTPOSCtrl.TxnRef.Trim() == _EftposAction.IbisTxnRef)
                {
                    // The receipt is only requested; the status is still set to Incomplete on the
                    // next line whether or not the ref matched.
                    EFTPOSCtrlForm.EFTPOSCtrl.DoGetLastReceipt();
                }
                _EftposAction.EftposStatus = EftposAction.eStatus.Incomplete;
            }
            // The outcome is saved before either dialog is updated or closed.
            SaveTransaction();
            // A CheckTransaction action's dialog is closed here. The recovery form stays open: it
            // is updated with the outcome, but this handler does not close it.
            if (_EftposAction.ActionToDo == EftposAction.eAction.CheckTransaction)
                _SimpleActionForm.DialogResult = DialogResult.OK;
            else
                _RecoverTransactionForm.UpdateDisplay(_EftposAction);
        }

        /// <summary>
        /// The in-progress event args are not EventArgs, so EventHandler cannot carry them into
        /// Invoke and this delegate is needed.
        /// </summary>
        private delegate void EftposInProgress(object sender, _DENZEFTEvents_InProgressEvent e);

        private void EFTPOSCtrl_InProgress(object sender, _DENZEFTEvents_InProgressEvent e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EftposInProgress(EFTPOSCtrl_InProgress), new object[] { sender, e });
                return;
            }
            // The handler only logs; it changes no status and closes no dialog.
            LogAdd(string.Format("EFTPOSCtrl_InProgress  Success={0}  LastTxnSuccess={1}  InProgress={2}",
                    EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess, e.inProgress));
        }

        private void EFTPOSCtrl_GetMerchantsEvent(object sender, System.EventArgs e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_GetMerchantsEvent), new object[] { sender, e });
                return;
            }
            LogAdd(string.Format("EFTPOSCtrl_GetMerchantsEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // Only this handler judges by Success rather than LastTxnSuccess, and its result also
            // sets IsInitialised.
            _EftposAction.EftposStatus = (EFTPOSCtrlForm.EFTPOSCtrl.Success == true) ? EftposAction.eStatus.Successful : EftposAction.eStatus.Incomplete;
            IsInitialised = _EftposAction.EftposStatus == EftposAction.eStatus.Successful;
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        private void EFTPOSCtrl_LogonEvent(object sender, System.EventArgs e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_LogonEvent), new object[] { sender, e });
                return;
            }
            LogAdd(string.Format("EFTPOSCtrl_LogonEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // HasLoggedOn follows the logon result, so a failed logon clears it.
            _EftposAction.EftposStatus = (EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess == true) ? EftposAction.eStatus.Successful : EftposAction.eStatus.Incomplete;
            HasLoggedOn = _EftposAction.EftposStatus == EftposAction.eStatus.Successful;
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        private void EFTPOSCtrl_SettlementEnquiryEvent(object sender, System.EventArgs e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_SettlementEnquiryEvent), new object[] { sender, e });
                return;
            }
            LogAdd(string.Format("EFTPOSCtrl_SettlementEnquiryEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // Same pattern as the other simple actions: LastTxnSuccess becomes the status and the
            // dialog is closed.
            _EftposAction.EftposStatus = (EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess == true) ? EftposAction.eStatus.Successful : EftposAction.eStatus.Incomplete;
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        private void EFTPOSCtrl_SettlementCutoverEvent(object sender, System.EventArgs e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_SettlementCutoverEvent), new object[] { sender, e });
                return;
            }
            LogAdd(string.Format("EFTPOSCtrl_SettlementCutoverEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // Records the cutover result from LastTxnSuccess, then closes the dialog.
            _EftposAction.EftposStatus = (EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess == true) ? EftposAction.eStatus.Successful : EftposAction.eStatus.Incomplete;
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        private void EFTPOSCtrl_ReprintReceiptEvent(object sender, System.EventArgs e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EventHandler(EFTPOSCtrl_ReprintReceiptEvent), new object[] { sender, e });
                return;
            }
            LogAdd(string.Format("EFTPOSCtrl_ReprintReceiptEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // Reprint success comes from LastTxnSuccess, and the dialog closes either way.
            _EftposAction.EftposStatus = (EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess == true) ? EftposAction.eStatus.Successful : EftposAction.eStatus.Incomplete;
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Needed for the same reason as EftposInProgress, because the receipt event args are not
        /// EventArgs.
        /// </summary>
        private delegate void EftposPrintReceiptEvent(object sender, _DENZEFTEvents_PrintReceiptEventEvent e);

        // This fires when EFTPOSctrl is ready to print. Note it may not always print a receipt, just return
        // debugging data.
        private void EFTPOSCtrl_PrintReceiptEvent(object sender, _DENZEFTEvents_PrintReceiptEventEvent e)
        {
            if (EFTPOSCtrlForm.EFTPOSCtrl.InvokeRequired)
            {
                EFTPOSCtrlForm.EFTPOSCtrl.Invoke(new EftposPrintReceiptEvent(EFTPOSCtrl_PrintReceiptEvent), new object[] { sender, e });
                return;
            }
            LogAdd(string.Format("EftCtrl_PrintReceiptEvent  Success={0}  LastTxnSuccess={1}",
                EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
            // The receipt text is logged in full before it is printed.
            LogAdd(EFTPOSCtrlForm.EFTPOSCtrl.Receipt);

            // Print the new receipt
            PrintReceipt(EFTPOSCtrlForm.EFTPOSCtrl.Receipt);

            // The second copy is only for Goods, Services and Refund; other actions print once.
            if (_EftposAction.ActionToDo == EftposAction.eAction.Goods || _EftposAction.ActionToDo == EftposAction.eAction.Services ||
                _EftposAction.ActionToDo == EftposAction.eAction.Refund)
            {
                // Do not print customer receipt again if "WITH SIGNATURE" is in the receipt
                bool foundWithSignature = EFTPOSCtrlForm.EFTPOSCtrl.Receipt.Contains("WITH SIGNATURE");
                // A duplicate is printed only when the setting is on and the receipt lacks the
                // exact, case-sensitive text "WITH SIGNATURE".
                if (Settings.PrintDuplicateEftposReceipt && foundWithSignature == false)
                {
                    PrintReceipt(EFTPOSCtrlForm.EFTPOSCtrl.Receipt);
                }
            }
        }

        // This method is used to start the Recovery process
        public override void RecoverTransaction()
        {
            // The status is reset to InProgress so the recovery form starts from an undecided
            // state until EFTPOSCtrl_GetLastTransactionEvent settles it.
            _EftposAction.EftposStatus = EftposAction.eStatus.InProgress;
            _RecoverTransactionForm = new RecoverTransactionForm(this, _EftposAction, false);
            _RecoverTransactionForm.ShowDialog();
            _RecoverTransactionForm.Dispose();
            // Clearing the field means it refers to a form only while the recovery dialog is open,
            // which is when EFTPOSCtrl_GetLastTransactionEvent updates it.
            _RecoverTransactionForm = null;
        }

        // This function is called once the RecoverTranasactionForm has loaded
        // it tells the controller to start the comms with the actual hardware
        public override void ExecuteRecovery(bool runInitialiseNow = false)
        {
            // The base is always called with false, whatever runInitialiseNow holds, and then the
            // terminal's last transaction is requested; the reply arrives in
            // EFTPOSCtrl_GetLastTransactionEvent.
            base.ExecuteRecovery(false);
            EFTPOSCtrlForm.EFTPOSCtrl.DoGetLastTransaction();
        }

        public override string VersionInfo
        {
            get
            {
                // Gives "EftposNZ-" followed by this assembly's four-part version number.
                return "EftposNZ-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        private void EFTPOSCtrl_StatusEvent(object sender, System.EventArgs e)
        {
            // This handler and the ones below it skip the InvokeRequired check and only log the
            // control's two flags.
            LogAdd(string.Format("EFTPOSCtrl_StatusEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
        }

        private void EFTPOSCtrl_QueryCardEvent(object sender, System.EventArgs e)
        {
            // Logs the two flags only; no status is changed.
            LogAdd(string.Format("EFTPOSCtrl_QueryCardEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
        }

        private void EFTPOSCtrl_JournalViewerEvent(object sender, System.EventArgs e)
        {
            // Logs the two flags only; no dialog is closed.
            LogAdd(string.Format("EFTPOSCtrl_JournalViewerEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
        }

        private void EFTPOSCtrl_ControlPanelEvent(object sender, System.EventArgs e)
        {
            // Logging only, with no cross-thread marshalling.
            LogAdd(string.Format("EFTPOSCtrl_ControlPanelEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
        }

        private void EFTPOSCtrl_ChequeVerifyEvent(object sender, System.EventArgs e)
        {
            // Logging only; the action is untouched.
            LogAdd(string.Format("EFTPOSCtrl_ChequeVerifyEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
        }

        private void EFTPOSCtrl_GetLastReceiptEvent(object sender, System.EventArgs e)
        {
            // Only logs; EFTPOSCtrl_GetLastTransactionEvent requests the receipt but does not wait
            // for this event.
            LogAdd(string.Format("EFTPOSCtrl_GetLastReceiptEvent  Success={0}  LastTxnSuccess={1}", EFTPOSCtrlForm.EFTPOSCtrl.Success, EFTPOSCtrlForm.EFTPOSCtrl.LastTxnSuccess));
        }

        public override void Dispose()
        {
            Dispose(true);
            // The usual pattern: dispose managed state now and tell the garbage collector no
            // finalizer work remains.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Does work only when called with disposing true; with false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                LogAdd("Disposing - Unwiring events");
                // Handlers are removed before the host is disposed so the control holds no
                // delegates back into this controller.
                WireEvents(true);
                LogAdd("Disposing - Disposing Eftpos Control form");
                EFTPOSCtrlForm.Dispose();
                // Setting the field to null makes ActiveXLoadSuccessful report false from now on.
                EFTPOSCtrlForm = null;
            }
        }


    }
}
