// Stand-in for the Windows service manager (System.ServiceProcess), built in place of it off Windows: each registered
// service is a file named after it in <temp path>/windows-stand-in/services/, written by the cmdlet stand-ins in Modules.
using System.IO;
namespace System.ServiceProcess{
 public sealed class ServiceController:IDisposable{
  public string ServiceName{get;private set;}
  public static ServiceController[] GetServices(){string dir=Path.Combine(Path.GetTempPath(),"windows-stand-in/services");return Array.ConvertAll(Directory.Exists(dir)?Directory.GetFiles(dir):new string[0],delegate(string f){return new ServiceController{ServiceName=Path.GetFileName(f)};});}
  public void Dispose(){}
 }
}
