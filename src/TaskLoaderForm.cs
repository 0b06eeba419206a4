/*
 * Runs a task in its own application domain and keeps the process alive. The constructor creates a
 * TaskCoordinator from ROCI.dll inside a new domain and stores it in that domain's data slot. The
 * resolve handler reads that slot to search the coordinator's search path for assemblies the
 * runtime cannot find. Dispose tears down in order: coordinator first, domain last.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using ROCI.Tasks;

namespace TaskLoader
{
    [Serializable]
	public class TaskLoaderForm
	{
        private TaskCoordinator tc = null;
        private AppDomain ad;

        public TaskLoaderForm(string[] args)
        {
            // Needs at least two arguments, with the second an integer; otherwise indexing or
            // int.Parse throws before any domain exists.
            object[] param = new object[3];
            param[0] = args[0];
            param[1] = int.Parse(args[1]);
            param[2] = "tcp://127.0.0.1:2020/ROCIKernel.rem";

            ad = AppDomain.CreateDomain(args[0] + " TaskAppDomain");
            ad.AssemblyResolve += new ResolveEventHandler(ad_AssemblyResolve);
            tc = (TaskCoordinator)(ad.CreateInstanceFromAndUnwrap("ROCI.dll", "ROCI.Tasks.TaskCoordinator", false, BindingFlags.Default, null, param, null, null, null));
            // Storing the coordinator here is what lets ad_AssemblyResolve reach the search path.
            ad.SetData("TaskCoordinator", tc);
        }
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
        {
            new TaskLoaderForm(args);

            // The event is never set, so Main blocks here while the task domain runs.
            ManualResetEvent mre = new ManualResetEvent(false);
            mre.WaitOne();
        }
        public Assembly ad_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name;

            if (args.Name.IndexOf(',') != -1)
            {
                name = args.Name.Split(',')[0] + ".dll";
            }
            else if (!(args.Name.EndsWith(".dll")))
            {
                name = args.Name + ".dll";
            }
            else
            {
                name = args.Name;
            }

            name = Path.DirectorySeparatorChar + name;

            // Reads the coordinator stored in the sender domain's data slot; until SetData has run
            // there is none, and the name is left to the runtime.
            TaskCoordinator tc = (TaskCoordinator)((AppDomain)sender).GetData("TaskCoordinator");
            if (tc == null)
            {
                return null;
            }
            string[] searchPath = tc.Descriptor.SearchPath.Split(';');

            // Directories from the semicolon-separated path are tried in order, and the first one
            // holding the file wins.
            foreach (string curPath in searchPath)
            {
                if (File.Exists(curPath + name))
                {
                    AssemblyName anm = new AssemblyName();
                    anm.CodeBase = "file:///" + curPath + name;
                    return Assembly.Load(anm);
                }
            }

            throw new Exception("Could not find assembly " + args.Name);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                TaskCoordinator tc = (TaskCoordinator)ad.GetData("TaskCoordinator");
                // Remoting is disconnected before Dispose and the unload, so remote calls stop
                // first.
                System.Runtime.Remoting.RemotingServices.Disconnect(tc);

                tc.Dispose();
                this.tc = null;

                AppDomain.Unload(ad);
            }
        }
	}
}
