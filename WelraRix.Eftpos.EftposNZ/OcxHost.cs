// OcxHost.cs --
// The OcxHost class hosts the EFTPOS OCX control.
// If the provider's OCX is not registered on this system, loading is flagged
// as unsuccessful so that EFTPOS can be reset to manual.

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace WelraRix.Eftpos.EftposNZ
  {
  /// <summary>
  /// Summary description for OcxHost.
  /// </summary>
  public class OcxHost : System.Windows.Forms.Form
  {
    public AxENZEFTLib.AxENZEFT EFTPOSCtrl;		//The EFTPOS Ocx itself.
    /// <summary>
    /// Starts true and is cleared only when the OCX class is not registered.
    /// </summary>
    public bool LoadSuccessful { get; set; }		//flag used to indicate a loading error.
    private System.ComponentModel.IContainer components;

    public OcxHost()
    {
      //
      // Required for Windows Form Designer support
      //
      LoadSuccessful=true;
      try
        {
          InitializeComponent();
        }
      // if one of the EFTPOS Ocxs have not been registered, let the user know.
      catch (Exception ex)
        {
          // Only a failure with the "Class not registered" code (REGDB_E_CLASSNOTREG), whatever the
          // language of its message, is treated as the provider's OCX being missing; every other
          // failure goes on to the caller.
          if(ex.HResult == unchecked((int)0x80040154))
            {
              MessageBox.Show("Software for the EFTPOS provider you selected is not installed on this system.  Please install the appropriate software before selecting this EFTPOS provider.  Resetting EFTPOS to manual.","Error",MessageBoxButtons.OK);
              // The form is still constructed after this, so callers must check this flag before
              // using EFTPOSCtrl.
              LoadSuccessful=false;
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
    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
     
    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(OcxHost));
      this.EFTPOSCtrl = new AxENZEFTLib.AxENZEFT();
      ((System.ComponentModel.ISupportInitialize)(this.EFTPOSCtrl)).BeginInit();
      this.SuspendLayout();
      // 
      // EFTPOSCtrl
      // 
      this.EFTPOSCtrl.Enabled = true;
      this.EFTPOSCtrl.Location = new System.Drawing.Point(13, 13);
      this.EFTPOSCtrl.Name = "EFTPOSCtrl";
      this.EFTPOSCtrl.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("EFTPOSCtrl.OcxState")));
      this.EFTPOSCtrl.Size = new System.Drawing.Size(100, 50);
      this.EFTPOSCtrl.TabIndex = 0;
      // 
      // OcxHost
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(177, 84);
      this.Controls.Add(this.EFTPOSCtrl);
      this.Name = "EnzAxHost";
      this.Text = "EnzAxHost";
      ((System.ComponentModel.ISupportInitialize)(this.EFTPOSCtrl)).EndInit();
      this.ResumeLayout(false);

    }
    #endregion

  }
}
