// Stand-in for ROCI.dll, which cannot be had: the coordinator reads the task's descriptor from
// <task name>.xml in the working folder instead of asking the kernel, which is not rebuilt.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace ROCI.Tasks
{
    public class TaskDescriptor
    {
        public string SearchPath;
        public string[] Modules;
    }

    public class TaskCoordinator : MarshalByRefObject, IDisposable
    {
        private string taskName;

        public TaskCoordinator(string taskName, int number, string kernelUrl)
        {
            this.taskName = taskName;
            using (StreamReader reader = new StreamReader(taskName + ".xml"))
            {
                Descriptor = (TaskDescriptor)new XmlSerializer(typeof(TaskDescriptor)).Deserialize(reader);
            }
            new Thread(new ThreadStart(Run)).Start();
        }

        public TaskDescriptor Descriptor { get; private set; }

        private void Run()
        {
            // The loader's resolver reads the coordinator from the domain's data: nothing loads before it is there.
            while (AppDomain.CurrentDomain.GetData("TaskCoordinator") == null)
            {
                Thread.Sleep(10);
            }
            foreach (string module in Descriptor.Modules)
            {
                Console.WriteLine(taskName + ": " + Assembly.Load(module).Location);
            }
        }

        public void Dispose()
        {
        }
    }
}
