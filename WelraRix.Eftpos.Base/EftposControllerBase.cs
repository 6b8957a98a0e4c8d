using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    public delegate void BasicDelegate();

    /// <summary>
    /// What every terminal controller shares: the action being run, its dialogs, the log, the
    /// transaction saved for recovery and the receipts handed to the till.
    /// </summary>
    public abstract class EftposControllerBase : IDisposable
    {
        private const string LogFileName = "Eftpos.log";
        private const string SavedTransactionFileName = "LastTransaction.bin";

        protected EftposAction _EftposAction;
        protected string _Message = "";
        protected SimpleActionForm _SimpleActionForm;
        protected PurchaseRefundForm _PurchaseRefundForm;
        protected RecoverTransactionForm _RecoverTransactionForm;

        protected EftposControllerBase(SettingsObj settings)
        {
            Settings = settings;
        }

        public SettingsObj Settings { get; private set; }
        public bool IsInitialised { get; protected set; }
        public bool HasLoggedOn { get; protected set; }

        /// <summary>Set by the till to make a controller end the process at a named point (2002, 3003).</summary>
        public int DebugAction { get; set; }

        /// <summary>Raised with each receipt the terminal gives, for the till's printer.</summary>
        public event EventHandler<string> ReceiptToPrint;

        /// <summary>
        /// The text the error box and the purchase form's feedback show: the last error logged
        /// during this action, else the action's own message.
        /// </summary>
        public string LastMessage
        {
            get
            {
                if (!string.IsNullOrEmpty(_Message) || _EftposAction == null)
                    return _Message;
                return _EftposAction.Message;
            }
        }

        public abstract string VersionInfo { get; }

        /// <summary>
        /// Makes the caller's action the one the controller works on and starts it InProgress
        /// (DPS's Recovering), so a dialog that closes without a result leads to recovery.
        /// </summary>
        public virtual void DoTransaction(EftposAction eftposAction)
        {
            _EftposAction = eftposAction;
            _Message = "";
            _EftposAction.EftposStatus = EftposAction.eStatus.InProgress;
            SetIbisTxnRef();
            LogAdd("DoTransaction: " + eftposAction.ActionToDo + " IbisTxnRef=" + eftposAction.IbisTxnRef);
        }

        public abstract void ExecuteSimpleAction();

        public abstract void ExecutePurchaseRefund();

        public abstract void RecoverTransaction();

        /// <summary>
        /// Called by the recovery form once shown. Restores the transaction saved before it was
        /// sent; the controllers then ask their terminal for its outcome.
        /// </summary>
        public virtual void ExecuteRecovery(bool runInitialiseNow = false)
        {
            LogAdd("ExecuteRecovery: runInitialiseNow=" + runInitialiseNow);
            LoadLastTransaction();
        }

        /// <summary>
        /// Called when the user resets a sale. The purchase form then closes, and the action, still
        /// InProgress, is recovered.
        /// </summary>
        public virtual void CancelPurchaseRefund()
        {
            LogAdd("CancelPurchaseRefund: Reset clicked by user", true);
        }

        public virtual void CancelSimpleAction()
        {
            LogAdd("CancelSimpleAction: Cancelled by user", true);
            _SimpleActionForm.DialogResult = DialogResult.Cancel;
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Gives the action a reference unless the till set one. It is lower case, as Smartpay's
        /// recovery compares it lower-cased with the reference the terminal echoes.
        /// </summary>
        protected void SetIbisTxnRef()
        {
            if (string.IsNullOrEmpty(_EftposAction.IbisTxnRef))
                _EftposAction.IbisTxnRef = Guid.NewGuid().ToString("N");
        }

        /// <summary>"OK", "true" and "false" are read; a missing or unreadable value gives defaultValue.</summary>
        protected bool ToBool(string value, bool defaultValue)
        {
            if (value == "OK")
                return true;
            bool result;
            return bool.TryParse(value, out result) ? result : defaultValue;
        }

        /// <summary>Keeps the action on disk, so it can be recovered even after the till stops.</summary>
        protected void SaveTransaction()
        {
            using (var stream = File.Create(DataFile(SavedTransactionFileName)))
            {
                new BinaryFormatter().Serialize(stream, _EftposAction);
            }
        }

        /// <summary>
        /// Copies the saved action onto the current one, so the caller's object carries what is
        /// recovered.
        /// </summary>
        protected void LoadLastTransaction()
        {
            var file = DataFile(SavedTransactionFileName);
            if (!File.Exists(file))
            {
                LogAdd("LoadLastTransaction: no transaction was saved");
                return;
            }
            EftposAction saved;
            using (var stream = File.OpenRead(file))
            {
                saved = (EftposAction)new BinaryFormatter().Deserialize(stream);
            }
            foreach (var property in typeof(EftposAction).GetProperties())
            {
                property.SetValue(_EftposAction, property.GetValue(saved));
            }
        }

        protected void PrintReceipt(string receipt)
        {
            LogAdd("PrintReceipt:" + Environment.NewLine + receipt);
            var handler = ReceiptToPrint;
            if (handler != null)
                handler(this, receipt);
        }

        protected void LogAdd(string text)
        {
            LogAdd(text, false);
        }

        /// <summary>Writes a line to the log; an error also becomes LastMessage.</summary>
        protected void LogAdd(string text, bool isError)
        {
            if (isError)
                _Message = text;
            File.AppendAllText(DataFile(LogFileName), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}{3}",
                DateTime.Now, isError ? "ERROR" : "INFO", text, Environment.NewLine));
        }

        protected void LogAdd(Exception ex)
        {
            LogAdd(ex.ToString(), true);
            _Message = ex.Message;
        }

        private string DataFile(string name)
        {
            Directory.CreateDirectory(Settings.DataFolder);
            return Path.Combine(Settings.DataFolder, name);
        }
    }
}
