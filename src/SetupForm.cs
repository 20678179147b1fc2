/*
 * A fixed-size Windows Forms dialog that installs or updates a per-vendor printer service by
 * running PowerShell scripts from the WINDOWS folder beside the executable, and can also run a
 * discovery script in the background. Detect reads the vendor ID, looks for the matching Windows
 * service and folders, and sets the hidden mode, the button text and whether a token is needed.
 * Run checks the input, starts the install script with mode and profile as arguments, passes the
 * token on standard input and turns the script's PROGRESS and ERROR lines into progress, status
 * and log. The busy flag locks the inputs, blocks closing and makes Detect do nothing until Run
 * finishes.
 */
using System; using System.Diagnostics; using System.IO; using System.Drawing; using System.ServiceProcess; using System.Reflection; using System.Windows.Forms;

internal sealed class SetupForm:Form{
 string Root{get{return AppDomain.CurrentDomain.BaseDirectory;}}
 string PowerShell{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe");}}
 ComboBox mode=new ComboBox(),profile=new ComboBox();TextBox token=new TextBox(),log=new TextBox();Button start=new Button(),discover=new Button();
 ProgressBar progress=new ProgressBar();Label status=new Label();Label installation=new Label();bool busy=false;Process discovery;bool savedPair=false;
 public SetupForm(){
  Text="LanmeVik MART Printer Setup";ClientSize=new Size(740,740);MinimumSize=MaximumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10);BackColor=Color.White;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
  // A missing resource gives a null stream, and the form then keeps its default icon.
  Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("vw.ico");try{if(s!=null)Icon=new Icon(s);}finally{if(s!=null)s.Dispose();}
  PictureBox logoBox=new PictureBox{Location=new Point(28,15),Size=new Size(330,65),SizeMode=PictureBoxSizeMode.Zoom};s=Assembly.GetExecutingAssembly().GetManifestResourceStream("vw.logo");try{if(s!=null)logoBox.Image=new Bitmap(s);}finally{if(s!=null)s.Dispose();}
  Controls.Add(logoBox);Label heading=new Label{Text="Connect your MART receipt printer",Font=new Font("Segoe UI",19,FontStyle.Bold),Location=new Point(28,95),Size=new Size(680,40)};Controls.Add(heading);
  Controls.Add(new Label{Text="LIVE  |  pos.lanmevik.example",Location=new Point(30,140),Size=new Size(660,25),ForeColor=Color.FromArgb(30,80,160)});
  Controls.Add(new Label{Text="1. Install the printer driver. Save its queue and purpose in MART POS Print Settings.\n2. Click Pair MART helper there, then paste its token below.",Location=new Point(30,176),Size=new Size(680,52)});
  discover.Text="Start printer discovery";discover.SetBounds(30,236,230,36);discover.Click+=new EventHandler(Discover);Controls.Add(discover);
  Controls.Add(new Label{Text="Keep setup open while clicking Find local printers in the portal.",Location=new Point(275,240),Size=new Size(430,42)});

  // The mode list is never shown; Detect picks its index from whether the service exists, and Run
  // reads that index to choose Install or Update.
  mode.DropDownStyle=ComboBoxStyle.DropDownList;profile.DropDownStyle=ComboBoxStyle.DropDown;mode.Items.AddRange(new object[]{"Install new service","Update existing (keep pairing)"});mode.SelectedIndex=0;mode.Visible=false;
  installation.SetBounds(30,307,310,65);installation.ForeColor=Color.FromArgb(30,80,160);Controls.Add(installation);
  Controls.Add(new Label{Text="MART vendor ID (shown in POS)",Location=new Point(365,280),Size=new Size(345,25)});
  profile.SetBounds(365,307,345,30);Controls.Add(profile);
  Controls.Add(new Label{Text="MART printer pairing token",Location=new Point(30,385),Size=new Size(650,25)});
  token.SetBounds(30,415,680,32);token.UseSystemPasswordChar=true;token.MaxLength=128;Controls.Add(token);
  // When mode changes, the token box is enabled only for a new install, and any token typed is
  // cleared otherwise.
  mode.SelectedIndexChanged+=delegate{token.Enabled=mode.SelectedIndex==0;if(!token.Enabled)token.Clear();};
  start.Text="Install printer service";start.SetBounds(30,465,280,42);start.BackColor=Color.FromArgb(36,83,190);start.ForeColor=Color.White;start.FlatStyle=FlatStyle.Flat;start.Click+=new EventHandler(Run);Controls.Add(start);
  mode.SelectedIndexChanged+=delegate{start.Text=mode.SelectedIndex==0?"Install printer service":"Update printer service";};
  status.SetBounds(30,526,680,25);status.Text="Ready. Setup progress shows completed stages, not remaining time.";Controls.Add(status);
  progress.SetBounds(30,559,680,22);Controls.Add(progress);
  log.SetBounds(30,597,680,120);log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Vertical;Controls.Add(log);
  // Detect runs on every edit of the vendor ID and once when the form first appears.
  profile.TextChanged+=delegate{Detect();};Shown+=delegate{Detect();};
  // Closing is refused while Run is working; otherwise a running discovery process is stopped so
  // it does not outlive the dialog.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show(this,"Setup is running. Wait for completion or an error before closing.");}else StopDiscovery();};
 }
 string SelectedProfile{get{return "MartLive_"+profile.Text.Trim();}}
 void Detect(){
  if(busy)return;
  // The vendor ID must be 1 to 20 digits. For example, "123" becomes profile "MartLive_123" and
  // service "LanmeVikMartLivePrint_MartLive_123". Digits only means it adds no spaces or quotes to
  // the script arguments or paths.
  if(!System.Text.RegularExpressions.Regex.IsMatch(profile.Text.Trim(),"^[0-9]{1,20}$")){start.Enabled=false;installation.Text="Enter the MART vendor ID shown in POS.";return;}
  try{
   // Each ServiceController is disposed after its name is compared, and the loop keeps going after
   // a match.
   string name="LanmeVikMartLivePrint_"+SelectedProfile;bool exists=false;foreach(ServiceController sc in ServiceController.GetServices())using(sc)if(sc.ServiceName==name)exists=true;
   string data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"LanmeVik\\MartLivePrintService\\"+SelectedProfile);
   string app=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"LanmeVik\\MartLivePrintService\\"+SelectedProfile);
   // Either folder existing without the service counts as an unfinished earlier setup.
   savedPair=File.Exists(Path.Combine(data,"pairing.json"));bool partial=Directory.Exists(data)||Directory.Exists(app);
   // Setting the mode index can fire the mode handlers, which rewrite the token box and button
   // text, so the values set after it are the final ones.
   mode.SelectedIndex=exists?1:0;token.Enabled=!exists&&!savedPair;start.Text=exists?"Update printer service":partial?"Finish previous setup":"Install printer service";
   installation.Text=exists?"Installed - update available":partial?"Previous setup is incomplete.\nFiles and saved work will be retained.":"Not installed - ready to install";
   status.Text=savedPair?"Saved pairing detected. No new token is needed.":"Use the vendor ID shown in MART POS Print Settings.";start.Enabled=true;
  }catch{start.Enabled=false;installation.Text="Unable to check Windows services. Reopen setup as Administrator.";}
 }
 /// <summary>
 /// Kill errors are ignored, for example when the process exits between the check and the kill; the
 /// field is always left null, so this can be called when nothing runs.
 /// </summary>
 void StopDiscovery(){try{if(discovery!=null&&!discovery.HasExited)discovery.Kill();}catch{}if(discovery!=null)discovery.Dispose();discovery=null;}
 void Discover(object sender,EventArgs e){
  // The button toggles: a click while discovery runs stops it and restores the label.
  if(discovery!=null&&!discovery.HasExited){StopDiscovery();discover.Text="Start printer discovery";return;}
  // A missing script throws, so it takes the same catch path as a failed launch.
  try{StopDiscovery();string script=Path.Combine(Root,"WINDOWS\\Printer-Discovery.ps1");if(!File.Exists(script))throw new Exception();
   discovery=new Process();discovery.StartInfo=new ProcessStartInfo(PowerShell,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   // Output is read and thrown away so the child's redirected streams keep draining.
   discovery.OutputDataReceived+=new DataReceivedEventHandler(delegate(object s,DataReceivedEventArgs a){});
   discovery.ErrorDataReceived+=new DataReceivedEventHandler(delegate(object s,DataReceivedEventArgs a){});
   // Exited is raised off the UI thread, so the update is marshalled with BeginInvoke and skipped
   // once the form is gone.
   discovery.EnableRaisingEvents=true;discovery.Exited+=delegate{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)delegate{discover.Text="Start printer discovery";log.AppendText("Discovery stopped. If no printers appeared, another MART discovery helper may own port 17849.\r\n");});};
   discovery.Start();discovery.BeginOutputReadLine();discovery.BeginErrorReadLine();discover.Text="Stop printer discovery";log.AppendText("Discovery launched. In the portal click Find local printers; allow local-network access.\r\n");
  }catch{StopDiscovery();MessageBox.Show(this,"Unable to launch discovery. Extract the entire ZIP with its WINDOWS folder.");}
 }
 /// <summary>
 /// Async so the form stays responsive while the script runs; WaitForExit blocks a pool thread, not
 /// the UI.
 /// </summary>
 async void Run(object sender,EventArgs e){
  if(!System.Text.RegularExpressions.Regex.IsMatch(profile.Text.Trim(),"^[0-9]{1,20}$")){MessageBox.Show(this,"Enter the MART vendor ID shown in POS.");return;}
  string installMode=mode.SelectedIndex==0?"Install":"Update";string selectedProfile=SelectedProfile;string pairingToken=token.Text.Trim();
  // A new install needs a token of exactly 64 lowercase hex characters unless a saved pairing was
  // found; updates need none.
  if(installMode=="Install"&&!savedPair&&!System.Text.RegularExpressions.Regex.IsMatch(pairingToken,"^[a-f0-9]{64}$")){MessageBox.Show(this,"Paste the complete MART pairing token from the saved printer.");return;}
  string script=Path.Combine(Root,"WINDOWS\\Wizard-Install.ps1");if(!File.Exists(script)){MessageBox.Show(this,"Extract the complete ZIP first. WINDOWS folder is missing.");return;}
  // The token box is cleared once its text is copied, so the secret stays only in the local
  // variable.
  busy=true;start.Enabled=token.Enabled=profile.Enabled=mode.Enabled=false;progress.Value=0;log.Clear();token.Clear();bool reportedError=false;
  try{
   using(Process p=new Process()){
    // The profile is digits plus a fixed prefix, so it goes on the command line unquoted; the
    // token is kept off it.
    p.StartInfo=new ProcessStartInfo(PowerShell,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\" -Mode "+installMode+" -Profile "+selectedProfile){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
    DataReceivedEventHandler h=new DataReceivedEventHandler(delegate(object s,DataReceivedEventArgs a){
     // Only lines starting with PROGRESS| or ERROR| are shown; anything else from the script is
     // dropped.
     if(a.Data==null)return;string line=a.Data;if(!line.StartsWith("PROGRESS|")&&!line.StartsWith("ERROR|"))return;
     BeginInvoke((Action)delegate{
      // Substring(6) removes the six-character ERROR| prefix.
      if(line.StartsWith("ERROR|")){reportedError=true;status.Text="Setup stopped";log.AppendText(line.Substring(6)+"\r\n");}
      else{string[] parts=line.Split(new char[]{'|'},3);int n;if(parts.Length==3&&int.TryParse(parts[1],out n)){progress.Value=Math.Max(0,Math.Min(100,n));status.Text=n+"% - "+parts[2];log.AppendText(parts[2]+"\r\n");}}});
    });
    p.OutputDataReceived+=h;p.ErrorDataReceived+=new DataReceivedEventHandler(delegate(object s,DataReceivedEventArgs a){});p.Start();
    // Update mode sends an empty line; closing input tells the script no more input follows.
    p.BeginOutputReadLine();p.BeginErrorReadLine();p.StandardInput.WriteLine(installMode=="Install"?pairingToken:"");p.StandardInput.Close();pairingToken=null;
    await System.Threading.Tasks.Task.Run(delegate{p.WaitForExit();});
    // The generic failure note is added only if the script reported no ERROR line itself.
    if(p.ExitCode!=0){status.Text="Setup stopped - see details below";if(!reportedError)log.AppendText("Installer failed before reporting a stage. Confirm Windows PowerShell 5.1 and extract all package files.\r\n");}else{progress.Value=100;status.Text="100% - Completed. Check portal status and test a physical print.";}
   }
  }catch{
    status.Text="Unable to run setup";log.AppendText("Setup could not start or communicate with its installer. No secret details displayed.\r\n");
  }finally{
    // busy is cleared before Detect, which does nothing while busy; Detect overwrites the status,
    // so the final result is saved and put back.
    pairingToken=null;busy=false;profile.Enabled=mode.Enabled=start.Enabled=true;token.Enabled=mode.SelectedIndex==0&&!savedPair;string done=status.Text;Detect();status.Text=done;
  }
 }
 /// <summary>
 /// Windows Forms needs the single-threaded apartment on the UI thread.
 /// </summary>
 [STAThread] static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupForm());}
}
