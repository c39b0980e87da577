// Stand-in for the Topshelf service host (Topshelf, Topshelf.Autofac, Topshelf.Serilog), which the
// package registry does not serve: HostFactory.Run runs the configured service in the console. It
// resolves the service from the Autofac container, calls WhenStarted, waits for Control+C, then
// calls WhenStopped. Installing as a Windows service is not rebuilt; those settings are kept only.
using Autofac;
using System;
using System.Threading;
using Topshelf.ServiceConfigurators;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Unlike Topshelf, this ignores command-line verbs such as install or uninstall, always
        /// runs the service in the console, and answers 0 instead of a Topshelf exit code.
        /// </summary>
        public static int Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.RunService();
            return 0;
        }
    }

    public class HostConfigurator
    {
        internal ILifetimeScope Container;
        internal Action<string> Log = Console.WriteLine;
        internal Action RunService = () => { };
        internal string ServiceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>(this);
            configure(service);
            RunService = service.Run;
        }

        /// <summary>
        /// These four do nothing in this stub, while Topshelf applies them when it installs the
        /// service.
        /// </summary>
        public void RunAsLocalSystem() { }
        public void StartAutomatically() { }
        public void SetDescription(string description) { }
        public void SetDisplayName(string displayName) { }
        public void SetServiceName(string serviceName) => ServiceName = serviceName;
    }
}

namespace Topshelf.ServiceConfigurators
{
    public class ServiceConfigurator<T> where T : class
    {
        internal readonly HostConfigurator Host;
        internal Func<T> Factory;
        Action<T> _started = service => { };
        Action<T> _stopped = service => { };

        internal ServiceConfigurator(HostConfigurator host)
        {
            Host = host;
        }

        public void WhenStarted(Action<T> started) => _started = started;
        public void WhenStopped(Action<T> stopped) => _stopped = stopped;

        internal void Run()
        {
            var service = Factory();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            _started(service);
            Host.Log($"{Host.ServiceName} started, Control+C to stop");
            stop.WaitOne();
            _stopped(service);
            Host.Log($"{Host.ServiceName} stopped");
        }
    }
}

namespace Topshelf.Autofac
{
    public static class AutofacHostExtensions
    {
        public static void UseAutofacContainer(this HostConfigurator host, ILifetimeScope container) => host.Container = container;

        public static void ConstructUsingAutofacContainer<T>(this ServiceConfigurator<T> service) where T : class =>
            service.Factory = () => service.Host.Container.Resolve<T>();
    }
}

namespace Topshelf.Serilog
{
    public static class SerilogHostExtensions
    {
        public static void UseSerilog(this HostConfigurator host) => host.Log = message => global::Serilog.Log.Information(message);
    }
}
