/*
 * Hosts the ActiveX payment control on a Windows Forms form so the control can be created and
 * raise events. The constructor builds the control. When its COM class is not registered, it shows
 * a message and reports LoadSuccessful false instead of throwing; other construction errors
 * propagate.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.DPS
{
    /// <summary>
    /// Hidden form that hosts the EFTPOS ActiveX control.
    /// </summary>
    public class OcxHost : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        public AxDPSEFTXLib.AxDpsEftX DpsOcx;

        public bool LoadSuccessful { get; set; }

        public OcxHost()
        {
            // Starts true; only the class-not-registered path below clears it.
            this.LoadSuccessful = true;

            try
            {
                //Required for Windows Form Designer support
                //
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // Detection depends on the "Class not registered" code (REGDB_E_CLASSNOTREG), not on
                // the message text, which is in the system's language.
                if (ex.HResult == unchecked((int)0x80040154))
                {
                    MessageBox.Show("Software for the EFTPOS provider you selected is not installed on this system.  Please install the appropriate software before selecting this EFTPOS provider.  Resetting EFTPOS to manual.", "Error", MessageBoxButtons.OK);
                    LoadSuccessful = false;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// The control's saved state is restored from the form's resources under the key
        /// DpsOcx.OcxState, with BeginInit and EndInit bracketing the setup.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OcxHost));
            DpsOcx = new AxDPSEFTXLib.AxDpsEftX();
            ((System.ComponentModel.ISupportInitialize)(this.DpsOcx)).BeginInit();
            this.SuspendLayout();
            // 
            // DpsOcx
            // 
            this.DpsOcx.Location = new System.Drawing.Point(12, 12);
            this.DpsOcx.Name = "DpsOcx";
            this.DpsOcx.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("DpsOcx.OcxState")));
            this.DpsOcx.Size = new System.Drawing.Size(100, 50);
            this.DpsOcx.TabIndex = 0;
            // 
            // OcxHost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(153, 122);
            this.Controls.Add(this.DpsOcx);
            this.Name = "OcxHost";
            this.Text = "Form1";
            ((System.ComponentModel.ISupportInitialize)(this.DpsOcx)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
