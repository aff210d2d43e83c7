using System;
using System.Windows.Forms;
using System.Threading;


namespace SerialFirmwareUpdater {

/* Class to hold info for a target device, and do work on it in
   a separate thread.
   
*/

   

    
    class UpdateTarget {

// data / events used to talk with the GUI.
   public string PortName;
   public string SerialNo;
   public string DevModel  = ""; // empty until we query the device.
   public string HWRev     = "";
   public string Status    = "";
   public int UpdateVer {
      get {
         if((FW == null) || (String.IsNullOrEmpty(DevModel)))
            return 0;
         return FW.BestVersionAvailableFor( DevModel, HWRev);
      }
   }
   public bool    DoUpdate;
   public int     DeviceVer;

// Callbacks 
   public delegate void RefreshDel();
   public delegate void ThreadDoneDel(UpdateTarget ut);

// non-GUI data for work and callbacks.
   public Thread      Thread;
   public int         PercentDone;
   public ProgressBar PB;
   public Firmwares   FW;
   public Wizard        WizardForm;
   public RefreshDel  Refresh;
   public ThreadDoneDel ThreadDone;

   public UpdateTarget( Firmwares fw){
      FW = fw;
   }

   void CallRefresh(){
      if((WizardForm !=null) && (Refresh != null))
         WizardForm.BeginInvoke( Refresh);
   }
   void NotifyThreadDone() { 
      if((WizardForm !=null) && (ThreadDone != null))
         WizardForm.BeginInvoke( ThreadDone, new object[] { this});
   }

   public enum WorkerAction {
      initialChecks = 0,
      applyUpdate
   }
   // a simple enumerated-typed, but address this function directly as a thead
   public void DoWork(object dwp){
      if (dwp.GetType() != typeof(WorkerAction))
         return;
      WorkerAction wa = (WorkerAction)dwp;
      switch(wa){
      case WorkerAction.initialChecks: InitialChecks();break;
      case WorkerAction.applyUpdate: ApplyUpdate();break;
      }      
      CallRefresh();
      NotifyThreadDone();
   }

   void SetProgress( int percent){
      PercentDone = percent;
      CallRefresh();
   }

   void ApplyUpdate(){
      Status = "Updating";
      CallRefresh();
      int r = FW.UpdateToBest( DevModel, HWRev, PortName, new Firmwares.ProgressDel(SetProgress));
      Status = "Update "+((r!=0)?"to v"+r+" done":"failed");
      PercentDone = 0;
      DoUpdate = r == 0;
      CallRefresh();
   }

   void InitialChecks() {
      Status = "Checking";
      PercentDone = 0;
      CallRefresh();
      string [] vers = FW.GetDeviceVersionFromDevice(PortName);
      // Model, getversion result, HWRev if it's there.
      if ((vers == null) || ((vers.Length != 3 )&&(vers.Length != 4)) || !Int32.TryParse( vers[2], out DeviceVer)){
         Status = "Check Failed";
         return;
      }
      DevModel = vers[1];
      HWRev = "";
      if(vers.Length == 4)
         HWRev = vers[3];      
      DoUpdate = UpdateVer > DeviceVer;
      Status = (UpdateVer>0)?(DoUpdate?"Update available":"Up to date"):"Unsupported device";
      CallRefresh();
   }

   public void StartThread( WorkerAction action) {
      if( Thread != null)
         return;
      Thread = new Thread( new ParameterizedThreadStart(DoWork));
      Thread.Name = PortName + " " + (action).ToString();
      Thread.Start(action); // pass a copy of the action as the arg.   
   }

   public void AbortUpdate() {
      FW.Cancel = true;
   }

}
}
