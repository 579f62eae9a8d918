using System;
using System.IO;
using Logging;

namespace Example
{
    /// <summary>
    /// Opens an owner, hands out two loggers, writes an entry of each kind and a traced method,
    /// then prints the folder and the current file.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var owner = new LogOwner("Example");
            using (ILogger app = owner.CreateLog("App"))
            using (ILogger worker = owner.CreateLog("Worker"))
            {
                app.Warning("disk almost full");
                worker.Error("job failed");
                worker.Error(new InvalidOperationException("no input"));
                app.Debug("cache warmed");
                app.Verbose("tick");
                Work(worker);
            }

            Console.WriteLine(owner.LogDir);
            foreach (string path in Directory.GetFiles(owner.LogDir, "Example.*.log"))
            {
                Console.WriteLine("== " + path);
                Console.Write(File.ReadAllText(path));
            }
        }

        private static void Work(ILogger logger)
        {
            using (logger.TraceEntryAndExit())
            {
                logger.Debug("working");
            }
        }
    }
}
