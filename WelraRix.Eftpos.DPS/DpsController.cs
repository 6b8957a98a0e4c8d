/*
 * Drives an EFTPOS terminal through an ActiveX control kept on a hidden OcxHost form, mapping each
 * requested EftposAction onto a call on that control. DoTransaction shows a modal dialog that is
 * given this controller, and ExecutePurchaseRefund or ExecuteSimpleAction run while that dialog is
 * open to start an asynchronous request on the control. The control answers through events
 * attached by WireEvents. The handlers marshal onto the control's thread, copy results into the
 * shared _EftposAction and, where they end an action, close the open dialog by setting its
 * DialogResult. Purchases left in the Recovering state are resolved by querying the terminal's
 * last transaction and matching its reference.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Reflection;
using WelraRix.Eftpos.Base;

namespace WelraRix.Eftpos.DPS
{
    public class DpsController : EftposControllerBase, IDisposable
    {
        /// <summary>
        /// Hidden host form; all terminal calls in this class go through its DpsOcx control.
        /// Dispose sets it to null, after which ActiveXLoadSuccessful reports false.
        /// </summary>
        private OcxHost EFTPOSCtrlForm;
        /// <summary>
        /// These values are written to DpsOcx.TxnType, and the authorise handler compares TxnType
        /// with TxnType_Refund to decide how to read the amounts back.
        /// </summary>
        private const string TxnType_Purchase = "Purchase";
        private const string TxnType_Refund = "Refund";

        /// <summary>
        /// Set just before PrintReceipt requests a duplicate copy; the next PrintReceipt call
        /// clears it and returns before the duplicate check, so the duplicate does not request yet
        /// another copy.
        /// </summary>
        private bool ReprintingReceipt { get; set; }

        public DpsController(SettingsObj settings)
    : base(settings)
        {
            // The host form is built here, so a missing ActiveX registration is detected at
            // construction; the controller still constructs, with LoadSuccessful false.
            EFTPOSCtrlForm = new OcxHost();
        }

        public bool ActiveXLoadSuccessful
        {
            get { return (EFTPOSCtrlForm != null && EFTPOSCtrlForm.LoadSuccessful); }
        }

        /// <summary>
        /// Handlers are removed before being added, so repeated calls leave each event with one
        /// subscription. In C#, removing a handler that was never attached does nothing, and a new
        /// delegate for the same method on the same instance matches the attached one. With
        /// unwireOnly true it only detaches, as Dispose does.
        /// </summary>
        public void WireEvents(bool unwireOnly = false)
        {
            if (!EFTPOSCtrlForm.LoadSuccessful)
            {
                LogAdd("Cannot be initialised because form load was not successful", true);
                _EftposAction.EftposStatus = EftposAction.eStatus.Error;
                return;
            }

            try
            {
                // Make sure it's not wired twice...
                EFTPOSCtrlForm.DpsOcx.AuthorizeEvent -= new System.EventHandler(DpsOcx_AuthorizeEvent);
                EFTPOSCtrlForm.DpsOcx.OutputReceiptEvent -= new EventHandler(DpsOcx_OutputReceiptEvent);
                EFTPOSCtrlForm.DpsOcx.GetLastReceiptEvent -= new EventHandler(DpsOcx_GetLastReceiptEvent);
                EFTPOSCtrlForm.DpsOcx.GetLastTransactionEvent -= new EventHandler(DpsOcx_GetLastTransactionEvent);
                EFTPOSCtrlForm.DpsOcx.SettlementDoneEvent -= new EventHandler(DpsOcx_SettlementDoneEvent);
                EFTPOSCtrlForm.DpsOcx.LogonDoneEvent -= new EventHandler(DpsOcx_LogonDoneEvent);
                EFTPOSCtrlForm.DpsOcx.StatusChangedEvent -= new EventHandler(DpsOcx_StatusChangedEvent);
                EFTPOSCtrlForm.DpsOcx.OnlineEvent -= new EventHandler(DpsOcx_OnlineEvent);

                // Re-wire the events if they aren't being unwired...
                if (!unwireOnly)
                {
                    EFTPOSCtrlForm.DpsOcx.AuthorizeEvent += new System.EventHandler(DpsOcx_AuthorizeEvent);
                    EFTPOSCtrlForm.DpsOcx.OutputReceiptEvent += new EventHandler(DpsOcx_OutputReceiptEvent);
                    EFTPOSCtrlForm.DpsOcx.GetLastReceiptEvent += new EventHandler(DpsOcx_GetLastReceiptEvent);
                    EFTPOSCtrlForm.DpsOcx.GetLastTransactionEvent += new EventHandler(DpsOcx_GetLastTransactionEvent);
                    EFTPOSCtrlForm.DpsOcx.SettlementDoneEvent += new EventHandler(DpsOcx_SettlementDoneEvent);
                    EFTPOSCtrlForm.DpsOcx.LogonDoneEvent += new EventHandler(DpsOcx_LogonDoneEvent);
                    EFTPOSCtrlForm.DpsOcx.StatusChangedEvent += new EventHandler(DpsOcx_StatusChangedEvent);
                    EFTPOSCtrlForm.DpsOcx.OnlineEvent += new EventHandler(DpsOcx_OnlineEvent);
                }
            }
            catch (Exception ex)
            {
                // Failures while attaching are logged and reported through the action status
                // rather than thrown.
                LogAdd("Initialisation failed: " + ex.Message, true);
                _EftposAction.EftposStatus = EftposAction.eStatus.Error;
            }
        }

        public override void DoTransaction(EftposAction eftposAction)
        {
            base.DoTransaction(eftposAction);

            switch (eftposAction.ActionToDo)
            {
                case EftposAction.eAction.UploadOfflineTransaction:
                    // Reported as OK so the caller treats the skipped upload as done.
                    LogAdd("Skipped - UploadOfflineTransaction not supported by EftposNZ", false);
                    _EftposAction.EftposStatus = EftposAction.eStatus.OK;
                    break;
                case EftposAction.eAction.Settlement:
                case EftposAction.eAction.Reconciliation:
                    // DoMaint is started and the action is marked OK straight away; no handler
                    // here waits for its result.
                    EFTPOSCtrlForm.DpsOcx.DoMaint();
                    _EftposAction.EftposStatus = EftposAction.eStatus.OK;
                    break;
                case EftposAction.eAction.Initialise:
                case EftposAction.eAction.Logon:
                case EftposAction.eAction.LogoffLogon:
                case EftposAction.eAction.LogoffLogonWithSettlement:
                case EftposAction.eAction.GetLastTransaction:
                case EftposAction.eAction.GetLastReceipt:
                    // The dialog is modal. ShowDialog returns once its DialogResult is set, which
                    // ExecuteSimpleAction does for Initialise and the event handlers do for the
                    // other actions.
                    _SimpleActionForm = new SimpleActionForm(this, _EftposAction);
                    _SimpleActionForm.ShowDialog();
                    _SimpleActionForm.Dispose();

                    // The control's response text is copied whether the action succeeded or
                    // failed.
                    _EftposAction.Message = EFTPOSCtrlForm.DpsOcx.ResponseText;
                    if (_EftposAction.EftposStatus != EftposAction.eStatus.OK)
                    {
                        MessageBox.Show("The Eftpos Action could not be completed because of the following errors:\r\n\r\n" + LastMessage, "Eftpos error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    break;
                case EftposAction.eAction.Purchase:
                case EftposAction.eAction.MerchantPurchase:
                case EftposAction.eAction.Refund:
                    // ShowDialog returns when DpsOcx_AuthorizeEvent sets this dialog's
                    // DialogResult.
                    _PurchaseRefundForm = new PurchaseRefundForm(this, eftposAction);
                    _PurchaseRefundForm.ShowDialog();
                    _PurchaseRefundForm.Dispose();
                    LogAdd("DoTransaction: form exited", false);
                    // If the dialog left the action in Recovering, the outcome is unknown, and
                    // RecoverTransaction looks it up with a last-transaction query matched on
                    // IbisTxnRef.
                    if (_EftposAction.EftposStatus == EftposAction.eStatus.Recovering)
                    {
                        LogAdd("DoTransaction: entering recover transaction after eftpos screen shown", false);
                        RecoverTransaction();
                    }
                    break;
                default:
                    // Any other action is rejected with an exception before the debug check and
                    // the exit log run.
                    throw new ArgumentException(string.Format("ActionToDo: {0} not implemented or incorrect value passed", eftposAction.ActionToDo.ToString()));
            }

            // Debug code 3003 ends the process after the action has run but before the exit log
            // line, so the caller never receives the result.
            if (DebugAction == 3003)
            {
                MessageBox.Show("Eftpos debug action 3003 - 'ExitBeforeCommitt'");
                Environment.Exit(0);
            }

            LogAdd("DoTransaction: exiting succesful=" + _EftposAction.EftposStatus.ToString(), false);
        }

        public override void ExecutePurchaseRefund()
        {
            // A local copy, so the refund negation below leaves _EftposAction.AmountPayment
            // unchanged.
            decimal amount = _EftposAction.AmountPayment;

            // validate/translate params
            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.Purchase:
                case EftposAction.eAction.MerchantPurchase:
                    EFTPOSCtrlForm.DpsOcx.TxnType = TxnType_Purchase;
                    break;
                case EftposAction.eAction.Refund:
                    EFTPOSCtrlForm.DpsOcx.TxnType = TxnType_Refund;
                    // Refunds go to the control as negative amounts: an AmountPayment of 25.5
                    // becomes "-25.50". The authorise handler negates the value it reads back,
                    // giving 25.50 again.
                    amount = -amount;    // invert the amount
                    break;
                default:
                    throw new Exception("Invalid transaction type: " + _EftposAction.ActionToDo);
            }

            // Always two decimals, e.g. 12.5 becomes "12.50". Formatting uses the invariant culture,
            // as does Convert.ToDecimal when the value is read back, so the terminal always gets a
            // decimal point.
            EFTPOSCtrlForm.DpsOcx.Amount = amount.ToString("0.00", CultureInfo.InvariantCulture);
            // Cash-out is formatted the same way and is not negated for refunds.
            EFTPOSCtrlForm.DpsOcx.AmountCashOut = _EftposAction.AmountCashout.ToString("0.00", CultureInfo.InvariantCulture);
            // IbisTxnRef is also the reference later compared with the control's TxnRef in the
            // last-transaction handler.
            EFTPOSCtrlForm.DpsOcx.TxnRef = _EftposAction.IbisTxnRef;

            var info = string.Format("DoPurchaseRefund  TxnType:{0}  AmtPurchase:{1}  AmtCash:{2}  TxnRef:{3}", EFTPOSCtrlForm.DpsOcx.TxnType, EFTPOSCtrlForm.DpsOcx.Amount, EFTPOSCtrlForm.DpsOcx.AmountCashOut, EFTPOSCtrlForm.DpsOcx.TxnRef);
            LogAdd("DoPurchaseOrRefund: " + info, false);

            // The dialog is disabled while authorisation runs. The in-transaction flag is saved
            // before DoAuthorize, so the stored state already marks the transaction as started
            // when the terminal takes over.
            _PurchaseRefundForm.Enabled = false;
            _EftposAction.InTransaction = true;
            SaveTransaction();
            EFTPOSCtrlForm.DpsOcx.DoAuthorize();
            // Callback DpsOcx_AuthorizeEvent() is handled after the transaction completes
        }

        /// <summary>
        /// Initialise completes at once and closes the dialog itself. Logon, settlement and receipt
        /// fetches close it from their event handlers.
        /// </summary>
        public override void ExecuteSimpleAction()
        {
            LogAdd("ExecuteSimpleAction:" + _EftposAction.ActionToDo.ToString(), false);

            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.Initialise:
                    // Initialise attaches the event handlers that the other simple actions depend
                    // on to close their dialog.
                    WireEvents();   // Wire the events
                    _EftposAction.EftposStatus = EftposAction.eStatus.OK;
                    _SimpleActionForm.DialogResult = DialogResult.OK;
                    break;
                case EftposAction.eAction.Logon:
                case EftposAction.eAction.LogoffLogon:
                    EFTPOSCtrlForm.DpsOcx.DoLogon();
                    break;
                case EftposAction.eAction.LogoffLogonWithSettlement:
                    // This only starts a settlement; DpsOcx_SettlementDoneEvent sets the status
                    // and closes the dialog, and no logon call is made here for this action.
                    EFTPOSCtrlForm.DpsOcx.DoSettlement();
                    break;
                case EftposAction.eAction.GetLastTransaction:
                    // Finished by DpsOcx_GetLastTransactionEvent, which also serves recovery.
                    EFTPOSCtrlForm.DpsOcx.DoGetLastTransaction();
                    break;
                case EftposAction.eAction.GetLastReceipt:
                    // Finished by DpsOcx_GetLastReceiptEvent, which closes the dialog only for
                    // this action.
                    EFTPOSCtrlForm.DpsOcx.DoGetLastReceipt();
                    break;
                default:
                    throw new Exception("Unknown transaction type: " + _EftposAction.ActionToDo);
            }
        }

        private void DpsOcx_AuthorizeEvent(object sender, EventArgs e)
        {
            // Events may arrive off the UI thread. Invoke runs the handler again on the thread
            // that owns the control and this call returns, so the body below runs only on that
            // thread; the other handlers follow the same pattern.
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_AuthorizeEvent), new object[] { sender, e }); return; }

            LogAdd(string.Format("DpsOcx_AuthorizeEvent  Success={0}  Authorized={1}", EFTPOSCtrlForm.DpsOcx.Success, EFTPOSCtrlForm.DpsOcx.Authorized), false);

            // Debug code 2002 ends the process after the terminal has answered but before the
            // result is saved.
            if (DebugAction == 2002)
            {
                LogAdd("Eftpos debug action 2002 - 'ExitBeforeReturn'", false);
                MessageBox.Show("Eftpos debug action 2002 - 'ExitBeforeReturn'");
                Environment.Exit(0);
            }

            try
            {
                if (EFTPOSCtrlForm.DpsOcx.Authorized)
                {
                    if (EFTPOSCtrlForm.DpsOcx.TxnType == TxnType_Refund)
                    {
                        // Refunds were sent negative, so the read-back value is negated to give a
                        // positive payment; cash-out is not read back for refunds.
                        _EftposAction.AmountPayment = -Convert.ToDecimal(EFTPOSCtrlForm.DpsOcx.Amount, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _EftposAction.AmountPayment = Convert.ToDecimal(EFTPOSCtrlForm.DpsOcx.Amount, CultureInfo.InvariantCulture);
                        _EftposAction.AmountCashout = Convert.ToDecimal(EFTPOSCtrlForm.DpsOcx.AmountCashOut, CultureInfo.InvariantCulture);
                    }
                    LogAdd(
                        string.Format("DpsOcx_AuthorizeEvent Successful: CardType:{0} TxnRef:{1} Amount:{2} AmountCashout:{3} Stan:{4}",
                        EFTPOSCtrlForm.DpsOcx.CardType, EFTPOSCtrlForm.DpsOcx.TxnRef.Trim(), EFTPOSCtrlForm.DpsOcx.Amount, EFTPOSCtrlForm.DpsOcx.AmountCashOut, EFTPOSCtrlForm.DpsOcx.Stan)
                        , false);
                    _EftposAction.CardType = EFTPOSCtrlForm.DpsOcx.CardType;
                    // The terminal's Stan value, as text, becomes the provider reference.
                    _EftposAction.ProviderTxnRef = EFTPOSCtrlForm.DpsOcx.Stan.ToString();
                    _EftposAction.EftposStatus = EftposAction.eStatus.OK;
                }
                else
                {
                    // A declined or failed authorisation also clears InTransaction, while an
                    // authorised one leaves it as ExecutePurchaseRefund set it.
                    _EftposAction.EftposStatus = EftposAction.eStatus.Error;
                    _EftposAction.InTransaction = false;
                    _EftposAction.Message = EFTPOSCtrlForm.DpsOcx.ResponseText;
                    LogAdd("Response: " + EFTPOSCtrlForm.DpsOcx.ResponseText, true);
                }
            }
            catch (Exception ex)
            {
                // A read-back failure, such as an Amount string that Convert.ToDecimal cannot
                // parse, is only shown; saving and closing below still run.
                MessageBox.Show(ex.Message);
            }

            // Saved on every path, so the stored state carries the final status.
            SaveTransaction();

            // Close the dialog
            _PurchaseRefundForm.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Handles both a GetLastTransaction action and recovery started by ExecuteRecovery. A
        /// result counts only when the control's trimmed TxnRef equals IbisTxnRef; otherwise the
        /// last transaction belongs to another sale and the action is marked Error.
        /// </summary>
        private void DpsOcx_GetLastTransactionEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_GetLastTransactionEvent), new object[] { sender, e }); return; }

            LogAdd(string.Format("DpsOcx_GetLastTransactionEvent  Success={0}  Authorized={1}", EFTPOSCtrlForm.DpsOcx.Success, EFTPOSCtrlForm.DpsOcx.Authorized), false);

            if (EFTPOSCtrlForm.DpsOcx.Authorized)
            {
                // Example: a control TxnRef of "INV123  " trims to "INV123" and matches an
                // IbisTxnRef of "INV123".
                if (EFTPOSCtrlForm.DpsOcx.TxnRef.Trim() == _EftposAction.IbisTxnRef)
                {
                    PrintReceipt();

                    LogAdd(string.Format("DpsOcx_AuthorizeEvent Successful. DpsOcx values: CardType:{0} TxnRef:{1} Amount:{2} AmountCashout:{3} Stan:{4}",
                                         EFTPOSCtrlForm.DpsOcx.CardType, EFTPOSCtrlForm.DpsOcx.TxnRef.Trim(), EFTPOSCtrlForm.DpsOcx.Amount, EFTPOSCtrlForm.DpsOcx.AmountCashOut, EFTPOSCtrlForm.DpsOcx.Stan), false);
                    LogAdd(string.Format("DpsOcx_AuthorizeEvent Successful. _EftposAction values: CardType:{0} TxnRef:{1} Amount:{2} AmountCashout:{3} ", _EftposAction.CardType, _EftposAction.IbisTxnRef, _EftposAction.AmountPayment, _EftposAction.AmountCashout), false);
                    // A blank card type from the control does not overwrite the value already
                    // held; amounts are not read back on this path.
                    if (!string.IsNullOrWhiteSpace(EFTPOSCtrlForm.DpsOcx.CardType))
                    {
                        _EftposAction.CardType = EFTPOSCtrlForm.DpsOcx.CardType;
                    }
                    _EftposAction.ProviderTxnRef = EFTPOSCtrlForm.DpsOcx.Stan.ToString();
                    _EftposAction.EftposStatus = EftposAction.eStatus.OK;
                }
                else
                {
                    _EftposAction.EftposStatus = EftposAction.eStatus.Error;
                    LogAdd("DpsOcx_GetLastTransactionEvent - trans IDs do not match", false);
                }
            }
            else
            {
                // A matching but unauthorised transaction still has its receipt printed; the
                // status is Error whether or not the references match.
                if (EFTPOSCtrlForm.DpsOcx.TxnRef.Trim() == _EftposAction.IbisTxnRef)
                {
                    PrintReceipt();
                }
                _EftposAction.EftposStatus = EftposAction.eStatus.Error;
            }

            SaveTransaction();
            // A GetLastTransaction action's dialog is closed here. Otherwise this is recovery, and
            // RecoverTransaction sets _RecoverTransactionForm only while that dialog is shown.
            if (_EftposAction.ActionToDo == EftposAction.eAction.GetLastTransaction)
                _SimpleActionForm.DialogResult = DialogResult.OK;
            else
                _RecoverTransactionForm.UpdateDisplay(_EftposAction);
        }

        private void DpsOcx_StatusChangedEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_StatusChangedEvent), new object[] { sender, e }); return; }

            // IsInitialised mirrors the control's Ready flag on every status change;
            // DpsOcx_OnlineEvent does the same.
            IsInitialised = EFTPOSCtrlForm.DpsOcx.Ready;
            LogAdd(string.Format("DpsOcx_StatusChangedEvent  Ready={0}  Authorized={1}", EFTPOSCtrlForm.DpsOcx.Ready, EFTPOSCtrlForm.DpsOcx.Authorized), false);
        }

        private void DpsOcx_OnlineEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_OnlineEvent), new object[] { sender, e }); return; }

            LogAdd(string.Format("DpsOcx_OnlineEvent  Ready={0}  Authorized={1}", EFTPOSCtrlForm.DpsOcx.Ready, EFTPOSCtrlForm.DpsOcx.Authorized), false);

            IsInitialised = EFTPOSCtrlForm.DpsOcx.Ready;
        }

        private void DpsOcx_LogonDoneEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_LogonDoneEvent), new object[] { sender, e }); return; }

            LogAdd(string.Format("DpsOcx_LogonDoneEvent  Success={0}  Authorized={1}", EFTPOSCtrlForm.DpsOcx.Success, EFTPOSCtrlForm.DpsOcx.Authorized), false);

            // The logon outcome sets both the action status and HasLoggedOn, then closes the
            // dialog opened for Logon or LogoffLogon.
            _EftposAction.EftposStatus = EFTPOSCtrlForm.DpsOcx.Success ? EftposAction.eStatus.OK : EftposAction.eStatus.Error;

            HasLoggedOn = EFTPOSCtrlForm.DpsOcx.Success;

            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        private void DpsOcx_SettlementDoneEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_SettlementDoneEvent), new object[] { sender, e }); return; }

            LogAdd(string.Format("DpsOcx_SettlementDoneEvent  Success={0}  Authorized={1}", EFTPOSCtrlForm.DpsOcx.Success, EFTPOSCtrlForm.DpsOcx.Authorized), false);

            // Reached for LogoffLogonWithSettlement; the status follows the control's Success
            // flag.
            _EftposAction.EftposStatus = EFTPOSCtrlForm.DpsOcx.Success ? EftposAction.eStatus.OK : EftposAction.eStatus.Error;

            // Close the form
            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        // Raised when the receipt data is available
        private void DpsOcx_GetLastReceiptEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_GetLastReceiptEvent), new object[] { sender, e }); return; }

            LogAdd(string.Format("DpsOcx_OutputReceiptEvent Success={0}  Authorized={1} _EftposAction.EftposStatus={2}", EFTPOSCtrlForm.DpsOcx.Success, EFTPOSCtrlForm.DpsOcx.Authorized, _EftposAction.EftposStatus.ToString()), false);

            // During a duplicate-receipt request made by PrintReceipt the action is a purchase or
            // refund, so this handler leaves the status and dialog untouched.
            if (_EftposAction.ActionToDo == EftposAction.eAction.GetLastReceipt)
            {
                _EftposAction.EftposStatus = EftposAction.eStatus.OK;
                _SimpleActionForm.DialogResult = DialogResult.OK;
            }
        }

        // Raised when a new receipt is ready for printing
        private void DpsOcx_OutputReceiptEvent(object sender, EventArgs e)
        {
            if (EFTPOSCtrlForm.DpsOcx.InvokeRequired) { EFTPOSCtrlForm.DpsOcx.Invoke(new System.EventHandler(DpsOcx_OutputReceiptEvent), new object[] { sender, e }); return; }

            LogAdd("DpsOcx_OutputReceiptEvent", false);

            PrintReceipt();
        }

        private void PrintReceipt()
        {
            // The raw receipt is broken into lines of ReceiptWidth characters; width 3 turns
            // "ABCDEFG" into "ABC", "DEF" and "G" on separate lines.
            var formattedReceipt = SplitEveryNChars(EFTPOSCtrlForm.DpsOcx.Receipt, EFTPOSCtrlForm.DpsOcx.ReceiptWidth, Environment.NewLine);

            // Ensure the string has a trailing new line
            if (!formattedReceipt.EndsWith(Environment.NewLine))
            {
                formattedReceipt += Environment.NewLine;
            }

            base.PrintReceipt(formattedReceipt);

            if (ReprintingReceipt)
            {
                ReprintingReceipt = false;
                return;
            }

            // See if duplicate customer copy is to be printed
            if (_EftposAction.ActionToDo == EftposAction.eAction.Refund || _EftposAction.ActionToDo == EftposAction.eAction.Purchase || _EftposAction.ActionToDo == EftposAction.eAction.MerchantPurchase)
            {
                // Receipts containing the text "WITH SIGNATURE" do not trigger a duplicate copy.
                var hasSignatureScreen = formattedReceipt.Contains("WITH SIGNATURE");
                if (Settings.PrintDuplicateEftposReceipt && !hasSignatureScreen && _EftposAction.ActionToDo != EftposAction.eAction.Logon)
                {
                    // The flag is set before DoGetLastReceipt, so the receipt that comes back is
                    // printed without starting another duplicate.
                    ReprintingReceipt = true;
                    EFTPOSCtrlForm.DpsOcx.DoGetLastReceipt();
                }
            }
        }

        /// <summary>
        /// Marks the action Recovering and shows the recovery dialog modally.
        /// _RecoverTransactionForm is non-null only while that dialog is open;
        /// DpsOcx_GetLastTransactionEvent updates it outside a GetLastTransaction action.
        /// </summary>
        public override void RecoverTransaction()
        {
            _EftposAction.EftposStatus = EftposAction.eStatus.Recovering;
            _RecoverTransactionForm = new RecoverTransactionForm(this, _EftposAction, false);
            _RecoverTransactionForm.ShowDialog();
            _RecoverTransactionForm.Dispose();
            _RecoverTransactionForm = null;
        }

        public override void ExecuteRecovery(bool runInitialiseNow = false)
        {
            // The base always receives false here, whatever runInitialiseNow holds.
            base.ExecuteRecovery(false);
            // TxnRef is set on the control before the query; the handler then compares the
            // control's TxnRef with IbisTxnRef to decide whether the last transaction is this one.
            EFTPOSCtrlForm.DpsOcx.TxnRef = _EftposAction.IbisTxnRef;
            EFTPOSCtrlForm.DpsOcx.DoGetLastTransaction(); // Callback DpsOcx_GetLastTransactionEvent() is handled after this is complete
        }

        public static string SplitEveryNChars(string original, int lineLength, string splitChars)
        {
            // Inserts splitChars after every run of lineLength characters. '.' does not match a
            // newline, so runs restart after line breaks already in the text; "AB\nCDEF" at width
            // 3 gives "AB\nCDE" plus splitChars plus "F".
            return Regex.Replace(original, "(.{" + lineLength + "})", "$1" + splitChars);
        }

        #region Properties

        public override string VersionInfo
        {
            get
            {
                // The prefix is joined to the four-part assembly version, giving text of the form
                // DPS-a.b.c.d.
                return "DPS-" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        #endregion

        #region IDisposable

        //Implement IDisposable.
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Handlers are detached before the host form is disposed, so the control no longer calls
        /// into this controller. The host is then set to null, which makes ActiveXLoadSuccessful
        /// false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Free other state (managed objects).
                LogAdd("Disposing - Unwiring events", false);
                WireEvents(true); // Unwire events

                LogAdd("Disposing - Disposing Eftpos Control form", false);
                EFTPOSCtrlForm.Dispose();
                EFTPOSCtrlForm = null;
            }
        }

        #endregion
    }
}
