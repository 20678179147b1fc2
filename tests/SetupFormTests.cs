using System; using System.IO; using System.Linq; using System.Net; using System.Net.Sockets; using System.Reflection; using System.Threading; using System.Windows.Forms; using Xunit;

// Drives the real setup window and its scripts. stubs/start gives the run a fresh TMPDIR, so the Windows stand-ins start
// empty; each test removes the stand-in folder and the data folders after it.
public sealed class SetupFormTests:IDisposable{
 /// <summary>
 /// Data and App are the folders the setup writes under, and StandIn holds the fake system state;
 /// Dispose deletes all three.
 /// </summary>
 static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"LanmeVik"),App=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"LanmeVik"),StandIn=Path.Combine(Path.GetTempPath(),"windows-stand-in");
 /// <summary>
 /// The service file's text is the service state: "Stopped" means installed, and setup writes
 /// "Running".
 /// </summary>
 static readonly string Pairing=Path.Combine(Data,"MartLivePrintService/MartLive_123/pairing.json"),Service=Path.Combine(StandIn,"services/LanmeVikMartLivePrint_MartLive_123"),Completed="100% - Completed. Check portal status and test a physical print.";
 readonly Form form;
 /// <summary>
 /// The Windows Forms synchronization context sends the form's async continuations back to this
 /// thread, so they run only while Until calls Application.DoEvents. The form is created by type
 /// name, so the SetupForm assembly must be loadable.
 /// </summary>
 public SetupFormTests(){SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());form=(Form)Activator.CreateInstance(Type.GetType("SetupForm, SetupForm"));form.Show();Application.DoEvents();}
 public void Dispose(){form.Close();form.Dispose();foreach(string dir in new[]{Data,App,StandIn})if(Directory.Exists(dir))Directory.Delete(dir,true);}
 /// <summary>
 /// Reads a private instance field by name; an unknown name makes GetField return null, and the
 /// GetValue call then throws.
 /// </summary>
 T Field<T>(string name){return (T)form.GetType().GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);}
 string Text(string name){return Field<Control>(name).Text;}
 /// <summary>
 /// Checks the condition every 20 ms and pumps messages between checks; the test fails if it is
 /// still false after 60 seconds.
 /// </summary>
 void Until(Func<bool> done){for(DateTime end=DateTime.Now.AddSeconds(60);!done();Thread.Sleep(20)){Assert.True(DateTime.Now<end,"timed out");Application.DoEvents();}}
 /// <summary>
 /// Clearing the text first forces a change event, so entering the same ID again makes the form
 /// re-check the files written since.
 /// </summary>
 void Vendor(string id){Field<ComboBox>("profile").Text="";Field<ComboBox>("profile").Text=id;}
 void Write(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,text);}
 /// <summary>
 /// Waits until the form clears its busy flag, which means its scripts have finished.
 /// </summary>
 void Setup(){Field<Button>("start").PerformClick();Until(delegate{return !Field<bool>("busy");});}

 [Fact] public void StartShowsIconAndLogoFromResources(){
  Assert.True(form.Visible);Assert.NotSame(new Form().Icon,form.Icon);Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
 }
 [Fact] public void VendorIdShowsWhatIsInstalled(){
  Vendor("12a");Assert.Equal("Enter the MART vendor ID shown in POS.",Text("installation"));Assert.False(Field<Button>("start").Enabled);
  Vendor("123");Assert.Equal("Not installed - ready to install",Text("installation"));Assert.Equal("Install printer service",Text("start"));Assert.True(Field<Button>("start").Enabled);
  // A pairing file without a service is shown as an incomplete earlier setup, and the token box is
  // disabled.
  Write(Pairing,"{}");Vendor("123");
  Assert.Equal("Previous setup is incomplete.\nFiles and saved work will be retained.",Text("installation"));Assert.Equal("Saved pairing detected. No new token is needed.",Text("status"));Assert.Equal("Finish previous setup",Text("start"));Assert.False(Field<TextBox>("token").Enabled);
  Write(Service,"Stopped");Vendor("123");Assert.Equal("Installed - update available",Text("installation"));Assert.Equal("Update printer service",Text("start"));
 }
 [Fact] public void InstallThenUpdateCompleteAndKeepPairing(){
  string pairingToken=new string('a',64);Vendor("123");Field<TextBox>("token").Text=pairingToken;Setup();
  Assert.Equal(Completed,Text("status"));Assert.Contains(pairingToken,File.ReadAllText(Pairing));Assert.Equal("Running",File.ReadAllText(Service).Trim());Assert.Equal("Installed - update available",Text("installation"));
  // A second run updates the service, and the pairing file must stay byte for byte the same.
  string saved=File.ReadAllText(Pairing);Setup();Assert.Equal(Completed,Text("status"));Assert.Equal(saved,File.ReadAllText(Pairing));
 }
 [Fact] public void FinishPreviousSetupKeepsSavedPairing(){
  Write(Pairing,"saved");Vendor("123");Setup();Assert.Equal(Completed,Text("status"));Assert.Equal("saved",File.ReadAllText(Pairing));Assert.Equal("Running",File.ReadAllText(Service).Trim());
 }
 [Fact] public void ScriptErrorStopsSetupAndIsLogged(){
  // The form sees an installed service and chooses the update path; deleting the file afterwards
  // makes the update script fail.
  Write(Service,"Stopped");Vendor("123");File.Delete(Service);Setup();
  Assert.Equal("Setup stopped - see details below",Text("status"));Assert.Contains("Service LanmeVikMartLivePrint_MartLive_123 is not installed.",Text("log"));
 }
 [Fact] public void DiscoveryServesPrinterNamesUntilStopped(){
  Write(Path.Combine(StandIn,"printers/Front Desk"),"");Write(Path.Combine(StandIn,"printers/Kitchen"),"");Field<Button>("discover").PerformClick();string answer=null;
  // Fetches the page until the listener answers; a WebException means it is not listening yet.
  Until(delegate{try{answer=new WebClient().DownloadString("http://localhost:17849/");return true;}catch(WebException){return false;}});
  Assert.Contains("\"Front Desk\"",answer);Assert.Contains("\"Kitchen\"",answer);
  Field<Button>("discover").PerformClick();Assert.Equal("Start printer discovery",Text("discover"));
  // Passes once the port can be bound again, which proves stopping discovery released it.
  Until(delegate{try{TcpListener port=new TcpListener(IPAddress.Loopback,17849);port.Start();port.Stop();return true;}catch(SocketException){return false;}});
 }
 [Fact] public void DiscoveryEndsByItselfWhenPortIsTaken(){
  // Holding the port stops discovery from listening, so it must end by itself and log why.
  TcpListener held=new TcpListener(IPAddress.Loopback,17849);held.Start();
  try{Field<Button>("discover").PerformClick();Until(delegate{return Text("log").Contains("Discovery stopped. If no printers appeared, another MART discovery helper may own port 17849.");});Assert.Equal("Start printer discovery",Text("discover"));}finally{held.Stop();}
 }
}
