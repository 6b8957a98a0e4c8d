using System;
using System.IO;

namespace WelraRix.Eftpos
{
    /// <summary>
    /// The till's EFTPOS settings, shared by every terminal controller.
    /// </summary>
    public class SettingsObj
    {
        /// <summary>The till's name as the terminal knows it. Smartpay opens its session with it.</summary>
        public string TillName { get; set; }

        /// <summary>Hands a second copy of each sale's receipt to the till, except signature receipts.</summary>
        public bool PrintDuplicateEftposReceipt { get; set; }

        /// <summary>Folder of the EFTPOS log and of the transaction saved for recovery.</summary>
        public string DataFolder { get; set; }

        /// <summary>How long a sale runs before the purchase form lets the user reset it.</summary>
        public int ResetDelaySeconds { get; set; }

        public SettingsObj()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "WelraRix.Eftpos");
            ResetDelaySeconds = 10;
        }
    }
}
