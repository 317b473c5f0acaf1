// Stand-in for the Windows service control manager, which mono-service replaces only in part: it
// starts and stops a service but cannot send custom commands.
// Run as `mono ServiceHost.exe <service exe>`: it hooks ServiceBase.Run as mono-service does,
// runs the service exe's Main and starts the service, then reads standard input: a number is
// sent as a custom command; `stop`, the end of input or the service's own Stop() stops it.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace ServiceHost
{
    internal static class Program
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static ServiceBase _service;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ServiceHost.exe <service exe>");
                return 2;
            }

            var serviceExe = Path.GetFullPath(args[0]);
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                // The service runs in a domain of its own, so that it reads its own exe's config.
                var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(serviceExe), ConfigurationFile = serviceExe + ".config" };
                return AppDomain.CreateDomain(Path.GetFileName(serviceExe), null, setup).ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }

            var runService = typeof(ServiceBase).GetField("RunService", Hidden);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(Program).GetMethod(nameof(Register), Hidden)));
            var entryPoint = Assembly.LoadFrom(serviceExe).EntryPoint;
            entryPoint.Invoke(null, entryPoint.GetParameters().Length == 0 ? null : new object[] { new string[0] });
            if (_service == null)
            {
                Console.Error.WriteLine("The service exe ran no service.");
                return 1;
            }

            // ServiceBase.Stop() sets this event, as it does under the real service manager.
            var stopped = new ManualResetEvent(false);
            typeof(ServiceBase).GetField("stop_event", Hidden).SetValue(_service, stopped);
            Call("OnStart", new object[] { new string[0] });

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
                {
                    if (int.TryParse(line, out var command))
                    {
                        Call("OnCustomCommand", command);
                    }
                }

                stopped.Set();
            }) { IsBackground = true }.Start();

            stopped.WaitOne();
            Call("OnStop");
            return 0;
        }

        private static void Register(ServiceBase[] services)
        {
            _service = services[0];
        }

        private static void Call(string method, params object[] arguments)
        {
            typeof(ServiceBase).GetMethod(method, Hidden).Invoke(_service, arguments);
        }
    }
}
